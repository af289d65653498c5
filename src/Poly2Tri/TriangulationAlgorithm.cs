/*
 * DTSweep is the only member, so the enum's default value of 0 selects it.
 */
namespace Poly2Tri {
    public enum TriangulationAlgorithm
    {
        DTSweep
    }
}
