using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Torvino.BWICExchange;

internal static class Licensing
{
    /// <summary>
    /// True with a valid offline licence or a paid online subscription; otherwise the reason is
    /// shown and the command does not run.
    /// </summary>
    internal static bool Require()
    {
        if (SuiteActivation.IsValid()) return true;
        try { using (OnlineLicence.Acquire(false)) return true; }
        catch (Exception ex) { Refuse(ex); return false; }
    }
    /// <summary>
    /// An unlimited permit for a valid offline licence, else the online permit (the trial only for
    /// single openings), else null after showing why.
    /// </summary>
    internal static OnlineLicence.Permit? AcquireExchange(bool individual)
    {
        if (SuiteActivation.IsValid()) return new OnlineLicence.Permit();
        try { return OnlineLicence.Acquire(individual); }
        catch (Exception ex) { Refuse(ex); return null; }
    }
    // A cancelled consent needs no message; a timeout (a subclass) does.
    private static void Refuse(Exception ex)
    {
        if (ex.GetType() != typeof(OperationCanceledException)) TaskDialog.Show("ELVENEX — Licence required", ex.Message);
    }
}

/// <summary>
/// My Licence: subscription, trial and offline licence. No licence check, so it always opens.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class ActivateLicenseCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        OnlineLicence.Show(new RevitWindow(data.Application.MainWindowHandle));
        return Result.Succeeded;
    }
}
