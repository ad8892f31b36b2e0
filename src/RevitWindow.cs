namespace Torvino.BWICExchange;

/// <summary>
/// Revit's main window as the owner of the add-in's WinForms dialogs.
/// </summary>
internal sealed class RevitWindow : System.Windows.Forms.IWin32Window
{
    internal RevitWindow(IntPtr handle) => Handle = handle;
    public IntPtr Handle { get; }
}
