/*
 * Serializable settings for a shard: a keyword with local and world positions.
 */
using System;

using Hash = System.Collections.Hashtable;
using Vector3 = UnityEngine.Vector3;

[Serializable]
public class ShardOptions
{
	public String Keyword;
	public Vector3 LocalOffset;
	public Vector3 WorldPosition;
}
