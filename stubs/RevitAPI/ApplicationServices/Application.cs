// Stand-in for Revit: Autodesk.Revit.ApplicationServices (Application, ControlledApplication).
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application : APIObject
    {
        private int _untitled;

        /// <summary>Stand-in only: Revit creates its Application itself; a host or test starts here.</summary>
        public Application() { }

        public string VersionNumber => "2025";
        public string VersionBuild => "25.0.0.0";

        /// <summary>Nothing closes a stand-in document, so the event never fires and keeps no handlers.</summary>
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing { add { } remove { } }

        /// <summary>Creates an empty project. The stand-in has no templates: the file name is not read.</summary>
        public Document NewProjectDocument(string templateFileName) => NewDocument(templateFileName, "Project", isFamily: false);

        /// <summary>Creates an empty family document. The stand-in has no templates: the file name is not read.</summary>
        public Document NewFamilyDocument(string templateFileName) => NewDocument(templateFileName, "Family", isFamily: true);

        private Document NewDocument(string templateFileName, string titleStem, bool isFamily)
        {
            if (templateFileName == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("templateFileName");
            return LatestDocument = new Document(titleStem + (++_untitled), isFamily);
        }

        /// <summary>The document created last; nothing closes a stand-in document.</summary>
        internal Document LatestDocument { get; private set; }
    }

    public class ControlledApplication : APIObject
    {
        private readonly Application _app;
        internal ControlledApplication(Application app) { _app = app; }

        public string VersionNumber => _app.VersionNumber;
        public string VersionBuild => _app.VersionBuild;
    }
}
