// Stand-in for Revit: Autodesk.Revit.DB.Events (document event arguments).
using System;

namespace Autodesk.Revit.DB.Events
{
    /// <summary>Nothing closes a stand-in document, so DocumentClosing never fires and these arguments are never built.</summary>
    public class DocumentClosingEventArgs : EventArgs
    {
        public Document Document { get; }
    }
}
