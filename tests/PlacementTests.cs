/*
 * Checks the geometry rules that placements rely on, using the host sample and a variant with one
 * extra opening rotated 30° in plan. The opening's centre is measured in the instance's own axes,
 * and Align moves the instance so that centre lands on a target point. The nearest wall must be
 * parallel to the facing and span the point's height. A mapped parameter must resolve to exactly
 * one length parameter of that name. Positions are written in millimetres and converted to feet.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Torvino.BWICExchange;
using Xunit;

namespace BWICExchange.Tests
{
    /// <summary>The rules that every placement rests on, on the host sample.</summary>
    public class PlacementTests : TestBase
    {
        static readonly XYZ Up = XYZ.BasisZ;
        /// <summary>
        /// Divides by 304.8 mm per foot, Revit's internal length unit, so tests can state positions
        /// in millimetres.
        /// </summary>
        static XYZ Mm(double x, double y, double z) => new XYZ(x, y, z) / 304.8;

        /// <summary>The host sample with one more instance of its opening family, rotated 30° in plan.</summary>
        static Document Rotated(string parameters = "")
        {
            // Inserts instance 41 at the head of the instance list with facing and hand vectors
            // rotated 30°, and splices any extra parameter text in right after the Width
            // definition.
            string json = File.ReadAllText(Sample("host.json"))
                .Replace("\"instances\":[", "\"instances\":[{\"id\":41,\"type\":31,\"level\":1,\"point\":[1000,2000,500],\"facing\":[-0.5,0.8660254,0],\"hand\":[0.8660254,0.5,0],\"values\":{\"Width\":400,\"Height\":200}},")
                .Replace("{\"name\":\"Width\",\"instance\":true,\"type\":\"Length\"}", "{\"name\":\"Width\",\"instance\":true,\"type\":\"Length\"}" + parameters);
            // Written beside the sample and overwritten each time, so every call rebuilds the
            // rotated document.
            string path = Path.Combine(Path.GetDirectoryName(Sample("host.json")), "rotated.json");
            File.WriteAllText(path, json);
            return Open(path).ActiveUIDocument.Document;
        }

        [Fact]
        public void CenterIsMeasuredInTheInstanceAxesAndAlignMovesItOntoAPoint()
        {
            var doc = Rotated();
            var rotated = (FamilyInstance)doc.GetElement(new ElementId(41));
            // The centre sits 100 mm above the 500 mm insertion point, half the 200 mm Height
            // value.
            Assert.True(FamilyGeometryCenter.Center(rotated).IsAlmostEqualTo(Mm(1000, 2000, 600)));
            using var t = new Transaction(doc, "align");
            t.Start();
            // Align returns the distance left between the centre and the target, which must be
            // below 1e-6.
            double error = FamilyGeometryCenter.Align(doc, rotated, Mm(3000, 1000, 900));
            Assert.True(error < 1e-6);
            Assert.True(FamilyGeometryCenter.Center(rotated).IsAlmostEqualTo(Mm(3000, 1000, 900)));
            // The insertion point ends 100 mm below the target, keeping its offset from the centre
            // through the move.
            Assert.True(((LocationPoint)rotated.Location).Point.IsAlmostEqualTo(Mm(3000, 1000, 800)));
        }

        [Fact]
        public void NearestWallMustBeParallelAndSpanThePointHeight()
        {
            var doc = Open(Sample("host.json")).ActiveUIDocument.Document;
            var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();
            // Wall 20 runs along X at y = 0, wall 21 along Y at x = 10000; both 3000 mm high.
            var wall = ExchangeBwicCommand.FindNearestWallPlanar(walls, Mm(9500, 300, 1000), XYZ.BasisY, out var at, out var distance);
            Assert.Equal(20, wall.Id.Value);
            Assert.True(at.IsAlmostEqualTo(Mm(9500, 0, 1000)));
            // The distance comes back in feet; times 304.8 it is the 300 mm gap to wall 20.
            Assert.Equal(300, distance * 304.8, 6);
            // Facing along X, the nearer wall 20 is perpendicular and wall 21 is chosen.
            Assert.Equal(21, ExchangeBwicCommand.FindNearestWallPlanar(walls, Mm(9500, 300, 1000), XYZ.BasisX, out _, out _).Id.Value);
            // At 3500 mm the point is above both 3000 mm walls, so no wall is found and the
            // distance stays at positive infinity.
            Assert.Null(ExchangeBwicCommand.FindNearestWallPlanar(walls, Mm(9500, 300, 3500), XYZ.BasisY, out _, out var none));
            Assert.True(double.IsPositiveInfinity(none));
        }

        [Fact]
        public void MappedParameterMustBeOneLengthOfThatName()
        {
            // Adds a second Width parameter, this one with a guid, so the name matches two
            // parameters.
            var doc = Rotated(",{\"name\":\"Width\",\"instance\":true,\"type\":\"Length\",\"guid\":\"0b6c2a4e-6f1d-4d8e-9a53-2f7b5c1d9e10\"}");
            var instance = (FamilyInstance)doc.GetElement(new ElementId(41));
            // Two parameters named Width make the lookup throw, with a message about ambiguity.
            Assert.Contains("ambiguous", Assert.Throws<System.InvalidOperationException>(() => new ParamChoice("Width", false).Get(instance)).Message);
            Assert.Equal(200, new ParamChoice("Height", false).Get(instance).AsDouble() * 304.8, 6);
            // Height exists once, yet the same name with the second argument set to true throws.
            Assert.Throws<System.InvalidOperationException>(() => new ParamChoice("Height", true).Get(instance));
        }
    }
}
