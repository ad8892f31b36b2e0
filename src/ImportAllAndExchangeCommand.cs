using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Torvino.BWICExchange;

[Transaction(TransactionMode.Manual)]
public sealed class ImportAllAndExchangeCommand : IExternalCommand {
  /// <summary>
  /// Runs the shared exchange path with the import-all flag set and no preset options.
  /// </summary>
  public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) => new ExchangeBwicCommand().ExecuteInternal(data, ref message, elements, true, null, null, null, null, false, false);
}

/// <summary>
/// Single Opening: one opening, picked in a link or in the current model, through the shared
/// exchange. A single exchange may use the trial.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class SingleReplacementCommand : IExternalCommand {
  public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) {
    var where = new TaskDialog("BIMAPP Pro — Single Opening") { MainInstruction = "Where is the opening?", CommonButtons = TaskDialogCommonButtons.Cancel };
    where.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Opening in a linked model");
    where.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Opening in the current model");
    var choice = where.Show();
    if (choice != TaskDialogResult.CommandLink1 && choice != TaskDialogResult.CommandLink2) return Result.Cancelled;
    return new ExchangeBwicCommand().ExecuteInternal(data, ref message, elements, false, individual: true, currentModel: choice == TaskDialogResult.CommandLink2);
  }
}

/// <summary>
/// Existing Model Batch: every instance of a picked current-model family, after the batch preview.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class CurrentModelBatchCommand : IExternalCommand {
  public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) => new ExchangeBwicCommand().ExecuteInternal(data, ref message, elements, true, currentModel: true);
}
