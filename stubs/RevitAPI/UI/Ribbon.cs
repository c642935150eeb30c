// Stand-in for Revit: the ribbon (RibbonPanel, item data, push buttons, contextual help), recording what an add-in adds.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public enum ContextualHelpType { None = 0, Url = 1, ContextId = 2, ChmFile = 3 }

    public enum RibbonItemType { PushButton = 0, PulldownButton = 1, SplitButton = 2, ToggleButton = 3, RadioButtonGroup = 4, ComboBox = 5, TextBox = 6, ComboBoxMember = 7 }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath) { HelpType = helpType; HelpPath = helpPath; }
        public ContextualHelpType HelpType { get; set; }
        public string HelpPath { get; set; }
        public void Launch() { }
    }

    public abstract class RibbonItemData
    {
        private ContextualHelp _help;
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        // Images are held as object so that code not touching them never loads WPF (absent on Linux).
        internal object ToolTipImageObject;
        public ImageSource ToolTipImage { get => (ImageSource)ToolTipImageObject; set => ToolTipImageObject = value; }
        public void SetContextualHelp(ContextualHelp contextualHelp) => _help = contextualHelp;
        public ContextualHelp GetContextualHelp() => _help;
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public string Text { get; set; }
        internal object ImageObject, LargeImageObject;
        public ImageSource Image { get => (ImageSource)ImageObject; set => ImageObject = value; }
        public ImageSource LargeImage { get => (ImageSource)LargeImageObject; set => LargeImageObject = value; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName; ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public class RibbonItem
    {
        private ContextualHelp _help;
        internal RibbonItem(RibbonItemData data, RibbonItemType type)
        {
            Name = data.Name; ItemType = type; ToolTip = data.ToolTip; LongDescription = data.LongDescription;
            ToolTipImageObject = data.ToolTipImageObject; _help = data.GetContextualHelp();
        }
        public string Name { get; }
        public string ItemText { get; set; }
        public RibbonItemType ItemType { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        internal object ToolTipImageObject;
        public ImageSource ToolTipImage { get => (ImageSource)ToolTipImageObject; set => ToolTipImageObject = value; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public void SetContextualHelp(ContextualHelp contextualHelp) => _help = contextualHelp;
        public ContextualHelp GetContextualHelp() => _help;
    }

    public class RibbonButton : RibbonItem
    {
        internal RibbonButton(ButtonData data, RibbonItemType type) : base(data, type)
        {
            ItemText = data.Text; ImageObject = data.ImageObject; LargeImageObject = data.LargeImageObject;
        }
        internal object ImageObject, LargeImageObject;
        public ImageSource Image { get => (ImageSource)ImageObject; set => ImageObject = value; }
        public ImageSource LargeImage { get => (ImageSource)LargeImageObject; set => LargeImageObject = value; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data, RibbonItemType.PushButton)
        {
            AssemblyName = data.AssemblyName; ClassName = data.ClassName; AvailabilityClassName = data.AvailabilityClassName;
        }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new();
        internal RibbonPanel(string name) { Name = name; Title = name; }

        public string Name { get; set; }
        public string Title { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (itemData == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("itemData");
            if (string.IsNullOrEmpty(itemData.Name) || _items.Any(i => i.Name == itemData.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The item name is empty or already used in this panel.", "itemData");
            RibbonItem item = itemData switch
            {
                PushButtonData p => new PushButton(p),
                ButtonData b => new RibbonButton(b, RibbonItemType.PushButton),
                _ => new RibbonItem(itemData, RibbonItemType.PushButton),
            };
            _items.Add(item);
            return item;
        }

        public void AddSeparator() { }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }
}
