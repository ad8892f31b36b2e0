/*
 * Helpers that select opening-like family instances and read their sizes as millimetre text.
 * GetCandidates keeps instances that have a type and either return non-empty ProMetadata.Read text
 * or whose family and type names contain one of Keys; it sorts them by family name, then by
 * element id. The length readers return a value with at most one decimal, or an empty string when
 * the parameter is missing, not a double, or fails to convert.
 */
using System.Globalization;
using Autodesk.Revit.DB;

namespace Torvino.BWICExchange;

internal static class BwicReport {
  /// <summary>
  /// Matching is a case-insensitive substring test. For example, family "Generic Opening" matches
  /// "opening", and "Manhole" matches "hole".
  /// </summary>
  private static readonly string[] Keys = {"bwic", "opening", "hole", "penetration", "builder's work", "builders work"};

  internal static List<FamilyInstance> GetCandidates(Document document) => new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
    .Where(instance => instance.Symbol is not null &&
      (!string.IsNullOrEmpty(ProMetadata.Read(instance)) || Keys.Any(key => (instance.Symbol.FamilyName + " " + instance.Symbol.Name).IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)))
    .OrderBy(x => x.Symbol!.FamilyName).ThenBy(x => x.Id.Value).ToList();

  internal static XYZ? GetPoint(FamilyInstance instance) {
    // A point location is used when present. Otherwise the method falls back to the centre of the
    // model bounding box, or returns null when neither exists.
    if (instance.Location is LocationPoint lp) return lp.Point;
    var box = instance.get_BoundingBox(null);
    return box is null ? null : (box.Min + box.Max) / 2;
  }

  internal static string GetLengthMm(FamilyInstance instance, string parameterName) {
    var parameter = instance.LookupParameter(parameterName);
    if (parameter is null || parameter.StorageType != StorageType.Double) return "";
    // With format "0.#", 152.44 prints as "152.4" and 100.0 prints as "100". A conversion
    // exception gives an empty string.
    try { var value = UnitUtils.ConvertFromInternalUnits(parameter.AsDouble(), UnitTypeId.Millimeters); return value.ToString("0.#", CultureInfo.InvariantCulture); }
    catch { return ""; }
  }

  /// <summary>
  /// This reads the instance's type rather than the instance itself, so all instances of one type
  /// give the same text.
  /// </summary>
  internal static string GetTypeLengthMm(FamilyInstance instance, string parameterName) {
    var symbol = instance?.Symbol;
    if (symbol is null) return "";
    var parameter = symbol.LookupParameter(parameterName);
    if (parameter is null || parameter.StorageType != StorageType.Double) return "";
    try { var value = UnitUtils.ConvertFromInternalUnits(parameter.AsDouble(), UnitTypeId.Millimeters); return value.ToString("0.#", CultureInfo.InvariantCulture); }
    catch { return ""; }
  }
}
