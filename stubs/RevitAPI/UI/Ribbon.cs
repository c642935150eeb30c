// Stand-in for Revit: the ribbon (RibbonPanel, item data, push buttons, contextual help), recording what an add-in adds.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public enum ContextualHelpType { Url = 1 }

    /// <summary>Nothing opens help in the stand-in, so where it points is not kept.</summary>
    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath) { }
    }

    /// <summary>Tooltips and help are not kept: nothing reads them back.</summary>
    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public void SetContextualHelp(ContextualHelp contextualHelp) { }
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public string Text { get; set; }
        // Images are held as object so that code not touching them never loads WPF (absent on Linux).
        internal object ImageObject, LargeImageObject;
        public ImageSource Image { get => (ImageSource)ImageObject; set => ImageObject = value; }
        public ImageSource LargeImage { get => (ImageSource)LargeImageObject; set => LargeImageObject = value; }
    }

    public class PushButtonData : ButtonData
    {
        /// <summary>
        /// assemblyName is dropped and there is no AssemblyName property, unlike Revit's
        /// PushButtonData, which keeps the assembly to load the command from.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            ClassName = className;
        }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData data) { Name = data.Name; }
        public string Name { get; }
        public string ItemText { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        internal RibbonButton(ButtonData data) : base(data) { ItemText = data.Text; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data)
        {
            ClassName = data.ClassName; AvailabilityClassName = data.AvailabilityClassName;
        }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new();
        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; set; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (itemData == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("itemData");
            if (string.IsNullOrEmpty(itemData.Name) || _items.Any(i => i.Name == itemData.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The item name is empty or already used in this panel.", "itemData");
            // Only push buttons get their own type; any other ButtonData becomes a plain
            // RibbonButton, whereas Revit returns the matching button class, such as
            // PulldownButton.
            RibbonItem item = itemData switch
            {
                PushButtonData p => new PushButton(p),
                ButtonData b => new RibbonButton(b),
                _ => new RibbonItem(itemData),
            };
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }
}
