using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Torvino.BWICExchange;
using Xunit;

namespace BWICExchange.Tests
{
    public class ExchangeTests : TestBase
    {
        /// <summary>In the review dialog: loads the C Stud examples, ticks Use on the wall type and creates.</summary>
        internal static void Review(Form review, string wallType = "Block 215")
        {
            Ui.Click(review, "Load C Stud examples");
            var walls = Ui.All<DataGridView>(review).First(g => g.Columns.Contains("Layer"));
            walls.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Wall"].Value == wallType).Cells["Use"].Value = true;
            Ui.Click(review, "Create reviewed replacements");
        }

        [Fact]
        public void SingleOpeningInLinkPlacesOneTrackedReplacement()
        {
            Paid(false);
            var ui = Open(Sample("host.json"));
            var doc = ui.ActiveUIDocument.Document;
            var output = Answers("CommandLink1", "50:40");
            using (new Ui().Then("Review", f => Review(f)))
                Assert.Equal(Result.Succeeded, Run(new SingleReplacementCommand(), ui, out _));
            Assert.Contains("Created: 1", output.ToString());
            var placed = Instances(doc).Single(i => i.Symbol.FamilyName == "BIMAPP_Pro_BWIC_CStud");
            Assert.Equal("CStud_146_Channel_148_OW600_OH300_WT215_RV25_D215", placed.Symbol.Name);
            Assert.Equal(20, placed.Host.Id.Value);
            Assert.True(placed.FacingOrientation.IsAlmostEqualTo(XYZ.BasisY));
            Assert.True(FamilyGeometryCenter.Center(placed).IsAlmostEqualTo(new XYZ(2000, 0, 1150) / 304.8));
            Assert.Equal(600, placed.LookupParameter("BWIC_SO_Width").AsDouble() * 304.8, 6);
            Assert.Contains("sourceUniqueId", ProMetadata.Read(placed));
            Assert.Single(FamilyBatch.Existing(doc));
            Assert.Equal(29, Portal.Remaining(Device));

            output = Answers("CommandLink1", "50:40");
            using (new Ui().Then("Review", f => Review(f)))
                Run(new SingleReplacementCommand(), ui, out _);
            Assert.Contains("Already tracked: 1", output.ToString());
            Assert.Single(Instances(doc), i => i.Symbol.FamilyName == "BIMAPP_Pro_BWIC_CStud");
        }
    }
}
