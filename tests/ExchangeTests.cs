/*
 * Drives the add-in's replacement commands end to end against the sample host model, then checks
 * what they print, which C Stud instances they place and what they record. Each command test
 * queues console answers with Answers (a dialog choice, a pick such as 50:40 for element 40 in
 * link 50, or Ok), registers form handlers with Ui().Then for the review and allowances windows,
 * and runs the command through Run inside that Ui scope. Results are read back from the printed
 * counts, the placed instances' type names, hosts, orientation and geometry centre, ProMetadata,
 * FamilyBatch.Existing and Portal.Remaining. The last two tests call ProCatalog, ProRules.Match
 * and ParameterMap.Validate directly, without a command.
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
    public class ExchangeTests : TestBase
    {
        /// <summary>In the review dialog: loads the C Stud examples, ticks Use on the wall types (Block 215 by default) and creates.</summary>
        internal static void Review(Form review, params string[] wallTypes)
        {
            Ui.Click(review, "Load C Stud examples");
            // DefaultIfEmpty means a call with no wall types ticks Block 215 alone; any names
            // given replace it, so a caller who also wants Block 215 must list it, as the
            // linked-family test does.
            foreach (var wall in wallTypes.DefaultIfEmpty("Block 215")) Row(review, wall).Cells["Use"].Value = true;
            Ui.Click(review, "Create reviewed replacements");
        }

        /// <summary>
        /// The wall grid is told apart from the form's other grids by its Layer column; First
        /// throws if no grid has one, which fails the test rather than ticking the wrong grid.
        /// </summary>
        static DataGridView Walls(Form review) => Ui.All<DataGridView>(review).First(g => g.Columns.Contains("Layer"));
        /// <summary>
        /// Rows match on the exact Wall cell text, and an absent wall type makes First throw.
        /// </summary>
        static DataGridViewRow Row(Form review, string wallType) => Walls(review).Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Wall"].Value == wallType);
        static FamilyInstance[] Placed(Document doc) => Instances(doc).Where(i => i.Symbol.FamilyName == "BIMAPP_Pro_BWIC_CStud").ToArray();
        /// <summary>
        /// Revit keeps lengths in feet, so millimetres are divided by 304.8, the millimetres in a
        /// foot; the asserts multiply by 304.8 to go back.
        /// </summary>
        static XYZ Mm(double x, double y, double z) => new XYZ(x, y, z) / 304.8;

        [Fact]
        public void SingleOpeningInLinkPlacesOneTrackedReplacement()
        {
            Paid(false);
            var ui = Open(Sample("host.json"));
            var doc = ui.ActiveUIDocument.Document;
            // CommandLink1 answers the command's first dialog and 50:40 the pick that follows,
            // element 40 in link 50; the returned output gathers what the run prints.
            var output = Answers("CommandLink1", "50:40");
            using (new Ui().Then("Review", f => Review(f)))
                Assert.Equal(Result.Succeeded, Run(new SingleReplacementCommand(), ui, out _));
            Assert.Contains("Created: 1", output.ToString());
            var placed = Instances(doc).Single(i => i.Symbol.FamilyName == "BIMAPP_Pro_BWIC_CStud");
            // The 600 in the type name agrees with the BWIC_SO_Width of 600 mm asserted below, and
            // the 215 with the Block 215 wall ticked by Review.
            Assert.Equal("CStud_146_Channel_148_OW600_OH300_WT215_RV25_D215", placed.Symbol.Name);
            Assert.Equal(20, placed.Host.Id.Value);
            Assert.True(placed.FacingOrientation.IsAlmostEqualTo(XYZ.BasisY));
            // The centre is compared in feet: (2000, 0, 1150) mm divided by 304.8.
            Assert.True(FamilyGeometryCenter.Center(placed).IsAlmostEqualTo(new XYZ(2000, 0, 1150) / 304.8));
            Assert.Equal(600, placed.LookupParameter("BWIC_SO_Width").AsDouble() * 304.8, 6);
            Assert.Contains("sourceUniqueId", ProMetadata.Read(placed));
            Assert.Single(FamilyBatch.Existing(doc));
            // With Paid(false), Portal.Remaining reads 29 after this successful run.
            Assert.Equal(29, Portal.Remaining(Device));

            // A second run on the same source must print Already tracked: 1 and still leave a
            // single replacement, so repeating the pick never duplicates one.
            output = Answers("CommandLink1", "50:40");
            using (new Ui().Then("Review", f => Review(f)))
                Run(new SingleReplacementCommand(), ui, out _);
            Assert.Contains("Already tracked: 1", output.ToString());
            Assert.Single(Instances(doc), i => i.Symbol.FamilyName == "BIMAPP_Pro_BWIC_CStud");
        }

        /// <summary>Single Opening in the current model: Esc at the pick changes nothing; then allowances set in the wall rule's
        /// "Edit allowances" window (L 10, R 50, T 100, B 0) widen the opening and move its centre along the hand and up.</summary>
        [Fact]
        public void SingleOpeningInCurrentModelAppliesAllowances()
        {
            Paid(false);
            var ui = Open(Sample("host.json"));
            var doc = ui.ActiveUIDocument.Document;
            // CommandLink2, then an empty pick: the stub's PickObject throws
            // OperationCanceledException, and the command returns Cancelled with no new instance
            // and Remaining still 30.
            Answers("CommandLink2", "");
            Assert.Equal(Result.Cancelled, Run(new SingleReplacementCommand(), ui, out _));
            Assert.Single(Instances(doc));
            Assert.Equal(30, Portal.Remaining(Device));

            // This time the pick is a bare 40, an element of the current model and not of a link.
            var output = Answers("CommandLink2", "40");
            using (new Ui().Then("Review", f =>
            {
                Ui.Click(f, "Load C Stud examples");
                var walls = Walls(f); // a click on the row's "Edit allowances" button
                // OnCellContentClick is protected, so it is reached through reflection with the
                // Edit column's index and row 0; the window this opens is the one the Allowances
                // handler below fills.
                typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(walls, new object[] { new DataGridViewCellEventArgs(walls.Columns["Edit"].Index, 0) });
                // Use is ticked on the same row whose allowances were just edited, before
                // creating.
                walls.Rows[0].Cells["Use"].Value = true;
                Ui.Click(f, "Create reviewed replacements");
            }).Then("Allowances", f =>
            {
                var boxes = Ui.All<NumericUpDown>(f).ToList();
                // The boxes are taken in form order as left, right and top; the fourth, bottom,
                // keeps 0.
                boxes[0].Value = 10; boxes[1].Value = 50; boxes[2].Value = 100;
                Ui.Click(f, "Apply");
            }))
                Assert.Equal(Result.Succeeded, Run(new SingleReplacementCommand(), ui, out _));
            Assert.Contains("Created: 1", output.ToString());
            var placed = Placed(doc).Single();
            Assert.Equal("CStud_146_Channel_148_OW260_OH300_WT215_RV25_D215", placed.Symbol.Name);
            Assert.Equal(20, placed.Host.Id.Value);
            Assert.True(placed.FacingOrientation.IsAlmostEqualTo(XYZ.BasisY));
            Assert.True(FamilyGeometryCenter.Center(placed).IsAlmostEqualTo(Mm(3520, 0, 1350)));
            Assert.Equal(300, placed.LookupParameter("BWIC_SO_Height").AsDouble() * 304.8, 6);
            // The allowances are stored in the replacement's metadata, here the right allowance of
            // 50 mm.
            Assert.Contains("\"allowanceRightMm\":50", ProMetadata.Read(placed));
            Assert.Single(FamilyBatch.Existing(doc));
            // Only the successful run takes Remaining from 30 to 29; the cancelled one above left
            // it alone.
            Assert.Equal(29, Portal.Remaining(Device));
        }

        [Fact]
        public void ExchangeOneLinkedFamilyPlacesEveryInstance()
        {
            Paid(true);
            var ui = Open(Sample("host.json"));
            var doc = ui.ActiveUIDocument.Document;
            // Here the pick comes first and Ok answers the dialog after it, with no command-link
            // choice before them.
            var output = Answers("50:40", "Ok");
            using (new Ui().Then("Review", f =>
            {
                // Twin Stud 300 gets its 100 mm steel-stud layer by hand; the type it then
                // receives, CStud_92_Channel_94, has a 94 channel that fits inside those 100 mm.
                Ui.Pick(Row(f, "Twin Stud 300").Cells["Layer"], "Layer 4 | 100 mm | Steel Stud");
                Review(f, "Block 215", "Twin Stud 300");
            }))
                Assert.Equal(Result.Succeeded, Run(new ImportAllAndExchangeCommand(), ui, out _));
            var text = output.ToString();
            // Of five linked instances four are placed and 44 is counted as unsupported; the four
            // split into three new types and one reused, because two Block 215 sources share the
            // OW600 type name asserted below.
            Assert.Contains("Instances found: 5", text);
            Assert.Contains("Created: 4", text);
            Assert.Contains("New types: 3 / reused types: 1", text);
            Assert.Contains("Unsupported/no local host: 1", text);
            Assert.Contains("Source 44: unsupported / no host", text);
            var placed = Placed(doc);
            Assert.Equal(2, placed.Count(i => i.Symbol.Name == "CStud_146_Channel_148_OW600_OH300_WT215_RV25_D215"));
            var side = placed.Single(i => i.Host.Id.Value == 21);
            Assert.Equal("CStud_92_Channel_94_OW600_OH300_WT300_RV25_D300", side.Symbol.Name);
            // The replacement on wall 21 faces -X, so it follows its own host and not the Y facing
            // of the Block 215 ones.
            Assert.True(side.FacingOrientation.IsAlmostEqualTo(-XYZ.BasisX));
            Assert.True(FamilyGeometryCenter.Center(side).IsAlmostEqualTo(Mm(10000, 3000, 1150)));
            // Existing holds four entries, as many as were created.
            Assert.Equal(4, FamilyBatch.Existing(doc).Count);
        }

        [Fact]
        public void ExistingModelBatchExchangesTheFamilyButNotItsReplacements()
        {
            Paid(true);
            // A copy of host.json gains a second current-model source, 41, on wall 20: 400 by 200
            // mm at (6000, 30, 500), facing -Y with hand -X.
            var path = Path.Combine(Path.GetTempPath(), "bwic-batch-host.json");
            File.WriteAllText(path, File.ReadAllText(Sample("host.json")).Replace("\"instances\":[",
                "\"instances\":[{\"id\":41,\"type\":31,\"host\":20,\"level\":1,\"point\":[6000,30,500],\"facing\":[0,-1,0],\"hand\":[-1,0,0],\"values\":{\"Width\":400,\"Height\":200}},"));
            var ui = Open(path);
            var doc = ui.ActiveUIDocument.Document;
            var output = Answers("40", "Ok");
            using (new Ui().Then("Review", f => Review(f)))
                Assert.Equal(Result.Succeeded, Run(new CurrentModelBatchCommand(), ui, out _));
            Assert.Contains("Instances found: 2", output.ToString());
            Assert.Contains("Created: 2", output.ToString());
            var placed = Placed(doc);
            var turned = placed.Single(i => i.Symbol.Name.Contains("_OW400_"));
            // The replacement keeps the source's -Y facing and -X hand.
            Assert.True(turned.FacingOrientation.IsAlmostEqualTo(-XYZ.BasisY) && turned.HandOrientation.IsAlmostEqualTo(-XYZ.BasisX));
            // Its centre lands at y 0 instead of the source's 30, and at z 600, which is 100 mm
            // (half the 200 height) above the source point's 500.
            Assert.True(FamilyGeometryCenter.Center(turned).IsAlmostEqualTo(Mm(6000, 0, 600)));

            // The second run picks a replacement just placed; Failed, the message below and a
            // count still at two show that replacements are not taken as sources.
            Answers(placed[0].Id.Value.ToString(), "Ok");
            using (new Ui())
            {
                Assert.Equal(Result.Failed, Run(new CurrentModelBatchCommand(), ui, out var message));
                Assert.Equal("No source BWIC instances were found.", message);
            }
            Assert.Equal(2, Placed(doc).Length);
        }

        /// <summary>An earlier generated type of the same name but another cut depth makes its source (42) fail alone;
        /// Twin Stud 300, ticked with a type but no Structure layer, is refused, then skipped: its source (43) is not placed.</summary>
        [Fact]
        public void ConflictingTypeFailsItsSourceAloneAndSkippedWallPlacesNothing()
        {
            Paid(true);
            var ui = Open(Sample("host.json"));
            var doc = ui.ActiveUIDocument.Document;
            // The name matches what source 42 would get; 0.25 ft (76.2 mm) on Void extension to
            // rear gives this type a different cut depth, which the run must refuse and not
            // overwrite.
            const string name = "CStud_146_Channel_148_OW300_OH300_WT215_RV25_D215";
            using (var t = new Transaction(doc, "earlier run"))
            {
                t.Start();
                // Loading the example family and duplicating its first type inside a committed
                // transaction leaves a type as an earlier run would have.
                doc.LoadFamily(Path.Combine(ExampleFamiliesCommand.InstallFolder, "ExampleFamilies", "BIMAPP_Pro_BWIC_CStud.rfa"), out var family);
                ((FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().First())).Duplicate(name).LookupParameter("Void extension to rear").Set(0.25);
                t.Commit();
            }
            var output = Answers("50:40", "Ok");
            var ok = new Ui().Then("Review", f =>
            {
                Ui.Click(f, "Load C Stud examples");
                Row(f, "Block 215").Cells["Use"].Value = true;
                var twin = Row(f, "Twin Stud 300");
                twin.Cells["Use"].Value = true;
                // The first Create click has Twin Stud 300 ticked with a type but no Structure
                // layer and is refused with the form still open; setting its type to Skip lets the
                // second click go through.
                Ui.Pick(twin.Cells["Type"], "CStud_92_Channel_94");
                Ui.Click(f, "Create reviewed replacements");
                Ui.Pick(twin.Cells["Type"], "Skip — no action");
                Ui.Click(f, "Create reviewed replacements");
            }).Then("", f => f.Close());
            using (ok)
                Assert.Equal(Result.Succeeded, Run(new ImportAllAndExchangeCommand(), ui, out _));
            var text = output.ToString();
            Assert.Contains("Created: 2", text);
            Assert.Contains("Skipped by wall rule: 1", text);
            Assert.Contains("Failed: 1", text);
            Assert.Contains("Source 42: Existing generated type has a different cut depth", text);
            Assert.Equal(2, ok.Texts.Count);
            var conflicting = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Single(s => s.Name == name);
            // The earlier type keeps its 0.25, so the failing source left it unchanged.
            Assert.Equal(0.25, conflicting.LookupParameter("Void extension to rear").AsDouble());
            // Only Block 215 replacements exist, since 42 failed and 43 was skipped.
            Assert.All(Placed(doc), i => Assert.Equal("CStud_146_Channel_148_OW600_OH300_WT215_RV25_D215", i.Symbol.Name));
            Assert.Equal(2, FamilyBatch.Existing(doc).Count);
        }

        /// <summary>ProCatalog.Read takes stud and channel from the type name where the parameters are empty, and
        /// ProRules.Match picks the largest stud whose channel (or stud, where no channel is known) fits the layer.</summary>
        [Fact]
        public void CatalogReadsStudsFromNamesAndMatchPicksTheLargestThatFits()
        {
            var path = Path.Combine(Path.GetTempPath(), "bwic-named-studs.rfa");
            // The .rfa file is written as JSON: two names to parse with no values, one type whose
            // Profile Type and ChannelWidth (146, 148) override its name's 50 and 52, a name with
            // no numbers and one with only a stud.
            File.WriteAllText(path, "{\"name\":\"Named Studs\",\"placement\":\"OneLevelBasedHosted\",\"parameters\":[{\"name\":\"Profile Type\",\"type\":\"Length\"},{\"name\":\"ChannelWidth\",\"type\":\"Length\"}]," +
                "\"types\":[{\"name\":\"CStud_70_Channel_72\"},{\"name\":\"92mmCStud 94mm\"},{\"name\":\"CStud_50_Channel_52\",\"values\":{\"Profile Type\":146,\"ChannelWidth\":148}},{\"name\":\"Plain\"},{\"name\":\"CStud_95\"}]}");
            var doc = Open(Sample("host.json")).ActiveUIDocument.Document;
            Family family;
            using (var t = new Transaction(doc, "load")) { t.Start(); doc.LoadFamily(path, out family); t.Commit(); }
            var types = ProCatalog.Read(doc, family).Types;
            // Values are rounded to 6 places because they come back through the feet conversion;
            // Plain gives 0 0 and CStud_95 a stud of 95 with channel 0.
            Assert.Equal(new[] { "CStud_70_Channel_72 70 72", "92mmCStud 94mm 92 94", "CStud_50_Channel_52 146 148", "Plain 0 0", "CStud_95 95 0" },
                types.Select(s => $"{s.Name} {Math.Round(s.Stud, 6)} {Math.Round(s.Channel, 6)}"));
            // With 190 every channel fits and 148 is the largest, so the 146 stud wins.
            Assert.Equal("CStud_50_Channel_52", ProRules.Match(190, types));
            // With 94 the 94 channel fits exactly, so equality counts as fitting, while 148 does
            // not fit.
            Assert.Equal("92mmCStud 94mm", ProRules.Match(94, types));
            // With 93.9 the 94 channel no longer fits and 72 is the next, giving the 70 stud.
            Assert.Equal("CStud_70_Channel_72", ProRules.Match(93.9, types));
            // With 60 even the 72 channel is too wide, and Plain's zero stud is not chosen either,
            // so nothing matches.
            Assert.Null(ProRules.Match(60, types));
            // With 96, CStud_95 has no channel, so its stud 95 is compared instead and beats the
            // 92 stud of the 94-channel type.
            Assert.Equal("CStud_95", ProRules.Match(96, types));
        }

        [Fact]
        public void ParameterMapValidateRefusesIncompleteOrConflictingMaps()
        {
            ParamChoice w = new("W", false), h = new("H", false), d = new("D", true);
            ParameterMap Map(ParamChoice tw, ParamChoice th, ParamChoice td = null, string policy = "Host wall — total thickness") =>
                new() { SourceWidth = w, SourceHeight = h, TargetWidth = tw, TargetHeight = th, TargetDepth = td, DepthPolicy = policy };
            // A complete map with three distinct targets and the total-thickness depth policy
            // passes.
            Map(w, h, d).Validate();
            // Assert.Throws passes only on exactly InvalidOperationException; here the target
            // height is missing.
            Assert.Contains("Map source and replacement", Assert.Throws<InvalidOperationException>(() => Map(w, null).Validate()).Message);
            Assert.Contains("Read-only", Assert.Throws<InvalidOperationException>(() => Map(w, h, d with { Writable = false }).Validate()).Message);
            // Width and height mapped to one choice, and on the next line height and depth, are
            // both refused for want of a different target.
            Assert.Contains("different target", Assert.Throws<InvalidOperationException>(() => Map(w, w).Validate()).Message);
            Assert.Contains("different target", Assert.Throws<InvalidOperationException>(() => Map(w, h, h).Validate()).Message);
            // The Source parameter depth policy with no SourceDepth set asks for a source and
            // target Depth.
            Assert.Contains("Map source and target Depth", Assert.Throws<InvalidOperationException>(() => Map(w, h, d, "Source parameter").Validate()).Message);
        }
    }
}
