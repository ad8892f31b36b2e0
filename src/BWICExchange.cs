/*
 * Adds a "BIMAPP" ribbon tab and panel to Revit, with push buttons and a pulldown that each run a
 * command class, and defines the batch mapping command. OnStartup builds every button through
 * Data, which takes icons from embedded PNG resources or draws them as vectors. LinkBatchCommand
 * hands its call straight to BwicMappingCommand. That command checks the licence, shows a mapping
 * form, and runs ExchangeBwicCommand.ExecuteInternal once for each chosen source instance and
 * target symbol pair, all inside one transaction group. It keeps the group only if at least one
 * pair succeeded, then lists every report in a read-only text dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.IO;
using System.Text.Json;
using System.Reflection;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Torvino.BWICExchange
{
    public sealed class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication app)
        {
            try
            {
                // CreateRibbonTab throws ArgumentException when a tab with this name already
                // exists, so swallowing it lets startup go on and reuse that tab.
                try { app.CreateRibbonTab("BIMAPP"); } catch (Autodesk.Revit.Exceptions.ArgumentException) { }
                // Looks up the panel by name before creating it, so a panel that already exists on
                // the tab is reused and not created twice.
                RibbonPanel panel = app.GetRibbonPanels("BIMAPP").FirstOrDefault(p => p.Name == "BIMAPP Pro — BWIC") ?? app.CreateRibbonPanel("BIMAPP", "BIMAPP Pro — BWIC");
                Add(panel, "BWICMapping", "Link Openings\nBatch", typeof(LinkBatchCommand), "Choose a loaded link and opening families; review structural layers, replacement types, dimensions and allowances.", "link");
                Add(panel, "BIMAPP_ExistingOpenings", "Existing Model\nBatch", typeof(CurrentModelBatchCommand), "Review and copy selected existing-model opening families. Source instances are retained.", "model");
                Add(panel, "BWICExchange_Command", "Single\nOpening", typeof(SingleReplacementCommand), "Select exactly one opening in a link or the current model and review its replacement.", "single");
                panel.AddSeparator();
                Add(panel, "BWICAudit_Command", "Audit\nOpenings", typeof(AuditBwicCommand), "Inspect current-model opening parameters and wall hosting.", "audit");
                Add(panel, "BWICExport_Command", "Export CSV\nReport", typeof(ExportBwicCsvCommand), "Export dimensions, host information and BIMAPP Pro source/mapping metadata.", "export");
                // The pulldown sets its own 32 and 16 pixel images because it is not built through
                // Data.
                PulldownButton advanced = (PulldownButton)panel.AddItem(new PulldownButtonData("BIMAPPProAdvanced","Advanced\nImports") { ToolTip = "Retained original-family and per-family import workflows." });
                advanced.LargeImage = Load("batch_32.png"); advanced.Image = Load("batch_16.png");
                advanced.AddPushButton(Data("BWICImportOriginalFamily", "Import original family", typeof(ImportAllByFamilyCommand), "Retain the original linked family and types.", "original"));
                advanced.AddPushButton(Data("BWICImportAllAndExchange", "Exchange one linked family", typeof(ImportAllAndExchangeCommand), "Review every instance of a selected source family.", "batch"));
                advanced.AddPushButton(Data("BIMAPPProLegacyMapping", "Family mapping table", typeof(BwicMappingCommand), "Retained family-to-family mapping workflow, followed by structural and dimension review.", "batch"));
                panel.AddSeparator();
                Add(panel, "BWICActivate", "My\nLicence", typeof(ActivateLicenseCommand), "View activation, subscription or current trial balance. Existing licensing policy is retained.", "license");
                Add(panel, "BIMADDExampleFamilies", "Family\nLibrary", typeof(ExampleFamiliesCommand), "Open installed C Stud examples or explicitly load your own compatible family.", "original");
                Add(panel, "BIMADDEula", "Licence\nAgreement", typeof(ViewEulaCommand), "Read the installed licence agreement.", "eula");
                Add(panel, "BIMAPPStatistics", "Usage\nStatistics", typeof(StatisticsSettingsCommand), "Choose whether to share installation and usage counts.", "audit");
                UsageStatistics.Start();

                string readme = Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location), "README.html");
                // Help is attached only when README.html sits beside the add-in assembly. Each
                // ribbon item then opens it through a file URI built from the absolute path.
                if (File.Exists(readme)) foreach (RibbonItem item in panel.GetItems()) item.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, new Uri(readme).AbsoluteUri));
                return Result.Succeeded;
            }
            catch (Exception ex) { TaskDialog.Show("BIMAPP Pro — Startup", ex.Message); return Result.Failed; }
        }
        public Result OnShutdown(UIControlledApplication app) => Result.Succeeded;
        /// <summary>
        /// Revit finds the command by assembly path plus the class's full name, so renaming or
        /// moving a command class breaks its button. The keys "single", "model" and "link" get one
        /// drawn icon used at both sizes. Any other key loads "&lt;key&gt;_32.png" and
        /// "&lt;key&gt;_16.png"; for example "audit" loads audit_32.png and audit_16.png.
        /// </summary>
        private static PushButtonData Data(string id, string title, Type command, string tip, string icon)
            => new PushButtonData(id, title, typeof(App).Assembly.Location, command.FullName) { ToolTip = tip, LargeImage = icon=="single"||icon=="model"||icon=="link"?WorkflowIcon(icon):Load(icon+"_32.png"), Image = icon=="single"||icon=="model"||icon=="link"?WorkflowIcon(icon):Load(icon+"_16.png") };
        private static void Add(RibbonPanel p, string id, string title, Type cmd, string tip, string icon) => p.AddItem(Data(id, title, cmd, tip, icon));
        /// <summary>
        /// Returns null when the embedded resource "BWICExchange.Icons.&lt;name&gt;" is missing,
        /// which leaves that button with no image. OnLoad decodes the whole stream during EndInit,
        /// so the stream can be disposed when the using block ends. Freeze makes the bitmap
        /// read-only so it can be used outside the thread that created it.
        /// </summary>
        private static ImageSource Load(string name)
        {
            using (Stream s = typeof(App).Assembly.GetManifestResourceStream("BWICExchange.Icons."+name))
            {
                if (s == null) return null;
                BitmapImage image = new BitmapImage(); image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = s; image.EndInit(); image.Freeze(); return image;
            }
        }
        /// <summary>
        /// Draws a 32 by 32 vector icon. Any kind other than "single" or "model" falls through to
        /// the last branch, which is the one "link" uses.
        /// </summary>
        private static ImageSource WorkflowIcon(string kind)
        {
            DrawingGroup g = new DrawingGroup();
            SolidColorBrush navy = new SolidColorBrush(System.Windows.Media.Color.FromRgb(42,91,213)), teal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0,143,144)), gold = new SolidColorBrush(System.Windows.Media.Color.FromRgb(241,140,45));
            // The transparent full-size rectangle fixes the drawing's bounds at 0 to 32. Without
            // it, the image would shrink to the extent of the visible shapes and be scaled
            // differently.
            g.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new System.Windows.Rect(0,0,32,32))));
            if (kind=="single")
            {
                g.Children.Add(new GeometryDrawing(null,new Pen(navy,3), new RectangleGeometry(new System.Windows.Rect(4,3,20,25))));
                g.Children.Add(new GeometryDrawing(gold,new Pen(Brushes.White,1), Geometry.Parse("M16,16 L30,23 L24,25 L22,31 Z")));
            }
            else if (kind=="model")
            {
                g.Children.Add(new GeometryDrawing(null,new Pen(navy,2.5), new RectangleGeometry(new System.Windows.Rect(3,3,19,20))));
                g.Children.Add(new GeometryDrawing(null,new Pen(teal,2.5), new RectangleGeometry(new System.Windows.Rect(11,11,18,19))));
                g.Children.Add(new GeometryDrawing(gold,null, Geometry.Parse("M14,15 L24,15 L24,12 L30,18 L24,24 L24,21 L14,21 Z")));
            }
            else
            {
                g.Children.Add(new GeometryDrawing(null,new Pen(navy,2), Geometry.Parse("M3,4 L13,4 L13,13 L3,13 Z M3,19 L13,19 L13,28 L3,28 Z")));
                g.Children.Add(new GeometryDrawing(null,new Pen(teal,3), Geometry.Parse("M21,4 L29,4 L29,28 L21,28 M14,8 L21,8 M14,23 L21,23")));
                g.Children.Add(new GeometryDrawing(gold,null,new EllipseGeometry(new System.Windows.Point(17,16),4,4)));
            }
            // Frozen so Revit can hold and render the image without the drawing changing.
            DrawingImage image=new DrawingImage(g); image.Freeze(); return image;
        }
    }
    /// <summary>
    /// ToString provides the display text, for example a link named "Site.rvt" with id 1234 shows
    /// as "Site.rvt [1234]".
    /// </summary>
    internal sealed class BwicLinkChoice { internal RevitLinkInstance Link; public override string ToString()=>Link.Name+" ["+Link.Id.Value+"]"; }
    internal sealed class BwicTargetChoice { public long Id { get; set; } public string Label { get; set; } }
    /// <summary>
    /// Link Openings Batch took over the mapping command's button, so it runs that workflow.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class LinkBatchCommand:IExternalCommand
    {
        /// <summary>
        /// Passes the same data, message and elements through, so the mapping command's result and
        /// message are what Revit receives.
        /// </summary>
        public Result Execute(ExternalCommandData data,ref string message,ElementSet elements)=>new BwicMappingCommand().Execute(data,ref message,elements);
    }
    [Transaction(TransactionMode.Manual)]
    public sealed class BwicMappingCommand:IExternalCommand
    {
        public Result Execute(ExternalCommandData data,ref string message,ElementSet elements)
        {
            // The licence check runs before anything else, and a refusal returns Cancelled without
            // touching the document.
            if(!Licensing.Require()) return Result.Cancelled;
            UIDocument ui=data.Application.ActiveUIDocument;
            // A missing, read-only or family document stops the command here, before the form
            // opens.
            if(ui==null||ui.Document.IsReadOnly||ui.Document.IsFamilyDocument){TaskDialog.Show("BWIC Mapping","Open an editable project first.");return Result.Cancelled;}
            try
            {
                using(BwicMappingForm form=new BwicMappingForm(ui.Document))
                {
                    // Parenting the dialog to Revit's main window keeps it modal over Revit. Any
                    // result other than OK cancels the command with no changes.
                    if(form.ShowDialog(new RevitWindow(data.Application.MainWindowHandle))!=System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
                    List<string> reports=new List<string>();int successes=0;
                    // All per-pair transactions run inside this group, so the whole batch can be
                    // kept or discarded together.
                    using(TransactionGroup group=new TransactionGroup(ui.Document,"Mapped BWIC family exchange"))
                    {
                        group.Start();
                        foreach(Tuple<FamilyInstance,FamilySymbol> pair in form.Mappings)
                        {
                            // A new ExchangeBwicCommand handles each pair. Its reports arrive
                            // through the callback and are collected in order, while its own
                            // message goes into childMessage.
                            string childMessage="";Result result=new ExchangeBwicCommand().ExecuteInternal(data,ref childMessage,elements,false,form.Link,pair.Item1,pair.Item2,r=>reports.Add(r),false,false);
                            // A pair that does not succeed adds its family name, its result and
                            // the child message to the report instead of stopping the batch.
                            if(result==Result.Succeeded) successes++; else reports.Add(pair.Item1.Symbol.FamilyName+": "+result+"\n"+childMessage);
                        }
                        // Assimilate merges the committed inner transactions into one undo step
                        // named after the group. If no pair succeeded, the group is rolled back. A
                        // status other than Committed throws, and the catch below turns that into
                        // Failed.
                        if(successes>0){if(group.Assimilate()!=TransactionStatus.Committed)throw new InvalidOperationException("Revit rolled back the mapped import.");}else group.RollBack();
                    }
                    // The results dialog is shown after the group is closed, whether it was kept
                    // or rolled back. It states how many pairs succeeded out of the total.
                    using(System.Windows.Forms.Form dialog=new System.Windows.Forms.Form{Text="BWIC Mapping - Results",Size=new System.Drawing.Size(920,700),StartPosition=System.Windows.Forms.FormStartPosition.CenterParent})
                    { dialog.Controls.Add(new System.Windows.Forms.TextBox{Text="Family mappings committed: "+successes+" of "+form.Mappings.Count+"\r\nCheck every result; partial success is not complete import.\r\n\r\n"+string.Join("\r\n\r\n",reports),ReadOnly=true,Multiline=true,WordWrap=true,ScrollBars=System.Windows.Forms.ScrollBars.Vertical,Dock=System.Windows.Forms.DockStyle.Fill}); dialog.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)); }
                    // Succeeded is returned even when only some pairs worked; for example 2
                    // successes out of 5 still returns Succeeded.
                    return successes>0?Result.Succeeded:Result.Failed;
                }
            }
            catch(Exception ex) { message=ex.Message; TaskDialog.Show("BWIC Mapping Error",message);return Result.Failed; }
        }
    }
}
