/*
 * Holds the private working records of the engine's cutting pass, plus one test, FaceOnFlatLines,
 * that checks whether a face sits entirely over a set of flat lines. The records are plain field
 * bags. Facets and chords carry per-segment geometry, and Candidate bundles a produced solid with
 * its health report and cut tallies. PlanePiece instances link to their neighbours through Prev
 * and Next and collect their PlaneStage entries.
 */
using System.Collections.Generic;
using IXNENO.Tool.Models;
using Autodesk.Revit.DB;
using IXNENO.Core.Logging;

namespace IXNENO.Tool.Engine
{
    public static partial class IxnenoEngine
    {

        /// <summary>Every tessellated vertex of <paramref name="f"/>, dropped to z = 0, lies within
        /// 0.05 ft of one of <paramref name="flatLines"/>.</summary>
        private static bool FaceOnFlatLines(Face f, List<Curve> flatLines)
        {
            // Every edge of every loop is tessellated, so curved edges are tested at several
            // points, not just at their ends. A face with no edge loops has nothing to fail and
            // returns true.
            foreach (EdgeArray loop in f.EdgeLoops)
            foreach (Edge e in loop)
            foreach (XYZ pt in e.Tessellate())
            {
                // Only X and Y are kept. Project measures full 3D distance, so a vertex can match
                // only lines that themselves lie at or near z = 0.
                XYZ v = new XYZ(pt.X, pt.Y, 0.0);
                bool on = false;
                foreach (Curve l in flatLines)
                {
                    IntersectionResult p = l.Project(v);
                    // A vertex counts as on the lines as soon as any one line projects within
                    // 0.05. With an empty list no vertex ever matches, so any face that has
                    // vertices returns false.
                    if (p != null && p.Distance < 0.05) { on = true; break; }
                }
                if (!on) return false;
            }
            return true;
        }

        private sealed class DFacet
        {
            public List<XYZ> Poly;
            /// <summary>
            /// Chord and Corner start at -1 until assigned.
            /// </summary>
            public int Chord = -1;
            public int Corner = -1;
            public XYZ N;
            public double D;
            public (XYZ, double)[] Edges;
            public double MinX;
            public double MaxX;
            public double MinY;
            public double MaxY;
            public string Kind;
        }


        private sealed class DChord
        {
            public SegmentInput Seg;
            public int SegIndex;
            public XYZ A;
            public XYZ B;
            public XYZ U;
            public XYZ NIn;
            public double Len;
            public List<KeyValuePair<double, double>> Ground;
        }

        private sealed class CutStats
        {
            public int Made;
            public int Failed;
        }

        private sealed class Candidate
        {
            public string Name;
            public Solid Solid;
            public SolidHealth.Report Health;
            public CutStats Stats;
            public bool MaterialBaked;
        }

        private sealed class PlaneStage
        {
            public XYZ S0;
            public XYZ S1;
            public XYZ T0;
            public XYZ T1;
            public XYZ N;
            public double D0;
            public double D1;
            public (XYZ, double)[] Clip;
            public (XYZ, double)[] Above;
        }

        private sealed class PlanePiece
        {
            public int Seg;
            public int LineId;
            public int ChainId;
            public XYZ G0;
            public XYZ G1;
            public XYZ Up, NIn, U;
            public double H;
            public double Depth;
            public double MinX;
            public double MaxX;
            public double MinY;
            public double MaxY;
            public bool HasStages;
            /// <summary>
            /// Stages starts as an empty list, so entries can be appended without a null check.
            /// </summary>
            public List<PlaneStage> Stages = new List<PlaneStage>();
            /// <summary>
            /// Prev and Next link pieces to their neighbours in both directions.
            /// </summary>
            public PlanePiece Prev;
            public PlanePiece Next;
            public (XYZ, double)[] Lat;
            public (XYZ, double)[] Clip;
            public (XYZ, double)[] Chain;
        }

        private sealed class Mitre
        {
            public XYZ V;
            public XYZ Keep;
            public double TanHalf;
        }
    }
}
