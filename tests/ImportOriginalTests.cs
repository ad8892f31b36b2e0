/*
 * Checks the import of a linked family's own instances into the host model through
 * ImportAllByFamilyCommand, and the value copying it relies on. The main test traces each created
 * copy back to its linked source through the metadata, then compares type name, tracking key,
 * Width, Height and the geometry centre mapped through the link's transform; a rerun must import
 * nothing new. The other tests cover refusals, for a same-named untagged local family and for an
 * unhosted family, and OriginalFamilyImport.CopyInstanceValues on its own.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Torvino.BWICExchange;
using Xunit;

namespace BWICExchange.Tests
{
    public class ImportOriginalTests : TestBase
    {
        /// <summary>
        /// Parameters come back in feet; multiplying by 304.8 gives millimetres for comparison.
        /// </summary>
        static double Mm(Element e, string name) => e.LookupParameter(name).AsDouble() * 304.8;

        [Fact]
        public void ImportOriginalFamilyRecreatesEveryHostedInstanceOnce()
        {
            Paid(true);
            var ui = Open(Sample("host.json"));
            var doc = ui.ActiveUIDocument.Document;
            // Link 50 is the one named by the 50:40 pick below.
            var link = (RevitLinkInstance)doc.GetElement(new ElementId(50));
            // The second source type (42's) brings the shared nested "Opening Frame" that the first copy brought in.
            var output = Answers("50:40", "Ok");
            Assert.Equal(Result.Succeeded, Run(new ImportAllByFamilyCommand(), ui, out _));
            // Four of five sources are copied; 44 fails, as in the exchange tests, for want of a
            // host wall within 2 m.
            Assert.Contains("Created: 4\nAlready imported: 0\nFailed: 1", output.ToString());
            Assert.Contains("Source 44: No compatible local host wall within 2 m.", output.ToString());
            var copies = Instances(doc).Where(i => i.Symbol.FamilyName == "BWIC Opening").ToList();
            // Sorting the copies' source ids and expecting 40 to 43 shows that each of those
            // sources got exactly one copy.
            Assert.Equal(new long[] { 40, 41, 42, 43 }, copies.Select(copy =>
            {
                // The metadata entity that Audit and the CSV export read names the source.
                var source = (FamilyInstance)link.GetLinkDocument().GetElement(new ElementId(JsonDocument.Parse(ProMetadata.Read(copy)).RootElement.GetProperty("sourceElementId").GetInt64()));
                Assert.Equal(source.Symbol.Name, copy.Symbol.Name);
                Assert.True(copy.Symbol.GetEntity(FamilyBatch.TrackingSchema()).IsValid());
                // The tracking key is built by InstanceKey from the link's UniqueId and the
                // source's UniqueId.
                Assert.Equal(OriginalFamilyImport.InstanceKey(link.UniqueId, source.UniqueId), copy.GetEntity(FamilyBatch.TrackingSchema()).Get<string>(FamilyBatch.TrackingSchema().GetField("SourceKey")));
                Assert.Equal(Mm(source, "Width"), Mm(copy, "Width"), 6);
                Assert.Equal(Mm(source, "Height"), Mm(copy, "Height"), 6);
                // The source centre is in the link's coordinates, so GetTotalTransform maps it
                // into the host's before comparing.
                Assert.True(FamilyGeometryCenter.Center(copy).IsAlmostEqualTo(link.GetTotalTransform().OfPoint(FamilyGeometryCenter.Center(source))));
                return source.Id.Value;
            }).OrderBy(id => id));

            output = Answers("50:40", "Ok");
            Run(new ImportAllByFamilyCommand(), ui, out _);
            // The second run finds all four already imported and adds no copy, while 44 still
            // fails.
            Assert.Contains("Created: 0\nAlready imported: 4\nFailed: 1", output.ToString());
            Assert.Equal(4, Instances(doc).Count(i => i.Symbol.FamilyName == "BWIC Opening"));
        }

        [Fact]
        public void ImportOriginalRefusesAnUntaggedLocalFamilyAndAnUnhostedFamily()
        {
            Paid(true);
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bwic-original")).FullName;
            // host.json is opened from this folder, so structure.json is copied beside it.
            File.Copy(Sample("structure.json"), Path.Combine(dir, "structure.json"), true);
            // The renamed local family differs from BWIC Opening only in case, yet the message
            // below still reports it, so the name check ignores case.
            File.WriteAllText(Path.Combine(dir, "host.json"), File.ReadAllText(Sample("host.json")).Replace("\"BWIC Opening Host\"", "\"bwic opening\""));
            var ui = Open(Path.Combine(dir, "host.json"));
            var doc = ui.ActiveUIDocument.Document;
            var output = Answers("50:40", "Ok");
            Run(new ImportAllByFamilyCommand(), ui, out _);
            // All five sources fail, and the lone family type and lone instance asserted next show
            // nothing was loaded or placed.
            Assert.Contains("Created: 0\nAlready imported: 0\nFailed: 5", output.ToString());
            Assert.Contains("Source 40: A local family named 'BWIC Opening' already exists without a verified original-import identity.", output.ToString());
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)));
            Assert.Single(Instances(doc));

            // Picking element 45 in link 50 fails the whole command with the message below, rather
            // than counting one failed source.
            Answers("50:45", "Ok");
            Assert.Equal(Result.Failed, Run(new ImportAllByFamilyCommand(), ui, out var message));
            Assert.Equal("Original import currently supports wall-hosted, one-level-based hosted families only.", message);
        }

        [Fact]
        public void CopyInstanceValuesSkipsReadOnlyTargetsAndOtherDataTypes()
        {
            var path = Path.Combine(Path.GetTempPath(), "bwic-values.json");
            // Src has a Length Width and a Number Count; Dst's Width is read-only and its Count is
            // a Length, so neither value may be copied.
            File.WriteAllText(path, @"{""levels"":[{""id"":1,""name"":""L"",""elevation"":0}],""families"":[
{""id"":30,""name"":""Src"",""parameters"":[{""name"":""Width"",""instance"":true,""type"":""Length""},{""name"":""Count"",""instance"":true,""type"":""Number""}],""types"":[{""id"":31,""name"":""A""}]},
{""id"":32,""name"":""Dst"",""parameters"":[{""name"":""Width"",""instance"":true,""type"":""Length"",""readOnly"":true},{""name"":""Count"",""instance"":true,""type"":""Length""}],""types"":[{""id"":33,""name"":""B""}]}],
""instances"":[{""id"":40,""type"":31,""level"":1,""point"":[0,0,0],""values"":{""Width"":600,""Count"":3}},{""id"":41,""type"":33,""level"":1,""point"":[0,0,0],""values"":{""Width"":100,""Count"":100}}]}");
            var doc = Open(path).ActiveUIDocument.Document;
            var target = (FamilyInstance)doc.GetElement(new ElementId(41));
            // No transaction is open: a value that is skipped is never set, one that is set would throw.
            OriginalFamilyImport.CopyInstanceValues((FamilyInstance)doc.GetElement(new ElementId(40)), target);
            // Both target values stay at 100: Width because it is read-only, Count because Number
            // and Length differ.
            Assert.Equal(100, Mm(target, "Width"), 6);
            Assert.Equal(100, Mm(target, "Count"), 6);
        }
    }
}
