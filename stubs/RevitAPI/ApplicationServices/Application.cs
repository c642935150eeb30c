// Stand-in for Revit: Autodesk.Revit.ApplicationServices (Application, ControlledApplication).
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application : APIObject
    {
        private readonly List<Document> _documents = new();
        private int _untitled;

        /// <summary>Stand-in only: Revit creates its Application itself; a host or test starts here.</summary>
        public Application() { }

        public string VersionNumber => "2025";
        public string VersionBuild => "25.0.0.0";
        public string VersionName => "Autodesk Revit 2025";
        public string SubVersionNumber => "2025.0";
        public double ShortCurveTolerance => Line.ShortCurveTolerance;
        public double VertexTolerance => CurveLoop.JoinTolerance;

        /// <summary>Nothing closes a stand-in document, so the event never fires and keeps no handlers.</summary>
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing { add { } remove { } }

        public DocumentSet Documents => new DocumentSet(_documents);

        /// <summary>Creates an empty project. The stand-in has no templates: the file name is not read.</summary>
        public Document NewProjectDocument(string templateFileName)
        {
            if (templateFileName == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("templateFileName");
            var doc = new Document(this, "Project" + (++_untitled));
            _documents.Add(doc);
            return doc;
        }

        /// <summary>Creates an empty family document. The stand-in has no templates: the file name is not read.</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            if (templateFileName == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("templateFileName");
            var doc = new Document(this, "Family" + (++_untitled), isFamily: true);
            _documents.Add(doc);
            return doc;
        }

        internal Document LatestDocument => _documents.Count == 0 ? null : _documents[^1];
    }

    public class DocumentSet : APIObject, System.Collections.IEnumerable
    {
        private readonly List<Document> _items;
        internal DocumentSet(IEnumerable<Document> items) { _items = new List<Document>(items); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(Document document) => _items.Contains(document);
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class ControlledApplication : APIObject
    {
        private readonly Application _app;
        internal ControlledApplication(Application app) { _app = app; }

        public string VersionNumber => _app.VersionNumber;
        public string VersionBuild => _app.VersionBuild;
        public string VersionName => _app.VersionName;
        public string SubVersionNumber => _app.SubVersionNumber;

        public event EventHandler<DocumentClosingEventArgs> DocumentClosing
        {
            add => _app.DocumentClosing += value;
            remove => _app.DocumentClosing -= value;
        }
    }
}
