/*
 * Collision check shape; Sphere is value 0, so it is the default.
 */
namespace Pathfinding {
	public enum ColliderType
	{
		Sphere,
		Capsule,
		Ray
	}
}
