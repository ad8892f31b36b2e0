/*
 * Imports every instance of one linked family into the host model as new instances of that same
 * family, each placed on the nearest local wall. The user picks a linked instance, its family's
 * instances are gathered and confirmed in a dialog, and then they are placed inside one
 * transaction with a sub-transaction per instance. A bad instance is rolled back alone, while a
 * Revit error caught by PlacementFailureHandler rolls back the whole import. Keys written on
 * earlier runs let repeated runs skip instances already imported, and a final dialog reports the
 * counts.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
namespace Torvino.BWICExchange;

// One-way, user-confirmed original-family import. It recreates instances on compatible local walls.
[Transaction(TransactionMode.Manual)]
public sealed class ImportAllByFamilyCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        // Stops before any UI when the licence check fails, returning Cancelled rather than
        // Failed.
        if (!Licensing.Require()) return Result.Cancelled;
        var ui = data.Application.ActiveUIDocument;
        if (ui is null) return Result.Cancelled;
        try
        {
            // Pressing Esc here raises Revit's OperationCanceledException, which the outer catch
            // turns into Cancelled.
            var r = ui.Selection.PickObject(ObjectType.LinkedElement, "Select one linked family instance to import all instances of its original family.");
            var host = ui.Document; var link = host.GetElement(r.ElementId) as RevitLinkInstance; var linkDocument = link?.GetLinkDocument(); var seed = linkDocument?.GetElement(r.LinkedElementId) as FamilyInstance;
            // The null-conditional chain sends a non-instance pick, an unloaded link and a missing
            // symbol all to this one error.
            if (seed?.Symbol is null) throw new InvalidOperationException("Select a family instance in a loaded Revit link.");
            if (seed.Symbol.Family.FamilyPlacementType != FamilyPlacementType.OneLevelBasedHosted) throw new InvalidOperationException("Original import currently supports wall-hosted, one-level-based hosted families only.");
            var rows = FamilyBatch.Collect(linkDocument!, seed);
            // link is non-null here because seed could only be found through its document. The
            // type count is the number of distinct symbol ids among the rows, and any answer other
            // than OK ends the command with no change.
            if (new TaskDialog("BWIC Exchange - Import All by Family")
            {
                MainInstruction = "Import original family: " + seed.Symbol.FamilyName,
                MainContent = "Link: " + link!.Name + "\nInstances: " + rows.Count + "\nSource types: " + rows.Select(s => s.Symbol.Id).Distinct().Count() + "\n\nThe original family definitions and source types will be retained. No replacement-family selection is required. Existing destination system/dependency types may be reused; review appearance and host-dependent geometry. Conflicting unverified loadable family definitions are rejected. Instances are recreated on compatible local walls and aligned by their physical centres. Review the complete result before relying on it. Use Import All & Exchange to choose a different family.",
                CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel
            }.Show() != TaskDialogResult.Ok) return Result.Cancelled;
            // Walls are gathered once, before the loop, and only walls with a location curve are
            // kept as candidates.
            var walls = new FilteredElementCollector(host).OfClass(typeof(Wall)).Cast<Wall>().Where(w => w.Location is LocationCurve).ToList();
            // have holds the keys of instances already imported and grows as this run places more.
            var have = FamilyBatch.Existing(host); var messages = new List<string>(); int created = 0, skipped = 0, failed = 0;
            using (var t = new Transaction(host, "Import all original family instances"))
            {
                // Error-severity failures seen by the handler roll back the whole outer
                // transaction, and their texts are kept for the error thrown after commit.
                t.Start(); var handler = new PlacementFailureHandler(); t.SetFailureHandlingOptions(t.GetFailureHandlingOptions().SetClearAfterRollback(true).SetFailuresPreprocessor(handler));
                foreach (var src in rows)
                {
                    // The key is built from both the link's and the source's UniqueId, and a key
                    // already present counts as skipped.
                    string key = OriginalFamilyImport.InstanceKey(link.UniqueId, src.UniqueId); if (have.Contains(key)) { skipped++; continue; }
                    // Each instance gets its own sub-transaction, so a failure undoes only that
                    // instance.
                    using var st = new SubTransaction(host); st.Start();
                    try
                    {
                        // The source's geometric centre is moved from link coordinates into host
                        // coordinates by the link's total transform, while facing is transformed
                        // as a vector so that translation is ignored.
                        var hostPt = link.GetTotalTransform().OfPoint(FamilyGeometryCenter.Center(src));
                        // The 2 m limit is converted to Revit internal feet, about 6.56.
                        var wall = ExchangeBwicCommand.FindNearestWallPlanar(walls, hostPt, link.GetTotalTransform().OfVector(src.FacingOrientation), out var axis, out var d); if (wall is null || d > UnitUtils.ConvertToInternalUnits(2, UnitTypeId.Meters)) throw new InvalidOperationException("No compatible local host wall within 2 m.");
                        var dup = OriginalFamilyImport.Place(host, src, link, wall, axis); SourceIdentity.Write(dup, src, link, "BWIC"); FamilyBatch.Tag(dup, key);
                        // A status other than Committed is turned into an exception so that the
                        // catch rolls the instance back and counts it as failed. Failed counts
                        // every failure, but only the first 30 messages are kept.
                        if (st.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit did not commit the instance.");
                        // The key is added only after commit, so a source that appears twice in
                        // rows is skipped the second time.
                        have.Add(key); created++;
                    }
                    catch (Exception exception) { if (st.GetStatus() == TransactionStatus.Started) st.RollBack(); failed++; if (messages.Count < 30) messages.Add("Source " + src.Id.Value + ": " + exception.Message); }
                }
                // Sub-transactions already committed are discarded too if this commit is rejected,
                // and the thrown text reaches the outer catch as Result.Failed.
                if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rejected the import. All changes were rolled back.\n" + string.Join("\n", handler.Errors));
            }
            // Created, skipped and failed sum to the number of rows, since each row takes exactly
            // one of the three paths.
            TaskDialog.Show("BWIC Exchange - Original Import Result", "Original family: " + seed.Symbol.FamilyName + "\nSource instances: " + rows.Count + "\nCreated: " + created + "\nAlready imported: " + skipped + "\nFailed: " + failed + "\n\n" + string.Join("\n", messages) + "\n\nVerify geometry, type/instance parameters, hosts, void cuts and duplicates before saving or issuing the model. This is not automatic synchronization.");
            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception exception) { message = exception.Message; TaskDialog.Show("BWIC Exchange - Original Import Error", exception.Message); return Result.Failed; }
    }
}
