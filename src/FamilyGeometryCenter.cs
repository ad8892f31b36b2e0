/*
 * Measures where an instance's physical geometry sits, and moves an instance so that centre lands
 * on a given point. Collect walks the geometry recursively, gathering the vertices of triangulated
 * solid faces and of meshes. Center takes a bounding box in the instance's own frame and maps its
 * midpoint back to model space. Align moves the instance, regenerates, measures again, and throws
 * when the remaining error exceeds 0.5 mm.
 */
using System.Globalization;
using Autodesk.Revit.DB;

namespace Torvino.BWICExchange;

internal static class FamilyGeometryCenter {
  private static void Collect(GeometryElement geometry, List<XYZ> points) {
    if (geometry == null) return;
    foreach (GeometryObject gObj in geometry) {
      // Solids with almost no volume have no physical extent and are skipped. Curves and points
      // are ignored entirely.
      if (gObj is Solid solid && solid.Volume > 1e-10) {
        foreach (Face face in solid.Faces) {
          foreach (XYZ p in face.Triangulate().Vertices) points.Add(p);
        }
      } else if (gObj is GeometryInstance instance) {
        // Nested symbol geometry is read through GetInstanceGeometry, which gives it in model
        // coordinates like the other points.
        Collect(instance.GetInstanceGeometry(), points);
      } else if (gObj is Mesh mesh) {
        foreach (XYZ p in mesh.Vertices) points.Add(p);
      }
    }
  }

  internal static XYZ Center(FamilyInstance instance) {
    var points = new List<XYZ>();
    // Geometry is read at fine detail and without non-visible objects, so only shown physical
    // geometry sets the centre.
    Collect(instance.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false }), points);
    if (points.Count == 0) throw new InvalidOperationException($"Family '{instance.Symbol.Family.Name}' has no measurable physical geometry. Placement was cancelled.");
    Transform transform = instance.GetTransform();
    Transform inverse = transform.Inverse;
    // The bounds start at the infinities, so the first point sets both the minimum and the
    // maximum.
    double minX = double.PositiveInfinity, minY = minX, minZ = minX;
    double maxX = double.NegativeInfinity, maxY = maxX, maxZ = maxX;
    foreach (XYZ point in points) {
      // Points are boxed in the instance's local axes, so for a rotated instance the box follows
      // the family's own orientation rather than the model axes.
      XYZ local = inverse.OfPoint(point);
      minX = Math.Min(minX, local.X); minY = Math.Min(minY, local.Y); minZ = Math.Min(minZ, local.Z);
      maxX = Math.Max(maxX, local.X); maxY = Math.Max(maxY, local.Y); maxZ = Math.Max(maxZ, local.Z);
    }
    // The midpoint of the local box is mapped back to model coordinates.
    return transform.OfPoint(new XYZ((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2));
  }

  internal static double Align(Document document, FamilyInstance target, XYZ expected) {
    // A tolerance of 0.5 mm is about 0.00164 ft in internal units.
    double tolerance = UnitUtils.ConvertToInternalUnits(0.5, UnitTypeId.Millimeters);
    XYZ move = expected - Center(target);
    // Moves of 1e-9 ft or less are skipped.
    if (move.GetLength() > 1e-9) ElementTransformUtils.MoveElement(document, target.Id, move);
    // Regenerating is needed so the second Center call measures the moved geometry instead of
    // stale geometry.
    document.Regenerate();
    double error = Center(target).DistanceTo(expected);
    // A host that holds the instance back leaves a residual error. Beyond the tolerance this
    // throws; otherwise the residual is returned in feet.
    if (error > tolerance) throw new InvalidOperationException("The wall host prevents center-to-center alignment. Residual error: " +
      UnitUtils.ConvertFromInternalUnits(error, UnitTypeId.Millimeters).ToString("0.###", CultureInfo.InvariantCulture) + " mm. Placement was cancelled.");
    return error;
  }
}
