/*
 * Holds a single enum for the cast direction.
 */
namespace Pathfinding {
	/// <summary>Direction to use for ray- or linecasting when testing for obstacles.</summary>
	public enum RayDirection {
		/// <summary>Only cast rays upwards (relative to the graph)</summary>
		Up,
		/// <summary>Only cast rays downwards (relative to the graph)</summary>
		Down,
		/// <summary>
		/// Has value 2; Up, value 0, is the default.
		/// </summary>
		Both,
	}
}
