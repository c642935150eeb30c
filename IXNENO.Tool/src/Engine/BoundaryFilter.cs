/*
 * Limits a Revit pick to property lines, model lines and detail lines, and accepts any reference
 * on those elements.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace IXNENO.Tool.Engine
{
    internal sealed class BoundaryFilter : ISelectionFilter
    {
        // Property lines are the normal road boundary; model and detail lines also count.
        public bool AllowElement(Element elem)
            => elem is PropertyLine or ModelCurve or DetailCurve;

        public bool AllowReference(Reference reference, XYZ position) => true;
    }
}
