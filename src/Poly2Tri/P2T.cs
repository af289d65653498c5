/*
 * Dispatches triangulation to a context-based algorithm, with a polygon set handled polygon by
 * polygon. Every overload resolves to DTSweep, since CreateContext and the context switch fall
 * back to it for any algorithm value.
 */
using UnityEngine;

namespace Poly2Tri
{
    public static class P2T
    {

        public static void Triangulate(PolygonSet ps)
        {
            foreach (var p in ps.Polygons)
                Triangulate(p);
        }

        public static void Triangulate(Polygon p)
        {
            Triangulate(_defaultAlgorithm, p);
        }

        public static void Triangulate(ConstrainedPointSet cps)
        {
            Triangulate(_defaultAlgorithm, cps);
        }

        public static void Triangulate(PointSet ps)
        {
            Triangulate(_defaultAlgorithm, ps);
        }

        public static TriangulationContext CreateContext(TriangulationAlgorithm algorithm)
        {
            switch (algorithm)
            {
                case TriangulationAlgorithm.DTSweep:
                    return new DTSweepContext();
                default:
                    break;
            }
            return new DTSweepContext();

        }

        /// <summary>
        /// Builds a fresh context for each call and prepares it with the input before running it.
        /// </summary>
        public static void Triangulate(TriangulationAlgorithm algorithm, Triangulatable t)
        {
            TriangulationContext tcx = CreateContext(algorithm);
            tcx.PrepareTriangulation(t);
            Triangulate(tcx);
        }

        public static void Triangulate(TriangulationContext tcx)
        {
            switch ((TriangulationAlgorithm)tcx.Algorithm)
            {
                case TriangulationAlgorithm.DTSweep:
                default:
                    // The context is cast to DTSweepContext whatever its Algorithm value.
                    DTSweep.Triangulate((DTSweepContext)tcx);
                    break;
            }
        }

        public static void Warmup()
        {

        }

        private static TriangulationAlgorithm _defaultAlgorithm = TriangulationAlgorithm.DTSweep;

    }

}
