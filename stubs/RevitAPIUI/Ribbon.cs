// Stand-in for Revit's API (RevitAPIUI.dll): ribbon classes that only record what the add-in adds.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public class UIControlledApplication
    {
        private readonly List<string> tabs = new List<string>();
        private readonly List<RibbonPanel> panels = new List<RibbonPanel>();
        public void CreateRibbonTab(string tabName)
        {
            if (tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("A tab named " + tabName + " already exists.");
            tabs.Add(tabName);
        }
        public List<RibbonPanel> GetRibbonPanels(string tabName) => panels.Where(p => p.Tab == tabName).ToList();
        /// <summary>
        /// No check for a missing tab or a panel name used twice on the tab, where Revit's
        /// CreateRibbonPanel throws an ArgumentException for either.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel(tabName, panelName);
            panels.Add(panel);
            return panel;
        }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();
        internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; }
        public string Tab { get; }
        public string Name { get; }
        public RibbonItem AddItem(RibbonItemData data)
        {
            RibbonItem item = data is PulldownButtonData ? new PulldownButton(data) : new PushButton(data);
            items.Add(item);
            return item;
        }
        /// <summary>
        /// The body is empty, so GetItems never shows a separator, whereas Revit's AddSeparator
        /// adds one to the panel.
        /// </summary>
        public void AddSeparator() { }
        public IList<RibbonItem> GetItems() => items.ToList();
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; }
        public string ToolTip { get; set; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name, text) { }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text) { AssemblyName = assemblyName; ClassName = className; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class PulldownButtonData : ButtonData { public PulldownButtonData(string name, string text) : base(name, text) { } }

    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData data) { Data = data; }
        public RibbonItemData Data { get; }
        public string Name => Data.Name;
        public ContextualHelp ContextualHelp { get; private set; }
        public void SetContextualHelp(ContextualHelp help) => ContextualHelp = help;
    }

    public class PushButton : RibbonItem { internal PushButton(RibbonItemData data) : base(data) { } }

    public class PulldownButton : RibbonItem
    {
        internal PulldownButton(RibbonItemData data) : base(data) { }
        public List<PushButton> Buttons { get; } = new List<PushButton>();
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
        public PushButton AddPushButton(PushButtonData data)
        {
            var button = new PushButton(data);
            Buttons.Add(button);
            return button;
        }
    }
}
