/*
 * Shows the embedded privacy text in a modal, read-only, resizable window centred on the owner,
 * and reports any failure to load or show it in a message box instead of throwing.
 */
using System.IO;
using System.Windows.Forms;
namespace Torvino.BWICExchange;

internal static class PrivacyNotice
{
    internal static void Show(IWin32Window? owner)
    {
        try
        {
            // A missing resource gives a null stream, which fails when the reader is built and
            // ends in the catch below.
            using var stream = typeof(PrivacyNotice).Assembly.GetManifestResourceStream("BWICExchange.Privacy")!;
            using var r = new StreamReader(stream);
            var w = new Form { Text = "BWIC Exchange - Privacy Notice", Size = new System.Drawing.Size(800, 650), MinimumSize = new System.Drawing.Size(540, 400), StartPosition = FormStartPosition.CenterParent, Font = new System.Drawing.Font("Segoe UI", 10), MinimizeBox = false };
            using (w)
            {
                var t = new TextBox { Text = r.ReadToEnd(), ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, WordWrap = true, BackColor = System.Drawing.SystemColors.Window };
                var close = new Button { Text = "Close", Dock = DockStyle.Bottom, Height = 38, DialogResult = DialogResult.Cancel };
                // The text box is added first so that the bottom-docked button keeps its strip and
                // the fill takes the rest, and CancelButton lets Esc close the window.
                w.Controls.Add(t); w.Controls.Add(close); w.CancelButton = close;
                w.ShowDialog(owner);
            }
        }
        catch (Exception ex) { MessageBox.Show(owner, "Cannot open privacy notice: " + ex.Message, "BWIC Exchange"); }
    }
}
