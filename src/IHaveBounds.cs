/*
 * An object with a box in its own local space that may mark the walk grid when placed.
 */
using UnityEngine;

public interface IHaveBounds
{
	Bounds bounds { get; }
	bool modifyGrid { get; }
	Transform transform { get; }
}
