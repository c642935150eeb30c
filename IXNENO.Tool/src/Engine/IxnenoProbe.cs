/*
 * Carries the outcome of inspecting a model before a cut: whether terrain exists, why not when it
 * does not, the terrain element ids, and the planes offered as cut bases. BasePlaneOption is an
 * immutable description of one such plane.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace IXNENO.Tool.Engine
{
    /// <summary>One plane the user can choose to cut at.</summary>
        public sealed class BasePlaneOption
        {
            public BasePlaneOption(ElementId id, string kind, string name, string detail)
            {
                Id = id; Kind = kind; Name = name; Detail = detail;
            }

            public ElementId Id { get; }
            /// <summary>
            /// Exposes the numeric value of Id, read from the element id on each access.
            /// </summary>
            public long IdValue => Id.Value;
            public string Kind { get; }
            public string Name { get; }
            public string Detail { get; }
        }

    /// <summary>Whether the model has terrain, and the planes that can be cut at.</summary>
    public sealed class IxnenoProbe
    {
        public bool HasTerrain { get; set; }
        public string NoTerrainReason { get; set; }
        public List<ElementId> TerrainIds { get; } = new List<ElementId>();
        public List<BasePlaneOption> BasePlanes { get; } = new List<BasePlaneOption>();
    }
}
