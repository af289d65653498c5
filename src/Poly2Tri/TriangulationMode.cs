/*
 * Selects the triangulation input: free points, constrained edges or a polygon.
 */
namespace Poly2Tri {
    public enum TriangulationMode
    {
        Unconstrained,
        Constrained,
        Polygon
    }
}
