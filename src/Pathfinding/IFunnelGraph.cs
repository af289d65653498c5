/*
 * Contract for graphs that turn a node path into left and right funnel portal lists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pathfinding {
	public interface IFunnelGraph {
		/// <summary>Recursive function to trace the funnel portal path</summary>
		void BuildFunnelCorridor (List<GraphNode> path, int sIndex, int eIndex, List<Vector3> left, List<Vector3> right);
		/// <summary>
		/// Fills the same left and right lists that BuildFunnelCorridor takes.
		/// </summary>
		void AddPortal(GraphNode n1, GraphNode n2, List<Vector3> left, List<Vector3> right);
	}
}
