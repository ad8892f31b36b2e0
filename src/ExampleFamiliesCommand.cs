/*
 * Two commands that use files shipped in the folder of the executing assembly. The
 * example-families command first requires PackageIntegrity.Verify to pass and the notice file to
 * exist. It then shows the notice with two choices: open the ExampleFamilies folder in the shell,
 * or pick one .rfa file and load it into the active editable project inside its own transaction,
 * without placing any instance. The licence command shows LICENSE.txt in a read-only text box on a
 * modal form. Exceptions in either command set message and return Failed.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Torvino.BWICExchange;

[Transaction(TransactionMode.Manual)]
public sealed class ExampleFamiliesCommand : IExternalCommand {
  /// <summary>
  /// Shipped files such as the notice, the example folder and LICENSE.txt are all resolved relative
  /// to the directory of the add-in assembly file.
  /// </summary>
  internal static string InstallFolder => Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)!;

  public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) {
    try {
      // The check runs before any shipped file is read. On failure, its text is shown and the
      // command returns Cancelled.
      if (!PackageIntegrity.Verify(out string lifecycleFailure)) {
        TaskDialog.Show("BIMAPP — Installation check", lifecycleFailure);
        return Result.Cancelled;
      }

      string notice = Path.Combine(InstallFolder, "EXAMPLE-FAMILIES.txt");
      // A missing notice throws, and the outer catch turns that into Failed with the message set.
      if (!File.Exists(notice)) throw new FileNotFoundException("The family usage notice is missing. Repair the installation.");

      var dialog = new TaskDialog("BIMAPP — Example Families") {
        MainInstruction = "Use the optional examples or your own compatible Revit family",
        MainContent = File.ReadAllText(notice),
        CommonButtons = TaskDialogCommonButtons.Cancel
      };
      dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Open example library folder");
      dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Choose and load a family into this project");
      // Any result other than the two command links ends the command as Cancelled, with nothing
      // changed.
      var choice = dialog.Show();
      string exampleFolder = Path.Combine(InstallFolder, "ExampleFamilies");
      // Opening the folder needs no document, so this branch runs before the active-document
      // check.
      if (choice == TaskDialogResult.CommandLink1) {
        if (!Directory.Exists(exampleFolder)) throw new DirectoryNotFoundException("The example library is missing. Repair the installation.");
        // UseShellExecute must be true to open a folder in the shell on .NET 8, where the default
        // is false. Where no shell can open it (Mono on Linux), the folder's path is shown instead.
        try { Process.Start(new ProcessStartInfo(exampleFolder) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { TaskDialog.Show("BIMAPP — Example Families", "Open the example library folder: " + exampleFolder); }
        return Result.Succeeded;
      }
      if (choice != TaskDialogResult.CommandLink2) return Result.Cancelled;

      // The "!" only silences the nullable warning. With no active document the value is still
      // null, and the next check handles it.
      Document document = data.Application.ActiveUIDocument?.Document!;
      // Loading is refused in family documents and read-only documents, and nothing is changed.
      if (document is null || document.IsFamilyDocument || document.IsReadOnly) {
        TaskDialog.Show("BIMAPP — Example Families", "Open an editable Revit project to load a family. You can browse the library without an open project.");
        return Result.Cancelled;
      }
      using var picker = new OpenFileDialog {
        Title = "Load an example or your own Revit family", Filter = "Revit family (*.rfa)|*.rfa",
        InitialDirectory = exampleFolder, CheckFileExists = true, Multiselect = false
      };
      // The picker is shown with an owner built from Revit's main window handle. Only one file can
      // be chosen, and it must exist.
      if (picker.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != DialogResult.OK) return Result.Cancelled;
      // The command uses manual transaction mode, so LoadFamily must run inside a transaction that
      // the command opens itself.
      using var transaction = new Transaction(document, "BIMAPP Pro — Load example or user family");
      transaction.Start();
      // LoadFamily returns false when no new family was loaded, for example when it is already in
      // the project. Rolling back closes the transaction, and existing definitions stay untouched.
      if (!document.LoadFamily(picker.FileName, out Family family)) {
        transaction.RollBack();
        TaskDialog.Show("BIMAPP — Family not loaded", "Revit did not load a new family. It may already exist in the project. Existing definitions were not automatically overwritten. Review the existing family or use Revit's Load Family workflow if you intend to replace it.");
        return Result.Cancelled;
      }
      // A commit that does not reach Committed is thrown, so the outer catch reports Failed.
      if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit did not commit the family load.");
      TaskDialog.Show("BIMAPP — Family loaded", "Loaded: " + family.Name + "\nNo instances were placed. Review the family types and test dimensions and cuts before use. You may now select it in the BWIC exchange workflow.");
      return Result.Succeeded;
    } catch (Exception ex) { message = ex.Message; TaskDialog.Show("BIMAPP — Example Families", ex.Message); return Result.Failed; }
  }
}

[Transaction(TransactionMode.ReadOnly)]
public sealed class ViewEulaCommand : IExternalCommand {
  /// <summary>
  /// Only a file is read here, so the read-only transaction mode holds. If LICENSE.txt is missing,
  /// ReadAllText throws before any form appears.
  /// </summary>
  public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) {
    try {
      string licence = Path.Combine(ExampleFamiliesCommand.InstallFolder, "LICENSE.txt");
      using var form = new Form { Text = "BIMAPP — Licence Agreement", Width = 850, Height = 700, StartPosition = FormStartPosition.CenterParent };
      var text = new TextBox { Text = File.ReadAllText(licence), ReadOnly = true, Multiline = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
      form.Controls.Add(text);
      // Setting DialogResult on the button closes the modal form when clicked, without needing a
      // click handler.
      form.Controls.Add(new Button { Text = "Close", Dock = DockStyle.Bottom, Height = 40, DialogResult = DialogResult.Cancel });
      form.ShowDialog(new RevitWindow(data.Application.MainWindowHandle));
      return Result.Succeeded;
    } catch (Exception ex) { message = ex.Message; return Result.Failed; }
  }
}
