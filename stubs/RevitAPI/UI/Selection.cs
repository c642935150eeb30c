// Stand-in for Revit: Autodesk.Revit.UI.Selection. The selection is kept per document; with no user, every pick is cancelled.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element = 1 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection : APIObject
    {
        private readonly Document _doc;
        internal Selection(Document document) { _doc = document; }

        public ICollection<ElementId> GetElementIds() => _doc.SelectedIds.Where(id => _doc.GetElement(id) != null).ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            if (elementIds == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementIds");
            _doc.SelectedIds.Clear();
            _doc.SelectedIds.AddRange(elementIds);
        }

        // Nobody is at the keyboard: the pick ends as though Esc had been pressed.
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            throw new Autodesk.Revit.Exceptions.OperationCanceledException();
    }
}
