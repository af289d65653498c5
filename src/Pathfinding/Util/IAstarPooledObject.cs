/*
 * Contract for pooled objects, consisting of a single OnEnterPool callback.
 */
namespace Pathfinding.Util
{
	public interface IAstarPooledObject
	{
		void OnEnterPool();
	}
}
