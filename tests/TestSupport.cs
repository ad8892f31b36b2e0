using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Torvino.BWICExchange;
using Torvino.BWICExchange.Stubs;
using Xunit;

// Commands share the console, the licence folder and the portal, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BWICExchange.Tests
{
    /// <summary>
    /// Process-wide setup, as the example host does it: a private data folder, a MachineGuid and the
    /// licensing portal stand-in in this process.
    /// </summary>
    public abstract class TestBase
    {
        internal static readonly string Data = Path.Combine(Path.GetTempPath(), "bwic-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly LicensingPortal Portal = new LicensingPortal().Start();
        static TestBase()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            // Mono's file dialog falls back to the desktop when the folder it remembers is gone; it must exist.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Directory.CreateDirectory(Data).FullName);
            Environment.SetEnvironmentVariable("BWIC_LICENSING_PORTAL", Portal.Prefix);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                if (key.GetValue("MachineGuid") == null) key.SetValue("MachineGuid", Guid.NewGuid().ToString());
            // The device is registered once, with the consent answered, as a user's first command would.
            Answers("Yes");
            OnlineLicence.GetStatus();
        }

        internal static string Device => Portal.Devices.Single();

        /// <summary>Sets the device paid or unpaid (only a test may) and gives it a full trial.</summary>
        protected static void Paid(bool paid)
        {
            Portal.SetPaid(paid);
            Portal.SetRemaining(Device, 30);
        }

        /// <summary>Answers the console dialogs and picks with these lines; returns what they printed.</summary>
        protected static StringWriter Answers(params string[] lines)
        {
            Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
            var output = new StringWriter();
            Console.SetOut(output);
            return output;
        }

        protected static string Sample(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", name);

        /// <summary>Opens a model as the example host does.</summary>
        protected static UIApplication Open(string path)
        {
            var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
            ui.OpenAndActivateDocument(path);
            return ui;
        }

        protected static Result Run(IExternalCommand command, UIApplication ui, out string message)
        {
            message = "";
            return command.Execute(new ExternalCommandData { Application = ui }, ref message, new ElementSet());
        }

        protected static List<FamilyInstance> Instances(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
    }

    /// <summary>
    /// Acts in the add-in's windows as a user does: each step waits for a shown window whose title
    /// contains its text and then acts on it, inside the window's own message loop.
    /// </summary>
    internal sealed class Ui : IDisposable
    {
        private readonly Queue<KeyValuePair<string, Action<Form>>> steps = new Queue<KeyValuePair<string, Action<Form>>>();
        private readonly HashSet<Form> done = new HashSet<Form>();
        private readonly Timer timer = new Timer { Interval = 100 };
        internal readonly List<string> Texts = new List<string>();

        internal Ui Then(string title, Action<Form> act) { steps.Enqueue(new KeyValuePair<string, Action<Form>>(title, act)); return this; }

        internal Ui()
        {
            var since = DateTime.Now;
            timer.Tick += (_, _) =>
            {
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !done.Contains(f));
                if (form == null || steps.Count == 0 || !form.Text.Contains(steps.Peek().Key))
                {
                    // A window left open that no step expects is recorded and closed, so that the test fails instead of waiting.
                    var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                    if (top == null) since = DateTime.Now;
                    else if ((DateTime.Now - since).TotalSeconds > 10) { Texts.Add("unexpected " + Describe(top)); top.Close(); since = DateTime.Now; }
                    return;
                }
                since = DateTime.Now;
                done.Add(form);
                Texts.Add(Describe(form));
                var act = steps.Dequeue().Value;
                form.BeginInvoke(new Action(() => act(form)));
            };
            timer.Start();
        }

        private static string Describe(Form form) => form.Text + ": " + string.Join(" | ", All<Control>(form).Where(c => c is TextBox || c is Label).Select(c => c.Text));

        public void Dispose() { timer.Stop(); timer.Dispose(); }

        internal static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t) yield return t;
                foreach (var inner in All<T>(c)) yield return inner;
            }
        }

        internal static void Click(Form form, string text) => All<Button>(form).First(b => b.Text == text).PerformClick();

        /// <summary>Picks the item shown as this text from a grid's drop-down cell through its editing control, as the mouse or keyboard does.</summary>
        internal static void Pick(DataGridViewCell cell, string text)
        {
            var grid = cell.DataGridView;
            grid.CurrentCell = cell;
            grid.BeginEdit(true);
            var combo = (ComboBox)grid.EditingControl;
            combo.SelectedIndex = combo.FindStringExact(text);
            grid.EndEdit();
        }

        /// <summary>Types a path into a file dialog and confirms it.</summary>
        internal static void ChooseFile(Form dialog, string path)
        {
            All<ComboBox>(dialog).First(c => c.DropDownStyle != ComboBoxStyle.DropDownList).Text = path;
            All<Button>(dialog).First(b => b.Text == "Open" || b.Text == "Save" || b.Text == "&Open" || b.Text == "&Save").PerformClick();
        }
    }
}
