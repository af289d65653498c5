/*
 * Declares node callback delegates and two contracts: graphs that can be updated within an area,
 * and graphs that support line casts.
 */
using System.Collections.Generic;

namespace Pathfinding
{
	public delegate void GraphNodeDelegate (Pathfinding.GraphNode node);

	/// <summary>
	/// Differs from GraphNodeDelegate only in returning a bool for each node.
	/// </summary>
	public delegate bool GraphNodeDelegateCancelable (Pathfinding.GraphNode node);

	public interface IUpdatableGraph
	{
		void UpdateArea(GraphUpdateObject o);

		void UpdateAreaInit(GraphUpdateObject o);

		GraphUpdateThreading CanUpdateAsync(GraphUpdateObject o);
	}

	public interface IRaycastableGraph
	{
		bool Linecast (UnityEngine.Vector3 start, UnityEngine.Vector3 end);

		bool Linecast (UnityEngine.Vector3 start, UnityEngine.Vector3 end, GraphNode hint);

		/// <summary>
		/// Each overload adds one more argument in turn: a starting node hint, then hit details
		/// through an out parameter, then a list that collects traversed nodes.
		/// </summary>
		bool Linecast (UnityEngine.Vector3 start, UnityEngine.Vector3 end, GraphNode hint, out GraphHitInfo hit);

		bool Linecast (UnityEngine.Vector3 start, UnityEngine.Vector3 end, GraphNode hint, out GraphHitInfo hit, List<GraphNode> trace);
	}
}
