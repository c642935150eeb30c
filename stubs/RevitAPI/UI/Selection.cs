// Stand-in for Revit: Autodesk.Revit.UI.Selection. The selection is kept per document; with no user, every pick is cancelled.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing = 0, Element = 1, PointOnElement = 2, Edge = 3, Face = 4, LinkedElement = 5, Subelement = 6 }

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

        public IList<Reference> PickObjects(ObjectType objectType) => Cancelled<IList<Reference>>();
        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => Cancelled<IList<Reference>>();
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter) => Cancelled<IList<Reference>>();
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => Cancelled<IList<Reference>>();
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt, IList<Reference> pPreSelected) => Cancelled<IList<Reference>>();
        public Reference PickObject(ObjectType objectType) => Cancelled<Reference>();
        public Reference PickObject(ObjectType objectType, string statusPrompt) => Cancelled<Reference>();
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => Cancelled<Reference>();
        public XYZ PickPoint(string statusPrompt) => Cancelled<XYZ>();

        // Nobody is at the keyboard: the pick ends as though Esc had been pressed.
        private static T Cancelled<T>() => throw new Autodesk.Revit.Exceptions.OperationCanceledException();
    }
}
