/*
 * Checks the audit and CSV export on the host sample after one Single Opening exchange, so each
 * report sees opening 40 and its generated replacement. The audit prints counts plus one line per
 * instance with size and wall. The export writes a UTF-8 file with a byte order mark, a header and
 * one fully quoted row per instance. When the save dialog is cancelled, the export writes nothing.
 * A third test sets out what counts as a candidate: a keyword in the type name or written source
 * metadata, listed in family and then id order.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Torvino.BWICExchange;
using Xunit;

namespace BWICExchange.Tests
{
    public class ReportTests : TestBase
    {
        /// <summary>The host sample (opening 40 found by name) after a Single Opening exchange has placed one generated replacement.</summary>
        private static UIApplication WithReplacement()
        {
            Paid(true);
            var ui = Open(Sample("host.json"));
            // Scripted replies to the command's prompts, used in order.
            Answers("CommandLink1", "50:40");
            using (new Ui().Then("Review", f => ExchangeTests.Review(f)))
                Assert.Equal(Result.Succeeded, Run(new SingleReplacementCommand(), ui, out _));
            return ui;
        }

        [Fact]
        public void AuditListsOpeningsWithSizes()
        {
            var ui = WithReplacement();
            var output = Answers();
            Assert.Equal(Result.Succeeded, Run(new AuditBwicCommand(), ui, out _));
            var text = output.ToString();
            Assert.Contains("BWIC/opening instances: 2", text);
            Assert.Contains("Wall hosted: 2", text);
            // Size and wall values come from the generated type; the empty fields on the next line
            // show the host opening has no such values.
            Assert.Contains(" | BIMAPP_Pro_BWIC_CStud : CStud_146_Channel_148_OW600_OH300_WT215_RV25_D215 | 600 x 300 mm | Wall 215 mm", text);
            Assert.Contains("ID 40 | BWIC Opening Host : 200x200 |  x  mm | Wall  mm", text);
        }

        [Fact]
        public void ExportWritesQuotedRowsOrNothingWhenCancelled()
        {
            var ui = WithReplacement();
            var csv = Path.Combine(Path.GetTempPath(), "bwic-report-test.csv");
            // Removed first so the cancelled run can be checked for writing nothing.
            File.Delete(csv);
            Answers();
            using (new Ui().Then("Export BWIC report", f => Ui.Click(f, "Cancel")))
                Assert.Equal(Result.Cancelled, Run(new ExportBwicCsvCommand(), ui, out _));
            Assert.False(File.Exists(csv));

            var output = Answers();
            using (new Ui().Then("Export BWIC report", f => Ui.ChooseFile(f, csv)))
                Assert.Equal(Result.Succeeded, Run(new ExportBwicCsvCommand(), ui, out _));
            Assert.Contains("Exported 2 BWIC/opening instances", output.ToString());
            var bytes = File.ReadAllBytes(csv);
            // The first three bytes are the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            var lines = File.ReadAllLines(csv);
            // A header plus one row for each of the two instances.
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("ElementId,Family,Type,BWIC_SO_Width_mm,", lines[0]);
            var placed = Instances(ui.ActiveUIDocument.Document).Single(i => i.Symbol.FamilyName == "BIMAPP_Pro_BWIC_CStud");
            // Every field is quoted, and quotes inside the metadata are doubled as CSV requires.
            Assert.Equal($"\"{placed.Id.Value}\",\"BIMAPP_Pro_BWIC_CStud\",\"{placed.Symbol.Name}\",\"600\",\"300\",\"\",\"\",\"215\",\"215\",\"215\",\"20\",\"Block 215\",\"Level 1\",\"\",\"\",\"{ProMetadata.Read(placed).Replace("\"", "\"\"")}\"", lines[1]);
            // The opening's mark and comment are written out, with the comment's own quotes
            // doubled.
            Assert.Equal("\"40\",\"BWIC Opening Host\",\"200x200\",\"\",\"\",\"\",\"\",\"\",\"215\",\"\",\"20\",\"Block 215\",\"Level 1\",\"H-01\",\"Cable tray \"\"C1\"\", east\",\"\"", lines[2]);
        }

        [Fact]
        public void CandidatesByNameOrMetadataInFamilyThenIdOrder()
        {
            // Sleeve 45 and 43 ("Plain") have no keyword; 44's type name has one; 45 gets metadata below.
            var text = File.ReadAllText(Sample("host.json"))
                .Replace("\"families\":[", "\"families\":[{\"id\":60,\"name\":\"Sleeve\",\"category\":\"Generic Models\",\"box\":{\"width\":100,\"height\":100,\"depth\":100},\"types\":[{\"id\":61,\"name\":\"PENETRATION 100\"},{\"id\":62,\"name\":\"Plain\"}]},")
                .Replace("\"instances\":[", "\"instances\":[{\"id\":45,\"type\":62,\"level\":1},{\"id\":44,\"type\":61,\"level\":1},{\"id\":43,\"type\":62,\"level\":1},");
            var path = Path.Combine(Path.GetTempPath(), "bwic-candidates.json");
            File.WriteAllText(path, text);
            var doc = Open(path).ActiveUIDocument.Document;
            // Only 40 and 44 qualify, because 43 and 45 have neither a keyword nor metadata yet.
            Assert.Equal(new long[] { 40, 44 }, BwicReport.GetCandidates(doc).Select(i => i.Id.Value));
            using (var t = new Transaction(doc, "metadata"))
            {
                t.Start();
                // Writes source metadata onto 45, naming opening 40 and link 50 as its source,
                // which makes 45 a candidate.
                SourceIdentity.Write((FamilyInstance)doc.GetElement(new ElementId(45)), (FamilyInstance)doc.GetElement(new ElementId(40)), (RevitLinkInstance)doc.GetElement(new ElementId(50)), "BWIC");
                t.Commit();
            }
            // 45 now joins the list, after 44 in the same family.
            Assert.Equal(new long[] { 40, 44, 45 }, BwicReport.GetCandidates(doc).Select(i => i.Id.Value));
        }
    }
}
