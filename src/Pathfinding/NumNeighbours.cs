/*
 * Enum values follow declaration order: Four is 0, Eight is 1, and Six is 2, not 6.
 */
using Pathfinding.Util;
using UnityEngine;

namespace Pathfinding
{
	public enum NumNeighbours
	{
		Four,
		Eight,
		Six
	}
}
