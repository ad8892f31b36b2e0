/*
 * A Windows Forms dialog for reviewing the opening candidates found in a Revit document and
 * configuring how each one is replaced by a wall-hosted family. The constructor builds three
 * grids: wall types with their Structure layers, individual openings, and a Width/Height/Depth
 * parameter mapping. Choosing or loading a family runs SelectFamily, which reads a ProCatalog and
 * refills the type and target choices. Most edits then rerun RefreshPreview. The shared updating
 * flag keeps handlers from reacting to programmatic fills. Accept validates the choices and, on
 * success, leaves Rules, Map and Overrides for the caller before closing with OK.
 */
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Form = System.Windows.Forms.Form;
using Color = System.Drawing.Color;
using Path = System.IO.Path;
namespace Torvino.BWICExchange;
/// <summary>
/// rules holds a WallRule for every wall type that hosts a candidate. overrides holds per-opening
/// allowances keyed by the source element id. While updating is true, the change handlers and
/// RefreshPreview do nothing.
/// </summary>
internal sealed class ProReview:Form
{readonly Document doc;readonly FamilyInstance sourceSeed;readonly List<OpeningCandidate> candidates;readonly List<FamilySymbol> symbols=new();readonly DataGridView walls=new(),openings=new(),mapping=new();readonly ComboBox families=new();readonly Label status=new();readonly Dictionary<long,WallRule> rules=new();readonly Dictionary<long,OpeningAllowances> overrides=new();ProCatalog? catalog;bool updating;
 /// <summary>
 /// Rules stays empty until Accept, which fills it with only the enabled wall types. Map is filled
 /// by ReadMap, and Overrides exposes the per-opening allowance dictionary.
 /// </summary>
 internal Dictionary<long,WallRule> Rules{get;}=new();internal readonly ParameterMap Map=new();internal Dictionary<long,OpeningAllowances> Overrides=>overrides;
 internal ProReview(Document document,List<OpeningCandidate> items,FamilyInstance source,FamilySymbol? initial)
 {doc=document;candidates=items;sourceSeed=source;Text="BIMAPP Pro | BWIC Exchange — Review & Configure";Font=new("Segoe UI",9);Size=new(1400,900);MinimumSize=new(1050,720);StartPosition=FormStartPosition.CenterParent;
  // The seven rows hold, in order: header, family chooser, tabs (taking all remaining height),
  // mapping title, mapping grid, status text and buttons.
  var layout=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=7,ColumnCount=1,Padding=new(14)};layout.RowStyles.Add(new(SizeType.Absolute,52));layout.RowStyles.Add(new(SizeType.Absolute,42));layout.RowStyles.Add(new(SizeType.Percent,100));layout.RowStyles.Add(new(SizeType.Absolute,24));layout.RowStyles.Add(new(SizeType.Absolute,145));layout.RowStyles.Add(new(SizeType.Absolute,48));layout.RowStyles.Add(new(SizeType.Absolute,40));Controls.Add(layout);
  layout.Controls.Add(new Label{Text="1  SOURCE  →  2  WALL STRUCTURE & C STUD  →  3  PARAMETER MAPPING  →  4  REVIEW & CREATE\nSource family: "+source.Symbol.FamilyName+" | "+items.Count+" openings. Source geometry is retained; this workflow creates replacements.",Dock=DockStyle.Fill},0,0);
  var choose=new FlowLayoutPanel{Dock=DockStyle.Fill};families.Width=600;families.DropDownStyle=ComboBoxStyle.DropDownList;choose.Controls.Add(new Label{Text="Replacement family",AutoSize=true,Padding=new(0,7,0,0)});choose.Controls.Add(families);
  var browse=new Button{Text="Load my family (.rfa)…",AutoSize=true};browse.Click+=(_,_)=>LoadOwn();choose.Controls.Add(browse);
  // The example family is loaded from a fixed path under the install folder; LoadPath reports a
  // missing file in a message box.
  var examples=new Button{Text="Load C Stud examples",AutoSize=true};examples.Click+=(_,_)=>LoadPath(Path.Combine(ExampleFamiliesCommand.InstallFolder,"ExampleFamilies","BIMAPP_Pro_BWIC_CStud.rfa"));choose.Controls.Add(examples);layout.Controls.Add(choose,0,1);
  var tabs=new TabControl{Dock=DockStyle.Fill};var wallTab=new TabPage("Wall rules — Structure only");var openingTab=new TabPage("Openings — individual allowances");tabs.TabPages.Add(wallTab);tabs.TabPages.Add(openingTab);wallTab.Controls.Add(walls);openingTab.Controls.Add(openings);layout.Controls.Add(tabs,0,2);
  Setup(walls);Col(walls,"Use","Use",45,false,true);Col(walls,"Wall","Local host wall type",210);Col(walls,"Count","Openings",55);Col(walls,"Total","Total mm",65);walls.Columns.Add(new DataGridViewComboBoxColumn{Name="Layer",HeaderText="Structure layer (no lining)",Width=245});walls.Columns.Add(new DataGridViewComboBoxColumn{Name="Type",HeaderText="Replacement type / Skip",Width=245});Col(walls,"Allow","Allowances L / R / T / B / Reveal (mm)",235);walls.Columns.Add(new DataGridViewButtonColumn{Name="Edit",HeaderText="",Text="Edit allowances",UseColumnTextForButtonValue=true,Width=110});
  // Candidates without a wall are left out, and one rule is made per wall type id. Layers are
  // collected only from vertically homogeneous compound structures and only for Structure-function
  // layers, with width converted from feet to mm. A wall type with no usable structure gets no
  // layers, so it can never receive a suggested type.
  foreach(var g in items.Where(x=>x.Wall!=null).GroupBy(x=>x.Wall!.GetTypeId().Value))
  {var rule=new WallRule{Id=g.Key,WallType=g.First().Wall!.WallType,Openings=g.ToList()};var structure=rule.WallType.GetCompoundStructure();if(structure!=null&&structure.IsVerticallyHomogeneous())for(int i=0;i<structure.LayerCount;i++)if(structure.GetLayerFunction(i)==MaterialFunctionAssignment.Structure)rule.Layers.Add(new(i,structure.GetLayerWidth(i)*304.8,doc.GetElement(structure.GetMaterialId(i))?.Name??"No material"));rules[rule.Id]=rule;
   // Rows start with Use unchecked, and the total thickness is rounded to 0.1 mm; for example 0.9
   // ft becomes 274.32 and is shown as 274.3. A layer is preselected only when exactly one
   // Structure layer exists; otherwise the placeholder text stays selected.
   var target=walls.Rows[walls.Rows.Add(false,rule.WallType.Name,g.Count(),Math.Round(rule.WallType.Width*304.8,1))];target.Tag=rule;target.Cells["Allow"].Value=rule.Allowances.ToString();var layers=(DataGridViewComboBoxCell)target.Cells["Layer"];layers.Items.Add("Select Structure layer");foreach(var layer in rule.Layers)layers.Items.Add(layer.ToString());layers.Value=rule.Layers.Count==1?rule.Layers[0].ToString():"Select Structure layer";}
  Setup(openings);Col(openings,"Id","Source ID",100);Col(openings,"Category","Source category",130);Col(openings,"Host","Matched local wall",230);Col(openings,"Original","Source W × H mm",160);Col(openings,"Final","Final opening W × H mm",180);Col(openings,"Override","Override wall allowances",120,false,true);Col(openings,"Allow","Allowances / inherited rule",285);openings.Columns.Add(new DataGridViewButtonColumn{Name="Edit",Text="Edit this opening",UseColumnTextForButtonValue=true,Width=130});Col(openings,"Issue","Host check / distance",220);
  // When no Error is set, the Issue column shows the nearest-wall distance in mm, so the user can
  // check the match.
  foreach(var item in items){var row=openings.Rows[openings.Rows.Add()];row.Tag=item;row.Cells["Id"].Value=item.Source.Id.Value;row.Cells["Category"].Value=item.Source.Category?.Name;row.Cells["Host"].Value=item.Wall?.WallType.Name??"No supported wall";row.Cells["Issue"].Value=item.Error??$"Nearest wall: {item.Distance*304.8:0.#} mm — review";row.Cells["Override"].Value=false;}
  layout.Controls.Add(new Label{Text="Parameter Mapping — Source → Replacement",Font=new(Font,FontStyle.Bold),Dock=DockStyle.Fill},0,3);Setup(mapping);mapping.AllowUserToOrderColumns=false;mapping.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.AutoSize;Col(mapping,"Dimension","Dimension",95);mapping.Columns.Add(new DataGridViewComboBoxColumn{Name="Source",HeaderText="Source parameter (instance / type)",Width=350});mapping.Columns.Add(new DataGridViewComboBoxColumn{Name="Target",HeaderText="Replacement parameter — writable lengths only",Width=390});mapping.Columns.Add(new DataGridViewComboBoxColumn{Name="Policy",HeaderText="Value / depth policy",Width=365});
  // Row order is Width, Height, Depth, and ReadMap depends on it. Only Depth gets a choice of
  // policies; each policy cell defaults to its first entry. A source cell falls back to "Not
  // mapped" when ProCatalog.Suggest returns null.
  var sourceChoices=ParamChoice.Source(source);foreach(var dim in new[]{"Width","Height","Depth"}){var row=mapping.Rows[mapping.Rows.Add()];row.Tag=dim;row.Cells["Dimension"].Value=dim;var sourceCell=(DataGridViewComboBoxCell)row.Cells["Source"];sourceCell.Items.Add("Not mapped");foreach(var p in sourceChoices)sourceCell.Items.Add(p);sourceCell.Value=ProCatalog.Suggest(sourceChoices,dim,"Opening "+dim,"Structural Opening "+dim,"BWIC_SO_"+dim)??(object)"Not mapped";var policy=(DataGridViewComboBoxCell)row.Cells["Policy"];policy.Items.AddRange(dim=="Depth"?new object[]{"Host wall — total thickness","Selected Structure layer","Source parameter","Do not transfer depth"}:new object[]{"Source + opening allowances"});policy.Value=policy.Items[0];}
  layout.Controls.Add(mapping,0,4);status.Dock=DockStyle.Fill;status.Font=new("Segoe UI",8);status.ForeColor=Color.DimGray;status.Text="Dimensions are lengths in mm. Structure alone suggests the stud; total wall thickness remains available for the cut. Skip means no placement. Opening allowances start at zero. Reveal is the family's separate Allowance parameter. Read-only/reporting targets are excluded. Family loading is explicit and places no instances.";layout.Controls.Add(status,0,5);
  var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};var cancel=new Button{Text="Cancel",DialogResult=DialogResult.Cancel,AutoSize=true};var create=new Button{Text="Create reviewed replacements",AutoSize=true};create.Click+=(_,_)=>Accept();buttons.Controls.Add(cancel);buttons.Controls.Add(create);layout.Controls.Add(buttons,0,6);CancelButton=cancel;
   // A layer change re-runs Suggest, which rewrites the Type cell and so re-enters this handler.
   // Choosing Skip unchecks Use, so a skipped type is never sent to Accept.
   walls.CellValueChanged+=(_,e)=>{if(updating||e.RowIndex<0)return;var changed=walls.Rows[e.RowIndex];if(e.ColumnIndex==walls.Columns["Layer"].Index)Suggest(changed);if(e.ColumnIndex==walls.Columns["Type"].Index&&Equals(changed.Cells["Type"].Value,"Skip — no action"))changed.Cells["Use"].Value=false;RefreshPreview();};
  // A cancelled allowance editor returns null and leaves the rule unchanged.
  walls.CellContentClick+=(_,e)=>{if(e.RowIndex>=0&&e.ColumnIndex==walls.Columns["Edit"].Index){var changed=walls.Rows[e.RowIndex];var rule=(WallRule)changed.Tag!;var edited=EditAllowances(rule.Allowances);if(edited!=null){rule.Allowances=edited;changed.Cells["Allow"].Value=edited.ToString();RefreshPreview();}}};
  // Unchecking Override drops the custom allowances, so the opening inherits its wall rule again.
  // Checking it seeds the override with the wall rule's current allowances, or zeros when there is
  // no wall. An existing override is kept.
  openings.CellValueChanged+=(_,e)=>{if(updating||e.RowIndex<0||e.ColumnIndex!=openings.Columns["Override"].Index)return;var item=(OpeningCandidate)openings.Rows[e.RowIndex].Tag!;if(!Convert.ToBoolean(openings.Rows[e.RowIndex].Cells["Override"].Value))overrides.Remove(item.Source.Id.Value);else if(!overrides.ContainsKey(item.Source.Id.Value))overrides[item.Source.Id.Value]=item.Wall==null?new(0,0,0,0,0):rules[item.Wall.GetTypeId().Value].Allowances;RefreshPreview();};
  // Editing a single opening always stores an override and ticks its Override box. That tick
  // re-enters the handler above, which keeps the edited value because the key already exists.
  openings.CellContentClick+=(_,e)=>{if(e.RowIndex>=0&&e.ColumnIndex==openings.Columns["Edit"].Index){var row=openings.Rows[e.RowIndex];var item=(OpeningCandidate)row.Tag!;var edited=EditAllowances(Allowances(item));if(edited!=null){overrides[item.Source.Id.Value]=edited;row.Cells["Override"].Value=true;RefreshPreview();}}};
  // RefreshFamilies runs after all handlers are attached, so the initial family selection fills
  // the type and target columns. The Shown handler shrinks the form to fit within the screen's
  // working area, minus 30 pixels.
  mapping.CellValueChanged+=(_,_)=>{if(!updating)RefreshPreview();};families.SelectedIndexChanged+=(_,_)=>SelectFamily();RefreshFamilies(initial?.Family.Id.Value);Shown+=(_,_)=>{var bounds=Screen.FromControl(this).WorkingArea;Width=Math.Min(Width,bounds.Width-30);Height=Math.Min(Height,bounds.Height-30);};
 }
 /// <summary>
 /// Committing on dirty state makes checkbox and combo edits raise CellValueChanged at once instead
 /// of when the cell loses focus. Data errors are swallowed and shown as row error text; Math.Max
 /// keeps a header-level error (row −1) from indexing out of range.
 /// </summary>
 static void Setup(DataGridView g){g.Dock=DockStyle.Fill;g.AllowUserToAddRows=false;g.AllowUserToDeleteRows=false;g.RowHeadersVisible=false;g.BackgroundColor=Color.White;g.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells;g.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.AutoSize;g.CurrentCellDirtyStateChanged+=(_,_)=>{if(g.IsCurrentCellDirty)g.CommitEdit(DataGridViewDataErrorContexts.Commit);};g.DataError+=(_,e)=>{e.ThrowException=false;g.Rows[Math.Max(0,e.RowIndex)].ErrorText="Choose a valid value from the list.";};}
 /// <summary>
 /// Columns default to read-only text columns; check builds a checkbox column instead.
 /// </summary>
 static void Col(DataGridView g,string n,string t,int w,bool readOnly=true,bool check=false){DataGridViewColumn c=check?new DataGridViewCheckBoxColumn():new DataGridViewTextBoxColumn();c.Name=n;c.HeaderText=t;c.Width=w;c.ReadOnly=readOnly;g.Columns.Add(c);}
 /// <summary>
 /// Only symbols of one-level-based hosted families are kept, and families are listed once each,
 /// sorted by name. If preferred is not found, FirstOrDefault yields index 0, so the first family
 /// is chosen. updating blocks the SelectedIndexChanged call, so SelectFamily runs exactly once,
 /// explicitly, at the end.
 /// </summary>
 void RefreshFamilies(long? preferred)
 {updating=true;families.Items.Clear();symbols.Clear();symbols.AddRange(new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Where(s=>s.Family.FamilyPlacementType==FamilyPlacementType.OneLevelBasedHosted));foreach(var f in symbols.Select(s=>s.Family).GroupBy(f=>f.Id.Value).Select(g=>g.First()).OrderBy(f=>f.Name))families.Items.Add(new FamilyLabel(f));families.SelectedIndex=families.Items.Count==0?-1:Enumerable.Range(0,families.Items.Count).FirstOrDefault(i=>((FamilyLabel)families.Items[i]).Family.Id.Value==preferred);updating=false;SelectFamily();}
 void LoadOwn(){using var dialog=new OpenFileDialog{Filter="Revit family (*.rfa)|*.rfa",Title="Load your own wall-hosted replacement family"};if(dialog.ShowDialog(this)==DialogResult.OK)LoadPath(dialog.FileName);}
 /// <summary>
 /// When LoadFamily reports false, the transaction is rolled back and a family in the document with
 /// the file's base name is used instead. Only when neither works does the load fail. Errors are
 /// shown in a message box and leave the current selection as it was.
 /// </summary>
 void LoadPath(string path)
 {try{using var t=new Transaction(doc,"BIMAPP Pro — load replacement family (no placement)");t.Start();if(!doc.LoadFamily(path,out var f)){t.RollBack();f=new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(x=>x.Name==Path.GetFileNameWithoutExtension(path));if(f==null)throw new InvalidOperationException("Family was not loaded. Check its version and hosting.");}else if(t.Commit()!=TransactionStatus.Committed)throw new InvalidOperationException("Family load rolled back.");RefreshFamilies(f.Id.Value);}catch(Exception e){MessageBox.Show(this,e.Message,"BIMAPP Pro — family load");}}
 /// <summary>
 /// Changing family resets every opening override and every Use tick. Reveal is seeded from the
 /// first catalog type's DefaultReveal, or 0. The Type list is rebuilt with Skip plus catalog types
 /// whose names lack "_OW", and each row gets a fresh suggestion. The value is nulled before
 /// Items.Clear so the cell never holds a value missing from its list.
 /// </summary>
 void SelectFamily()
 {if(updating)return;updating=true;overrides.Clear();foreach(DataGridViewRow r in openings.Rows)r.Cells["Override"].Value=false;try{catalog=families.SelectedItem is FamilyLabel label?ProCatalog.Read(doc,label.Family):null;foreach(DataGridViewRow r in walls.Rows){r.Cells["Use"].Value=false;var rule=(WallRule)r.Tag!;rule.Allowances=rule.Allowances with{Reveal=catalog?.Types.FirstOrDefault()?.DefaultReveal??0};r.Cells["Allow"].Value=rule.Allowances.ToString();var cell=(DataGridViewComboBoxCell)r.Cells["Type"];cell.Value=null;cell.Items.Clear();cell.Items.Add("Skip — no action");if(catalog!=null)foreach(var t in catalog.Types.Where(x=>!x.Name.Contains("_OW")))cell.Items.Add(t.Name);cell.Value="Skip — no action";Suggest(r);}
 // Target choices are writable catalog parameters only. Depth looks for a wall-thickness name
 // first, while Width and Height look for BWIC_SO_ names first.
 foreach(DataGridViewRow r in mapping.Rows){var targetCell=(DataGridViewComboBoxCell)r.Cells["Target"];targetCell.Value=null;targetCell.Items.Clear();targetCell.Items.Add("Not mapped");var choices=catalog?.Parameters.Where(p=>p.Writable).ToList()??new();foreach(var p in choices)targetCell.Items.Add(p);var dim=(string)r.Tag!;targetCell.Value=ProCatalog.Suggest(choices,dim=="Depth"?"BWIC_Wall_Thickness":"BWIC_SO_"+dim,"Void extension to rear",dim,"Structural Opening "+dim,"Rough "+dim)??(object)"Not mapped";}}
 catch(Exception e){catalog=null;MessageBox.Show(this,e.Message,"BIMAPP Pro — incompatible family");}
 finally{updating=false;RefreshPreview();}}
 /// <summary>
 /// The layer is matched by its display text, so the placeholder gives null and the row falls back
 /// to Skip. With a layer and a catalog, ProRules.Match chooses among non-"_OW" types using the
 /// layer thickness in mm.
 /// </summary>
 void Suggest(DataGridViewRow row){var rule=(WallRule)row.Tag!;rule.Layer=rule.Layers.FirstOrDefault(l=>l.ToString()==Convert.ToString(row.Cells["Layer"].Value));string? type=rule.Layer!=null&&catalog!=null?ProRules.Match(rule.Layer.Mm,catalog.Types.Where(t=>!t.Name.Contains("_OW"))):null;row.Cells["Type"].Value=type??"Skip — no action";}
 /// <summary>
 /// Returns 0 when there is no catalog or no type has that name.
 /// </summary>
 internal double SelectedStud(string name)=>catalog?.Types.FirstOrDefault(t=>t.Name==name)?.Stud??0;
 /// <summary>
 /// Precedence: an override for this source id, then zeros for an opening without a wall, then its
 /// wall type's rule. Every walled candidate got a rule in the constructor, so the lookup finds
 /// one.
 /// </summary>
 internal OpeningAllowances Allowances(OpeningCandidate c)=>overrides.TryGetValue(c.Source.Id.Value,out var custom)?custom:c.Wall==null?new(0,0,0,0,0):rules[c.Wall.GetTypeId().Value].Allowances;
 /// <summary>
 /// Any cell still holding the "Not mapped" string becomes null through the as casts.
 /// </summary>
 void ReadMap(){Map.SourceWidth=mapping.Rows[0].Cells["Source"].Value as ParamChoice;Map.SourceHeight=mapping.Rows[1].Cells["Source"].Value as ParamChoice;Map.SourceDepth=mapping.Rows[2].Cells["Source"].Value as ParamChoice;Map.TargetWidth=mapping.Rows[0].Cells["Target"].Value as ParamChoice;Map.TargetHeight=mapping.Rows[1].Cells["Target"].Value as ParamChoice;Map.TargetDepth=mapping.Rows[2].Cells["Target"].Value as ParamChoice;Map.DepthPolicy=Convert.ToString(mapping.Rows[2].Cells["Policy"].Value);}
 /// <summary>
 /// Map.Width and Map.Height return feet, converted to mm; for example 3 ft gives 914.4 mm before
 /// allowances are applied. A failing opening shows "Mapping required" with the exception text as a
 /// tooltip, and the other rows still update.
 /// </summary>
 void RefreshPreview()
 {if(updating)return;ReadMap();foreach(DataGridViewRow r in openings.Rows){var item=(OpeningCandidate)r.Tag!;try{double width=Map.Width(item.Source)*304.8,height=Map.Height(item.Source)*304.8;var allowances=Allowances(item);var final=allowances.Apply(width,height);r.Cells["Original"].Value=$"{width:0.###} × {height:0.###}";r.Cells["Final"].Value=$"{final.Width:0.###} × {final.Height:0.###}";r.Cells["Allow"].Value=(overrides.ContainsKey(item.Source.Id.Value)?"Override: ":"Wall rule: ")+allowances;}catch(Exception e){r.Cells["Final"].Value="Mapping required";r.Cells["Final"].ToolTipText=e.Message;}}}
 /// <summary>
 /// EndEdit pushes any in-progress cell edit before the values are read. Only rows with Use ticked
 /// and a type other than Skip are taken. The symbol is matched by the catalog family id and the
 /// type name. The first row missing a layer or symbol stops Accept, and the dialog stays open.
 /// </summary>
 void Accept()
 {walls.EndEdit();openings.EndEdit();mapping.EndEdit();Rules.Clear();foreach(DataGridViewRow r in walls.Rows)if(Convert.ToBoolean(r.Cells["Use"].Value)&&!Equals(r.Cells["Type"].Value,"Skip — no action")){var rule=(WallRule)r.Tag!;if(rule.Layer==null){MessageBox.Show(this,"Choose a Structure layer for each enabled wall type. Finish/lining layers are excluded.");return;}rule.Symbol=symbols.FirstOrDefault(s=>catalog!=null&&s.Family.Id==catalog.Family.Id&&s.Name==Convert.ToString(r.Cells["Type"].Value));if(rule.Symbol==null){MessageBox.Show(this,"Choose a compatible replacement type, or Skip.");return;}Rules[rule.Id]=rule;}
  // Runs the same computations the caller will need, for every candidate on an accepted wall type,
  // so mapping or allowance errors appear here rather than later. The supplied C Stud family also
  // needs a positive reveal. With no accepted rules this whole check is skipped, and the dialog
  // still closes with OK.
  if(Rules.Count>0){try{ReadMap();Map.Validate();foreach(var item in candidates.Where(c=>c.Wall!=null&&Rules.ContainsKey(c.Wall.GetTypeId().Value))){if(catalog?.Family.Name=="BIMAPP_Pro_BWIC_CStud"&&Allowances(item).Reveal<=0)throw new InvalidOperationException("The supplied C Stud family requires a positive Family reveal; its tested initial value is 25 mm. Opening allowances may be zero.");Allowances(item).Apply(Map.Width(item.Source)*304.8,Map.Height(item.Source)*304.8);if(Map.DepthPolicy=="Source parameter")Map.SourceDepth!.Read(item.Source);}}catch(Exception e){MessageBox.Show(this,e.Message,"BIMAPP Pro — review mapping");return;}}
  DialogResult=DialogResult.OK;Close();
 }
 /// <summary>
 /// Opens a modal editor and returns the new allowances, or null if the dialog is closed without
 /// Apply.
 /// </summary>
 static OpeningAllowances? EditAllowances(OpeningAllowances original)
 {using var dialog=new Form{Text="BIMAPP Pro — Allowances (mm)",Size=new(440,350),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false};
  string[] labels={"Left","Right","Top","Bottom","Family reveal / Allowance"};double[] values={original.Left,original.Right,original.Top,original.Bottom,original.Reveal};var boxes=new List<NumericUpDown>();
  // Each box accepts non-negative values up to 1,000,000 with two decimals, stacked 42 pixels
  // apart.
  for(int i=0;i<5;i++){dialog.Controls.Add(new Label{Text=labels[i],Left=15,Top=20+i*42,Width=220});var n=new NumericUpDown{Left=245,Top=17+i*42,Width=140,DecimalPlaces=2,Maximum=1000000,Minimum=0,Value=(decimal)values[i]};dialog.Controls.Add(n);boxes.Add(n);}
  var apply=new Button{Text="Apply",Left=245,Top=245,Width=140,DialogResult=DialogResult.OK};dialog.Controls.Add(apply);dialog.AcceptButton=apply;
  // The values are read back in the same order as labels: Left, Right, Top, Bottom, Reveal.
  return dialog.ShowDialog()==DialogResult.OK?new((double)boxes[0].Value,(double)boxes[1].Value,(double)boxes[2].Value,(double)boxes[3].Value,(double)boxes[4].Value):null;}
 /// <summary>
 /// Wraps a Family so the combo box shows its name while keeping the Family for lookups by id.
 /// </summary>
 record FamilyLabel(Family Family){public override string ToString()=>Family.Name;}
}
