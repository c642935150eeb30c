// Stand-in for Revit: Autodesk.Revit.DB.Events (document event arguments).
using System;

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs
    {
        public bool Cancellable { get; protected set; }
        private bool _cancelled;
        public bool IsCancelled() => _cancelled;
        public void Cancel()
        {
            if (!Cancellable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The event cannot be cancelled.");
            _cancelled = true;
        }
    }

    public class DocumentClosingEventArgs : RevitAPIEventArgs
    {
        internal DocumentClosingEventArgs(Document document) { Document = document; Cancellable = true; }
        public Document Document { get; }
        public int DocumentId => Document.GetHashCode();
    }
}
