/*
 * Two read-only commands that report the family instances picked by BwicReport.GetCandidates. The
 * audit command shows the total count, the wall-hosted count and up to 20 sample rows in a dialog.
 * The export command asks for a path first, then writes one fully quoted CSV row per candidate
 * with sizes in millimetres, host, level, Mark, Comments and the ProMetadata.Read text. Both
 * return Cancelled without reading the model when Licensing.Require returns false or no document
 * is active.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Torvino.BWICExchange;

[Transaction(TransactionMode.ReadOnly)]
public sealed class AuditBwicCommand : IExternalCommand {
  public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
    if (!Licensing.Require()) return Result.Cancelled;
    UIDocument? uidoc = commandData.Application.ActiveUIDocument;
    if (uidoc is null) return Result.Cancelled;
    var items = BwicReport.GetCandidates(uidoc.Document);
    // Only instances whose Host is a Wall are counted; unhosted instances and instances hosted by
    // other elements are not.
    var wallHosted = items.Count(x => x.Host is Wall);
    var text = new System.Text.StringBuilder();
    text.AppendLine($"BWIC/opening instances: {items.Count}");
    text.AppendLine($"Wall hosted: {wallHosted}");
    text.AppendLine();
    // The dialog lists at most 20 rows, in the family-name-then-id order that GetCandidates
    // returns.
    foreach (var i in items.Take(20)) {
      // Each value is text from GetLengthMm and is empty when the parameter is absent or not
      // stored as a double. For example, 0.5 ft stored internally prints as "152.4".
      var (width,height,thickness)=(BwicReport.GetLengthMm(i,"BWIC_SO_Width"), BwicReport.GetLengthMm(i,"BWIC_SO_Height"), BwicReport.GetLengthMm(i,"BWIC_Wall_Thickness"));
      text.AppendLine($"ID {i.Id.Value} | {i.Symbol?.FamilyName} : {i.Symbol?.Name} | {width} x {height} mm | " +
                      $"Wall {thickness} mm");
    }
    if (items.Count > 20) text.AppendLine("...additional items omitted.");
    TaskDialog.Show("BWIC Audit - Revit 2026", text.ToString());
    return Result.Succeeded;
  }
}

[Autodesk.Revit.Attributes.Transaction(TransactionMode.ReadOnly)]
public sealed class ExportBwicCsvCommand : IExternalCommand {
  public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
    if (!Licensing.Require()) return Result.Cancelled;
    UIDocument? uidoc = commandData.Application.ActiveUIDocument;
    if (uidoc is null) return Result.Cancelled;
    Document doc = uidoc.Document;
    try {
      using var dialog = new System.Windows.Forms.SaveFileDialog {
        Title = "Export BWIC report",
        Filter = "CSV file (*.csv)|*.csv",
        FileName = "BWIC_Exchange_Revit_2026.csv"
      };
      // The path is asked for before the model is scanned, so cancelling the dialog skips the scan
      // entirely.
      if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
      var items = BwicReport.GetCandidates(doc);
      var csv = new System.Text.StringBuilder();
      // There are 16 header columns, and they must stay in the same order as the 16 cells built
      // for each row below.
      csv.AppendLine("ElementId,Family,Type,BWIC_SO_Width_mm,BWIC_SO_Height_mm,Structural_Opening_Width_mm,Structural_Opening_Height_mm,BWIC_Wall_Thickness_mm,HostWallActualWidth_mm,VoidExtensionToRear_mm,HostId,HostName,Level,Mark,Comments,BIMAPP_Pro_Metadata_JSON");
      foreach (var i in items) {
        string level = string.Empty;
        // An instance without a level has InvalidElementId, and its Level cell is left empty. A
        // lookup that returns null also gives an empty cell.
        if (i.LevelId != ElementId.InvalidElementId) level = doc.GetElement(i.LevelId)?.Name ?? string.Empty;
        // Wall.Width is in internal feet. A 200 mm wall, stored as about 0.656 ft, prints as "200"
        // with format "0.#". Non-wall hosts give an empty cell.
        double? host = i.Host is Wall w ? UnitUtils.ConvertFromInternalUnits(w.Width, UnitTypeId.Millimeters) : null;
        string hostWidth = host?.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        // This value comes from the type's parameter, so every instance of one type shares it.
        string extension = BwicReport.GetTypeLengthMm(i, "Void extension to rear");
        // Every cell goes through Csv, so commas, quotes or line breaks in names, Mark or Comments
        // stay inside one field.
        csv.AppendLine(string.Join(",", new[] {
          Csv(i.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)), Csv(i.Symbol?.FamilyName ?? ""), Csv(i.Symbol?.Name ?? ""),
          Csv(BwicReport.GetLengthMm(i, "BWIC_SO_Width")), Csv(BwicReport.GetLengthMm(i, "BWIC_SO_Height")),
          Csv(BwicReport.GetLengthMm(i, "Structural Opening Width")), Csv(BwicReport.GetLengthMm(i, "Structural Opening Height")), Csv(BwicReport.GetLengthMm(i, "BWIC_Wall_Thickness")),
          Csv(hostWidth), Csv(extension), Csv(i.Host?.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ""),
          Csv(i.Host?.Name ?? ""), Csv(level), Csv(i.LookupParameter("Mark")?.AsString() ?? ""),
          Csv(i.LookupParameter("Comments")?.AsString() ?? ""), Csv(ProMetadata.Read(i))
        }));
      }
      // UTF8Encoding(true) writes a byte order mark, so readers that look for one detect UTF-8
      // text.
      File.WriteAllText(dialog.FileName, csv.ToString(), new System.Text.UTF8Encoding(true));
      TaskDialog.Show("BWIC Export", $"Exported {items.Count} " +
                    $"BWIC/opening instances to:\n\n{dialog.FileName}");
      return Result.Succeeded;
    } catch (Exception ex) { message = ex.Message; TaskDialog.Show("BWIC Export - Error", ex.Message); return Result.Failed; }
  }
  /// <summary>
  /// Embedded quotes are doubled and the whole value is wrapped in quotes. For example, a "b"
  /// becomes "a ""b""", and null becomes an empty quoted field.
  /// </summary>
  private static string Csv(string? value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
}
