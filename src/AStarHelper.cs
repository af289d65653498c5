/*
 * Marks a rectangle of cells on the first A* grid graph as unwalkable, widened by a margin and
 * clamped to the grid edges. SetGraph must run first so the cached grid is set.
 */
using UnityEngine;
using Pathfinding;


public class AStarHelper
{
	static GridGraph Current;

	static GraphNode node;

	public static void SetGraph()
	{
		if(!AstarPath.active) return;

		Current = AstarPath.active.graphs[0] as GridGraph;
	}

	static int XMin;
	static int XMax;
	
	
	static int ZMin;
	static int ZMax;

	/// <summary>
	/// These cells are added on each side. For example, bottomLeft (1,3) and TopRight (5,7) become
	/// x 0..7 (the -1 is clamped to 0) and z 1..9.
	/// </summary>
	static int buffer = 2;

	public static void SetNodes(Bounds AABB, bool walkable)
	{
		Vector3 min = AABB.center - AABB.extents;
		Vector3 max = AABB.center + AABB.extents;
	}

	

	public static void SetNodes(Int3 bottomLeft, Int3 TopRight, uint Tag)
	{
		if(!AstarPath.active) return;
		
		XMin = bottomLeft.x-buffer;
		XMax = TopRight.x+buffer;
		ZMin = bottomLeft.z-buffer;
		ZMax = TopRight.z+buffer;


		if(ZMin  < 0) ZMin = 0;
		if(XMin  < 0) XMin = 0;

		if(XMax >= Current.Width) XMax = Current.Width-1;
		if(ZMax >= Current.Depth) ZMax = Current.Depth-1;

		for(int x = XMin; x <= XMax; x++)
		{
			for(int z = ZMin; z <= ZMax; z++)
			{
				node = Current.FastGetNode(x,z); 
				
				node.Walkable = false;
			}
		}
	}
}
