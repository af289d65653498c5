/*
 * Heuristic optimization modes; None is value 0 and the default, and Custom is value 3.
 */
namespace Pathfinding {
	public enum HeuristicOptimizationMode {
		None, Random, RandomSpreadOut, Custom
	}
}
