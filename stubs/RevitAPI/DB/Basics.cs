// Stand-in for Revit: small value types and enums of Autodesk.Revit.DB (ElementId, Color, categories, parameters, sets).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class APIObject : IDisposable
    {
        /// <summary>
        /// Does nothing in this stub; in Revit, Dispose releases the native object the wrapper
        /// holds.
        /// </summary>
        public virtual void Dispose() { }
    }

    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }

        public long Value { get; }
        public static ElementId InvalidElementId => new ElementId(-1L);

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => obj is ElementId e && e.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Color : APIObject
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        /// <summary>
        /// The colour channels are read-only in this stub, while Revit's Color also lets Red, Green
        /// and Blue be set after construction.
        /// </summary>
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        /// <summary>Every stand-in colour is built from three bytes, so each is valid.</summary>
        public bool IsValid => true;
        public override string ToString() => $"RGB {Red}-{Green}-{Blue}";
    }

    public enum BuiltInCategory
    {
        OST_GenericModel = -2000151,
        OST_Mass = -2003400,
        OST_Topography = -2001340,
        OST_Toposolid = -2001352,
        OST_Lines = -2000051,
        OST_Levels = -2000240,
        OST_CLines = -2000083,
        OST_SiteProperty = -2001270,
        OST_Views = -2000279,
        OST_Materials = -2000700,
        OST_Phases = -2000600,
        OST_SketchPlanes = -2000187,
    }

    public enum BuiltInParameter
    {
        ALL_MODEL_MARK = -1001203,
        VIEW_PHASE = -1012101,
        PHASE_CREATED = -1012700,
        PHASE_DEMOLISHED = -1012701,
    }

    /// <summary>
    /// Revit's StorageType also has None, Integer and Double, which are left out here.
    /// </summary>
    public enum StorageType { String = 3, ElementId = 4 }

    public enum ViewDetailLevel { Medium = 2, Fine = 3 }

    public enum ViewType { FloorPlan = 1, ThreeD = 4, Schedule = 5, ProjectBrowser = 7 }

    /// <summary>
    /// Only the twelve categories listed below exist in this stub, each as one instance shared by
    /// all documents; in Revit each document has its own category objects.
    /// </summary>
    public class Category : APIObject
    {
        // Every category the stand-in knows, built once: one shared instance each.
        private static readonly Dictionary<BuiltInCategory, Category> Known = new (BuiltInCategory bic, string name, bool cut)[]
        {
            (BuiltInCategory.OST_GenericModel, "Generic Models", true),
            (BuiltInCategory.OST_Mass, "Mass", true),
            (BuiltInCategory.OST_Topography, "Topography", false),
            (BuiltInCategory.OST_Toposolid, "Toposolid", true),
            (BuiltInCategory.OST_Lines, "Lines", false),
            (BuiltInCategory.OST_Levels, "Levels", false),
            (BuiltInCategory.OST_CLines, "Reference Planes", false),
            (BuiltInCategory.OST_SiteProperty, "Property Lines", false),
            (BuiltInCategory.OST_Views, "Views", false),
            (BuiltInCategory.OST_Materials, "Materials", false),
            (BuiltInCategory.OST_Phases, "Phases", false),
            (BuiltInCategory.OST_SketchPlanes, "Sketch Planes", false),
        }.ToDictionary(t => t.bic, t => new Category(t.bic, t.name, t.cut));

        private Category(BuiltInCategory bic, string name, bool cuttable)
        {
            BuiltInCategory = bic; Name = name; IsCuttable = cuttable; Id = new ElementId(bic);
        }

        public ElementId Id { get; }
        public string Name { get; }
        public bool IsCuttable { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType =>
            BuiltInCategory is BuiltInCategory.OST_CLines ? CategoryType.Annotation : CategoryType.Model;

        internal static Category Get(BuiltInCategory bic) => Known.TryGetValue(bic, out var c) ? c : null;
    }

    public enum CategoryType { Model = 1, Annotation = 2 }

    public class ElementSet : APIObject { }

    public class CategorySet : APIObject { }

    /// <summary>Every pick is cancelled and geometry carries no references, so the stand-in never builds one.</summary>
    public class Reference : APIObject
    {
        public ElementId ElementId { get; }
    }

    public class Options : APIObject
    {
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
    }
}

// The add-in imports these three namespaces; each needs a type in it for its using directive to resolve.
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4, UnknownFraming = 5 }
}

namespace Autodesk.Revit.DB.Architecture
{
    public enum StairsRunJustification { Left = 0, Center = 1, Right = 2, LeftExterior = 3, RightExterior = 4 }
}

namespace Autodesk.Revit.DB.Analysis
{
    public enum EnergyAnalysisDetailModelTier { NotComputed = 0, FirstLevelBoundaries = 1, SecondLevelBoundaries = 2, Final = 3 }
}
