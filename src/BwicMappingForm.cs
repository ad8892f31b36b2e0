/*
 * Builds a dialog over the host document with two inputs: a list of links whose model is loaded,
 * and a grid of the opening families that BwicReport.GetCandidates finds in the selected link.
 * Each grid row has a drop-down of the host's one-level-based hosted family types. Choosing
 * another link refills the grid through Fill. OK runs Accept, which resolves every ticked row's
 * type in the host document. Link and Mappings are set, and the dialog closes with
 * DialogResult.OK, only when every ticked row resolves and at least one row is ticked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace Torvino.BWICExchange
{
    /// <summary>
    /// Chooses a loaded link, then for each opening family found in it whether to exchange it and
    /// with which local wall-hosted type. OK fills Link and Mappings (the first instance of each
    /// ticked family with its chosen type).
    /// </summary>
    internal sealed class BwicMappingForm:System.Windows.Forms.Form
    {
        /// <summary>
        /// Each grid row keeps its candidate instance in Tag, and Accept casts it back to
        /// FamilyInstance.
        /// </summary>
        private readonly Document doc;private readonly ComboBox links=new ComboBox{Width=500,DropDownStyle=ComboBoxStyle.DropDownList};private readonly DataGridView grid=new DataGridView{Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false};
        internal RevitLinkInstance Link{get;private set;}
        /// <summary>
        /// Accept clears this at its start and again when a ticked row has no usable type, so it is
        /// empty after a failed OK.
        /// </summary>
        internal List<Tuple<FamilyInstance,FamilySymbol>> Mappings{get;}=new List<Tuple<FamilyInstance,FamilySymbol>>();
        internal BwicMappingForm(Document document)
        {
            doc=document;Text="BIMAPP Pro — BWIC family mapping";Size=new System.Drawing.Size(900,560);StartPosition=FormStartPosition.CenterParent;
            var top=new FlowLayoutPanel{Dock=DockStyle.Top,Height=36};top.Controls.Add(new Label{Text="Loaded link",AutoSize=true,Padding=new Padding(0,7,0,0)});top.Controls.Add(links);
            // Only links whose model is loaded can be searched for openings.
            foreach(var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().Where(l=>l.GetLinkDocument()!=null))links.Items.Add(new BwicLinkChoice{Link=link});
            // Each choice stores the type id as a plain long (ElementId.Value) to serve as the
            // drop-down's ValueMember; Accept rebuilds the ElementId from it.
            var targets=new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Where(s=>s.Family.FamilyPlacementType==FamilyPlacementType.OneLevelBasedHosted).OrderBy(s=>s.FamilyName).ThenBy(s=>s.Name).Select(s=>new BwicTargetChoice{Id=s.Id.Value,Label=s.FamilyName+" : "+s.Name}).ToList();
            grid.Columns.Add(new DataGridViewCheckBoxColumn{Name="Use",HeaderText="Use",Width=45});
            grid.Columns.Add(new DataGridViewTextBoxColumn{Name="Family",HeaderText="Opening family in link",Width=320,ReadOnly=true});
            grid.Columns.Add(new DataGridViewTextBoxColumn{Name="Count",HeaderText="Instances",Width=70,ReadOnly=true});
            // All rows share this one list, and Accept reads it back through the column's
            // DataSource to turn a cell value into a choice.
            grid.Columns.Add(new DataGridViewComboBoxColumn{Name="Target",HeaderText="Local replacement type",Width=400,DataSource=targets,DisplayMember="Label",ValueMember="Id"});
            // OK gets no DialogResult, so the form stays open until Accept passes its checks;
            // Escape and Cancel close it through CancelButton.
            var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=40,FlowDirection=FlowDirection.RightToLeft};var cancel=new Button{Text="Cancel",DialogResult=DialogResult.Cancel};var ok=new Button{Text="OK"};ok.Click+=(_,_)=>Accept();buttons.Controls.Add(cancel);buttons.Controls.Add(ok);CancelButton=cancel;
            Controls.Add(grid);Controls.Add(top);Controls.Add(buttons);
            // The handler is attached before the index is set, so the first link's families appear
            // at once; with no loaded link the grid stays empty.
            links.SelectedIndexChanged+=(_,_)=>Fill();if(links.Items.Count>0)links.SelectedIndex=0;
        }
        /// <summary>
        /// One row per opening family of the chosen link, tagged with its first instance.
        /// </summary>
        private void Fill()
        {
            // Clearing first means rows of a previously chosen link never remain, even when
            // nothing is selected.
            grid.Rows.Clear();
            if(!(links.SelectedItem is BwicLinkChoice choice))return;
            // Grouping by family id gives one row per family whatever its types; for example five
            // instances over two types of one family give one row showing 5, tagged with the first
            // in candidate order.
            foreach(var family in BwicReport.GetCandidates(choice.Link.GetLinkDocument()).GroupBy(i=>i.Symbol.Family.Id.Value))
            {var row=grid.Rows[grid.Rows.Add(false,family.First().Symbol.FamilyName,family.Count())];row.Tag=family.First();}
        }
        private void Accept()
        {
            // EndEdit commits a tick or drop-down choice still in edit, which the cell values
            // below would otherwise miss.
            grid.EndEdit();Mappings.Clear();
            if(!(links.SelectedItem is BwicLinkChoice choice)){MessageBox.Show(this,"Choose a loaded link. Load the link in Manage Links first.","BWIC Mapping");return;}
            foreach(DataGridViewRow row in grid.Rows)
            {
                // A cell never ticked holds null, which Convert.ToBoolean reads as false.
                if(!Convert.ToBoolean(row.Cells["Use"].Value))continue;
                // The drop-down leaves the type's id in the cell on Windows, and the label it shows under Mono.
                var value=row.Cells["Target"].Value;var picked=((List<BwicTargetChoice>)((DataGridViewComboBoxColumn)grid.Columns["Target"]).DataSource).FirstOrDefault(t=>Equals(t.Id,value)||Equals(t.Label,value));
                // The type is looked up in the host again, so one that no longer exists gives null
                // and the row is refused.
                var target=picked==null?null:doc.GetElement(new ElementId(picked.Id)) as FamilySymbol;
                // One unresolved ticked row aborts the whole OK, so a partial mapping is never
                // kept.
                if(target==null){MessageBox.Show(this,"Choose a local replacement type for "+row.Cells["Family"].Value+".","BWIC Mapping");Mappings.Clear();return;}
                Mappings.Add(Tuple.Create((FamilyInstance)row.Tag,target));
            }
            if(Mappings.Count==0){MessageBox.Show(this,"Tick at least one opening family to exchange.","BWIC Mapping");return;}
            // Link is assigned only here, so it stays null unless OK succeeds.
            Link=choice.Link;DialogResult=DialogResult.OK;Close();
        }
    }
}
