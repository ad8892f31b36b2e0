// Stand-in for Revit's API (RevitAPIUI.dll): the application, document and command types that the add-in
// and the example host use. Dialogs and picks run on the console (standard output and standard input).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class ExternalCommandData { public UIApplication Application { get; set; } }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }
        /// <summary>
        /// This is always zero here, whereas Revit returns the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public UIDocument OpenAndActivateDocument(string path) => ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(path));
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
    }

    [Flags] public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }
    public enum TaskDialogResult { None, Ok, Cancel, Retry, Yes, No, Close, CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }
    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }

    /// <summary>Prints the dialog and reads the answer, a button name or CommandLink1..4, from one console line.</summary>
    public class TaskDialog
    {
        private readonly List<KeyValuePair<TaskDialogCommandLinkId, string>> links = new List<KeyValuePair<TaskDialogCommandLinkId, string>>();
        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        /// <summary>
        /// Show never reads this, so an empty answer gives Cancel or Close and not the button Revit
        /// would mark as the default.
        /// </summary>
        public TaskDialogResult DefaultButton { get; set; }
        public void AddCommandLink(TaskDialogCommandLinkId id, string text) => links.Add(new KeyValuePair<TaskDialogCommandLinkId, string>(id, text));

        /// <summary>
        /// Returns Close as soon as the text is printed, without waiting for an answer, whereas
        /// Revit shows the dialog modally and returns only when it is closed.
        /// </summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine("== " + title + " ==\n" + mainInstruction);
            return TaskDialogResult.Close;
        }

        public TaskDialogResult Show()
        {
            var buttons = Enum.GetValues(typeof(TaskDialogCommonButtons)).Cast<TaskDialogCommonButtons>()
                .Where(b => b != TaskDialogCommonButtons.None && CommonButtons.HasFlag(b)).Select(b => b.ToString()).ToList();
            if (buttons.Count == 0 && links.Count == 0) buttons.Add("Close");
            var answers = buttons.Concat(links.Select(l => l.Key.ToString())).ToList();
            Console.WriteLine("== " + Title + " ==");
            if (!string.IsNullOrEmpty(MainInstruction)) Console.WriteLine(MainInstruction);
            if (!string.IsNullOrEmpty(MainContent)) Console.WriteLine(MainContent);
            foreach (var link in links) Console.WriteLine("  " + link.Key + ": " + link.Value);
            var none = buttons.Contains("Cancel") || !buttons.Contains("Close") ? TaskDialogResult.Cancel : TaskDialogResult.Close;
            while (true)
            {
                Console.Write("Answer [" + string.Join(" / ", answers) + "]: ");
                string line = Console.ReadLine()?.Trim();
                if (string.IsNullOrEmpty(line)) { Console.WriteLine(); return none; }
                string answer = answers.FirstOrDefault(a => a.Equals(line, StringComparison.OrdinalIgnoreCase));
                if (answer != null) return (TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), answer);
            }
        }
    }

    public enum ContextualHelpType { Url, ChmFile, ContextId }
    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType type, string path) { HelpType = type; HelpPath = path; }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    /// <summary>Prints the prompt and reads ELEMENTID, or LINKID:ELEMENTID for an element in a link.</summary>
    public class Selection
    {
        public Reference PickObject(ObjectType objectType, string statusPrompt)
        {
            while (true)
            {
                Console.Write(statusPrompt + (objectType == ObjectType.LinkedElement ? " [LINKID:ELEMENTID]" : " [ELEMENTID]") + ", empty to cancel: ");
                string line = Console.ReadLine()?.Trim();
                if (string.IsNullOrEmpty(line)) { Console.WriteLine(); throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation."); }
                var parts = line.Split(':');
                if (parts.Length > 2 || !parts.All(p => long.TryParse(p, out _))) continue;
                var ids = parts.Select(p => new ElementId(long.Parse(p))).ToArray();
                return ids.Length == 2 ? new Reference(ids[0], ids[1]) : new Reference(ids[0], ElementId.InvalidElementId);
            }
        }
    }
}
