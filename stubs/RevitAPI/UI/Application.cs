// Stand-in for Revit: Autodesk.Revit.UI application objects (UIApplication, UIControlledApplication, UIDocument, external commands).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ExternalCommandData : APIObject
    {
        /// <summary>Stand-in only: Revit builds this when it runs a command; a host builds it and sets Application.</summary>
        public ExternalCommandData() { }
        public UIApplication Application { get; set; }
    }

    public class UIApplication : APIObject
    {
        public UIApplication(Application application)
        {
            Application = application ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("application");
            ExternalEvent.LastCreatedUIApplication = this;
        }

        public Application Application { get; }

        /// <summary>The document in front. Stand-in: the newest open document of Application.</summary>
        public UIDocument ActiveUIDocument
        {
            get
            {
                var doc = Application.LatestDocument;
                return doc == null ? null : new UIDocument(doc);
            }
        }

        /// <summary>
        /// It is always zero here, unlike Revit, which returns the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;

        /// <summary>The stand-in has no idle loop, so the event never fires and keeps no handlers.</summary>
        public event EventHandler<IdlingEventArgs> Idling { add { } remove { } }
    }

    public class UIControlledApplication
    {
        private readonly List<string> _tabs = new();
        private readonly Dictionary<string, List<RibbonPanel>> _panels = new();
        internal const string AddInsTab = "Add-Ins";

        /// <summary>Stand-in only: Revit hands this to IExternalApplication.OnStartup; a host builds it over its UIApplication.</summary>
        public UIControlledApplication(UIApplication application)
        {
            if (application == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("application");
            ControlledApplication = new ControlledApplication(application.Application);
            _panels[AddInsTab] = new List<RibbonPanel>();
        }

        public ControlledApplication ControlledApplication { get; }

        /// <summary>The stand-in has no idle loop, so the event never fires and keeps no handlers.</summary>
        public event EventHandler<IdlingEventArgs> Idling { add { } remove { } }

        /// <summary>Stand-in only: the custom tabs created so far, in creation order.</summary>
        public IReadOnlyList<string> CreatedRibbonTabs => _tabs.AsReadOnly();

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab name is empty.", "tabName");
            if (_panels.ContainsKey(tabName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Tab name: " + tabName + " is already in use.", "tabName");
            if (_tabs.Count >= 20) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The maximum number of custom tabs has been reached.");
            _tabs.Add(tabName);
            _panels[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (string.IsNullOrWhiteSpace(panelName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The panel name is empty.", "panelName");
            var list = PanelsOf(tabName);
            if (list.Any(p => p.Name == panelName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Panel name: " + panelName + " is already in use.", "panelName");
            var panel = new RibbonPanel(panelName);
            list.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => PanelsOf(tabName).ToList();

        private List<RibbonPanel> PanelsOf(string tabName)
        {
            if (tabName == null || !_panels.TryGetValue(tabName, out var list))
                throw new Autodesk.Revit.Exceptions.ArgumentException("tabName " + tabName + " does not exist.", "tabName");
            return list;
        }
    }

    public class UIDocument : APIObject
    {
        public UIDocument(Document document)
        {
            Document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            Selection = new Autodesk.Revit.UI.Selection.Selection(document);
        }

        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}
