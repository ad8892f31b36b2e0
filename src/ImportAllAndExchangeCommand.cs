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
