using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace Torvino.BWICExchange;

/// <summary>
/// Starts are always counted locally; they leave the computer only when the user chose to share.
/// </summary>
internal static class UsageStatistics
{
  /// <summary>
  /// The property names are the JSON keys of statistics.json.
  /// </summary>
  internal sealed class Settings { public string installationId { get; set; } public int starts { get; set; } public bool share { get; set; } }
  internal static readonly string SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVENEX", "BWICExchange", "statistics.json");

  /// <summary>
  /// A missing or unreadable file starts afresh. The random id is made once and kept by Save.
  /// </summary>
  internal static Settings Load()
  {
    Settings? s = null;
    try { s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsFile)); } catch { }
    s ??= new Settings();
    if (string.IsNullOrEmpty(s.installationId)) s.installationId = Guid.NewGuid().ToString();
    return s;
  }

  internal static void Save(Settings s) { Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!); File.WriteAllText(SettingsFile, JsonSerializer.Serialize(s)); }

  /// <summary>
  /// Never throws. The returned task is the background post (already complete when nothing is sent);
  /// startup does not wait for it, and every failure of the post is ignored.
  /// </summary>
  internal static Task Start()
  {
    try
    {
      var s = Load(); s.starts++; Save(s);
      if (!s.share) return Task.CompletedTask;
      string body = JsonSerializer.Serialize(new { s.installationId, s.starts });
      return Task.Run(async () =>
      {
        try { using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) }; (await client.PostAsync(OnlineLicence.Portal + "?action=usage", new StringContent(body, Encoding.UTF8, "application/json"))).Dispose(); }
        catch { }
      });
    }
    catch { return Task.CompletedTask; }
  }
}

/// <summary>
/// No licence check, so sharing can always be turned off.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class StatisticsSettingsCommand : IExternalCommand
{
  public Result Execute(ExternalCommandData data, ref string message, Autodesk.Revit.DB.ElementSet elements)
  {
    try
    {
      var settings = UsageStatistics.Load();
      using var form = new Form { Text = "BIMAPP — Usage Statistics", Width = 480, Height = 210, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
      var share = new CheckBox { Text = "Share installation and usage counts", Checked = settings.share, AutoSize = true, Left = 15, Top = 15 };
      var note = new Label { Text = "Starts are counted on this computer. When sharing is on, a random installation id and the start count are sent. No model contents are sent.", Left = 15, Top = 45, Width = 430, Height = 50 };
      var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
      var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
      var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
      var privacy = new Button { Text = "Privacy notice", AutoSize = true };
      privacy.Click += (_, _) => PrivacyNotice.Show(form);
      buttons.Controls.AddRange(new Control[] { cancel, ok, privacy });
      form.Controls.AddRange(new Control[] { share, note, buttons });
      form.AcceptButton = ok; form.CancelButton = cancel;
      if (form.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != DialogResult.OK) return Result.Cancelled;
      // Read again so a start counted while the dialog was open is kept.
      settings = UsageStatistics.Load();
      settings.share = share.Checked;
      UsageStatistics.Save(settings);
      return Result.Succeeded;
    }
    catch (Exception ex) { message = ex.Message; return Result.Failed; }
  }
}
