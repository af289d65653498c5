namespace Pathfinding {
	/// <summary>Eases the initial setup of navmesh/recast graphs</summary>
	public interface INavmesh {
		/// <summary>Iterate through all nodes in the navmesh/recastmesh</summary>
		void GetNodes(GraphNodeDelegateCancelable del);
	}
}
