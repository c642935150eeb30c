/*
 * Plain mutable records describing ledge geometry: a Ledge value and a pivot position, pieces that
 * each hold a stage number and point arrays, and runs that each list LedgePlane records of six
 * coordinates.
 */
using System.Collections.Generic;

namespace IXNENO.Tool.Engine
{
    public sealed class LedgeGeometry
    {
        public double Ledge;
        public double PivotX;
        public double PivotY;
        /// <summary>
        /// Pieces and Runs start as empty lists, so items can be added directly.
        /// </summary>
        public List<LedgePiece> Pieces = new List<LedgePiece>();

        public List<LedgeRun> Runs = new List<LedgeRun>();
    }

    public sealed class LedgePlane
    {
        public double Ox;  public double Oy;  public double Oz;
        public double Nx; public double Ny; public double Nz;
    }

    public sealed class LedgePiece
    {
        public int Stage;
        public List<double[]> Pts = new List<double[]>();
    }

    public sealed class LedgeRun
    {
        public List<LedgePlane> Planes = new List<LedgePlane>();
    }
}
