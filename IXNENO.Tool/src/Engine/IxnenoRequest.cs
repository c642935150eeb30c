/*
 * Gathers everything one cut run needs: the traced segments, the terrain elements to carve, the
 * output category and name, the chosen base plane, an optional maximum height, edge and surface
 * colours, and transparency. The lists are created empty and exposed as get-only references, so
 * callers fill them in place.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using IXNENO.Tool.Models;

namespace IXNENO.Tool.Engine
{
    public sealed class IxnenoRequest
    {
        public List<SegmentInput> Segments { get; } = new List<SegmentInput>();

        public List<ElementId> TerrainElementIds { get; } = new List<ElementId>();
        public IxnenoCategory Category { get; set; } = IxnenoCategory.Mass;

        /// <summary>The thickness (mm) of each flat cut plane the tool makes.</summary>
        public double PlaneThicknessMm { get; set; } = 0.25;

        public string CustomName { get; set; }
        public ElementId BasePlaneId { get; set; }

        public bool ApplyMaxHeight { get; set; }
        public double MaxHeightMetres { get; set; }

        public bool IsClosedLoop { get; set; }
        public bool MaxHeightOnly { get; set; }
        public bool OverrideEdges { get; set; }

        public byte EdgeColorRed { get; set; }
        public byte EdgeColorGreen { get; set; }
        public byte EdgeColorBlue { get; set; }

        public bool ConcaveConnect { get; set; }
        /// <summary>
        /// CropLoop has no initial value, so it stays null unless assigned.
        /// </summary>
        public List<Autodesk.Revit.DB.XYZ> CropLoop { get; set; }

        public bool SurfacesOnly { get; set; }
        public byte ColorRed { get; set; }
        /// <summary>
        /// The default surface colour is RGB (0, 160, 213), because ColorRed keeps its default of
        /// 0.
        /// </summary>
        public byte ColorGreen { get; set; } = 160;
        public byte ColorBlue { get; set; } = 213;

        /// <summary>How see-through (0-100) the shape is drawn.</summary>
        public int TransparencyPercent { get; set; } = 50;

        public List<string> Notes { get; } = new List<string>();
    }
}
