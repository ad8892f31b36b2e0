/*
 * Drives the family mapping commands through their form. A grid lists each opening family with its
 * instance count, and a combo column offers replacement types. Pressing OK with nothing ticked
 * shows a message and keeps the form open. Ticked families are exchanged in turn inside one group,
 * each with its own review dialog, and a results box reports how many were committed. If none
 * succeeds the whole group is rolled back, including families loaded during review. The mapping
 * and link batch commands run with identical steps, showing they follow the same path.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Torvino.BWICExchange;
using Xunit;

namespace BWICExchange.Tests
{
    public class MappingTests : TestBase
    {
        /// <summary>Ticks both opening families in the mapping form, each with the first replacement type picked from its drop-down.</summary>
        static void TickBoth(Form form)
        {
            var grid = Ui.All<DataGridView>(form).Single();
            foreach (DataGridViewRow row in grid.Rows)
            {
                row.Cells["Use"].Value = true;
                // Every row gets the first choice in the Target column's data source, so both
                // families map to the same replacement type.
                Ui.Pick(row.Cells["Target"], Targets(grid).First().Label);
            }
            Ui.Click(form, "OK");
        }

        /// <summary>The text of a message box (Mono draws it, so it is no Label).</summary>
        static string Said(Form box) => (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);

        /// <summary>
        /// Casts the Target column's data source back to the list of choices the command bound to
        /// it.
        /// </summary>
        static System.Collections.Generic.List<BwicTargetChoice> Targets(DataGridView grid) => (System.Collections.Generic.List<BwicTargetChoice>)((DataGridViewComboBoxColumn)grid.Columns["Target"]).DataSource;

        [Theory]
        [InlineData(typeof(BwicMappingCommand))]
        [InlineData(typeof(LinkBatchCommand))]
        public void MappingCommitsEveryTickedFamilyAsOneGroup(Type command)
        {
            Paid(true);
            var ui = Open(Sample("host.json"));
            var doc = ui.ActiveUIDocument.Document;
            Answers();
            string results = null, rows = null, targets = null, said = null; bool keptOpen = false;
            using (new Ui()
                .Then("family mapping", f =>
                {
                    var grid = Ui.All<DataGridView>(f).Single();
                    // Each row is read as family name and count, in grid order.
                    rows = string.Join(", ", grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Family"].Value + " " + r.Cells["Count"].Value));
                    targets = string.Join(", ", Targets(grid).Select(t => t.Label));
                    // OK with nothing ticked raises the message box queued as the next step, and
                    // the form must still be visible afterwards.
                    Ui.Click(f, "OK");
                    keptOpen = f.Visible;
                    // TickBoth then presses OK again, this time with both families ticked.
                    TickBoth(f);
                })
                .Then("BWIC Mapping", f => { said = Said(f); f.Close(); })
                .Then("Review", f => ExchangeTests.Review(f))
                .Then("Review", f => ExchangeTests.Review(f))
                .Then("Results", f => { results = Ui.All<TextBox>(f).Single().Text; f.Close(); }))
                Assert.Equal(Result.Succeeded, Run((IExternalCommand)Activator.CreateInstance(command), ui, out _));
            Assert.Equal("Tick at least one opening family to exchange.", said);
            Assert.Equal("Builders Work Hole 2, BWIC Opening 5", rows);
            Assert.Equal("BWIC Opening Host : 200x200", targets);
            Assert.True(keptOpen);
            Assert.StartsWith("Family mappings committed: 2 of 2", results);
            Assert.Contains("Source family: BWIC Opening\n", results);
            Assert.Contains("Source family: Builders Work Hole\n", results);
            // Both families' openings on Block 215 walls: 40, 41, 42 and 45 (43 and 46 are on the Twin Stud wall, 44 has no wall).
            Assert.Equal(4, Instances(doc).Count(i => i.Symbol.FamilyName == "BIMAPP_Pro_BWIC_CStud"));
        }

        [Fact]
        public void MappingRollsBackTheGroupWhenNoFamilySucceeds()
        {
            Paid(true);
            var ui = Open(Sample("host.json"));
            var doc = ui.ActiveUIDocument.Document;
            string results = null;
            Answers();
            using (new Ui().Then("family mapping", TickBoth)
                .Then("Review", f => { Ui.Click(f, "Load C Stud examples"); Ui.Click(f, "Cancel"); })
                .Then("Review", f => Ui.Click(f, "Cancel"))
                .Then("Results", f => { results = Ui.All<TextBox>(f).Single().Text; f.Close(); }))
                Assert.Equal(Result.Failed, Run(new BwicMappingCommand(), ui, out _));
            Assert.StartsWith("Family mappings committed: 0 of 2", results);
            // The C Stud family loaded during the first review is undone with the group.
            Assert.DoesNotContain(new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>(), f => f.Name == "BIMAPP_Pro_BWIC_CStud");
            Assert.Single(Instances(doc));
        }

        [Fact]
        public void MappingWithoutLoadedLinkSaysSoAndKeepsTheForm()
        {
            Paid(true);
            var copy = Path.Combine(Path.GetTempPath(), "bwic-map-unloaded.json");
            File.Copy(Sample("host.json"), copy, true);
            var ui = Open(copy);
            bool keptOpen = false; string said = null;
            // OK without a loaded link shows the message box and leaves the form open; Cancel then
            // ends the command as Cancelled.
            using (new Ui().Then("family mapping", f => { Ui.Click(f, "OK"); keptOpen = f.Visible; Ui.Click(f, "Cancel"); })
                .Then("BWIC Mapping", f => { said = Said(f); f.Close(); }))
                Assert.Equal(Result.Cancelled, Run(new BwicMappingCommand(), ui, out _));
            Assert.StartsWith("Choose a loaded link.", said);
            Assert.True(keptOpen);
        }
    }
}
