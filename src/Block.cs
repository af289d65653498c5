/*
 * Maps positions given as 0..1 ratios of a block onto a 600 by 600 grid of heights and walkable
 * flags, undoing the block's rotation first. It also hands out start positions that callers claim
 * and later release.
 */
using UnityEngine;
using System.Collections.Generic;

public class Block : MonoBehaviour
{
	public const float MinHeight = -100, MaxHeight = 100;
	/// <summary>
	/// Stores the inverse of each flag, so a freshly allocated mask reads as walkable everywhere;
	/// cell (x, y) is stored at x * Size + y.
	/// </summary>
	public class WalkMask
	{
		public int Size;
		private bool[] Mask;
		public WalkMask(int size)
		{
			Size = size;
			Mask = new bool[size * size];
		}
		public bool get(int x, int y) { return !Mask[x * Size + y]; }
		public void set(int x, int y, bool b) { Mask[x * Size + y] = !b; }
	}

	public Generator.Coord coord;
	public HeightCollection.HeightMap HeightMap;
	public Block.WalkMask walkMask;

	public List<Vector3> StartPositions = new List<Vector3>();
	/// <summary>
	/// Holds local-space positions not yet claimed, filled from StartPositions in Awake.
	/// </summary>
	private List<Vector3> Available = new List<Vector3>();

	/// <summary>
	/// Indexes the unclaimed list, so the same index points at a different position once claims
	/// have removed entries.
	/// </summary>
	public Vector3 StartPositionWithIndex(int i)
	{
		if(i >= Available.Count)
			return Vector3.zero;
		return Available[i];
	}

	/// <summary>
	/// Picks a random unclaimed position and removes it. Once all are claimed, it reuses a random
	/// entry from the full list, and with none configured it returns the block's own world
	/// position.
	/// </summary>
	public Vector3 ClaimStartPosition()
	{
		Vector3 temp;
		if(Available.Count > 0)
		{
			int i = Generator.Range(0, Available.Count);
			temp = Available[i];
			Available.RemoveAt(i);
		}
		else if (StartPositions.Count > 0)
			temp = StartPositions[Generator.Range(0, StartPositions.Count)];
		else
			temp = Vector2.zero;
		return transform.TransformPoint(temp);
	}
	public void ReleaseStartPosition(Vector3 position)
	{
		// Stores the position back in local space so it matches the entries Awake copied.
		Available.Add(transform.InverseTransformPoint(position));
	}

	void Awake()
	{
		for(int i = 0; i < StartPositions.Count; i++)
			Available.Add(StartPositions[i]);
	}

	Quaternion CachedRoation;
	Quaternion CachedInverse;
	void Start()
	{
		CachedRoation = transform.rotation;
		CachedInverse = Quaternion.Inverse(CachedRoation);
	}

	public NodeData getData(Vector3 pos, bool rotate = false)
	{
		int x, y;
		WorldtoLocal(pos, out x, out y);
		return new NodeData(){height = getHeight(x, y), walkable = getWalkable(x, y)};
	}

	public void setHeight(int x, int y, float amount)
	{
		HeightMap.getData(x, y).Height = amount;
	}
	public float getHeight(Vector3 pos)
	{
		return getData(pos, true).height;
	}
	public float getHeight(int x, int y)
	{
		var f = HeightMap.getData(x, y);
		return f.Height;
	}

	public void setWalkable(int x, int y, bool b)
	{
		walkMask.set(x, y, b);
	}
	public bool getWalkable(int x, int y)
	{
		return walkMask.get(x, y);
	}

	/// <summary>
	/// Converts both corners and swaps them so each minimum is at most its maximum. It then sets
	/// the flag on every cell between them that lies inside the 600 by 600 grid and skips the rest.
	/// </summary>
	public void MarkBounds(Vector3 TopRightRatio, Vector3 BottomLeftRatio, bool walk)
	{
		int minx, maxx, minz, maxz;
		WorldtoLocal(TopRightRatio, out maxx, out maxz);
		WorldtoLocal(BottomLeftRatio, out minx, out minz);

		if(minx > maxx)
		{
			int t = maxx;
			maxx = minx;
			minx = t;
		}
		if(minz > maxz)
		{
			int t = maxz;
			maxz = minz;
			minz = t;
		}

		for(int x = minx; x <= maxx; x++)
		{
			if(x < 0 || x >= 600)
				continue;
			for(int z = minz; z <= maxz; z++)
			{
				if(z < 0 || z >= 600)
					continue;
				setWalkable(x, z, walk);
			}
		}
	}

	/// <summary>
	/// Rotates the ratio about the point (0.5, 0.5, 0.5) by the inverse of the rotation cached in
	/// Start, so grid cells follow the block when it is turned, then floors the result onto the
	/// grid.
	/// </summary>
	public void WorldtoLocal(Vector3 pos, out int x, out int z, float Size = 600f)
	{
		for(int i = 0; i < 3; i++)
			pos[i] -= .5f;
		pos = CachedInverse * pos;
		for(int i = 0; i < 3; i++)
			pos[i] += .5f;
		_WorldtoLocal(pos, out x, out z, Size);
	}
	public static void _WorldtoLocal(Vector3 pos, out int x, out int z, float Size = 600f)
	{
		x = (int)System.Math.Floor(pos.x * Size);
		z = (int)System.Math.Floor(pos.z * Size);
		// A ratio of exactly 1 gives 600, which is pulled back to the last cell, 599.
		if(x == Size) x--;
		if(z == Size) z--;
	}
}
