/*
 * Splits a block into a lazily built 3 by 3 grid of SubBlocks, each keeping a list of
 * CreateOnRange entries that it switches on or off together. Callers first record a wanted state
 * with CheckToggle, then run DoToggle as a coroutine to apply it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class BlockHolder
{
	public Block CreatedBlock;
	public SubBlock[,] _Blocks;
	public SubBlock[,] Blocks
	{
		get
		{
			if(_Blocks == null)
			{
				_Blocks = new SubBlock[3, 3];
				for(int x = 0; x < 3; x++)
					for(int y = 0; y < 3; y++)
						_Blocks[x, y] = new SubBlock(this, x, y);
			}
			return _Blocks;
		}
	}

	/// <summary>
	/// Scales the ratio by 3, so 0.5 falls in cell 1 and exactly 1.0 is pulled back to cell 2;
	/// anything outside 0..1 returns null.
	/// </summary>
	public SubBlock FindSubBlock(Vector3 ratio)
	{
		int x, y;
		Block._WorldtoLocal(ratio, out x, out y, 3);
		if(x >= 3 || x < 0)
			return null;
		if(y >= 3 || y < 0)
			return null;
		return Blocks[x, y];
	}
}

public class SubBlock : IToggle
{
	public BlockHolder bh;
	public int x;
	public int y;
	public SubBlock(BlockHolder bh, int x, int y)
	{
		this.bh = bh;
		this.x = x;
		this.y = y;
	}

	bool isactive;
	bool WantToToggleTo;
	/// <summary>
	/// Only records the wanted state and reports whether it changed; nothing is applied until
	/// DoToggle runs.
	/// </summary>
	public bool CheckToggle(bool value)
	{
		if(value != WantToToggleTo)
		{
			WantToToggleTo = value;
			return true;
		}
		return false;
	}

	List<CreateOnRange> subs = new List<CreateOnRange>();
	public void Add(CreateOnRange cor)
	{
		subs.Add(cor);
		// A newly added entry takes the current active state at once, not the wanted one.
		cor.SetThreadSub(isactive);
	}
	public void Remove(CreateOnRange cor)
	{
		cor.SetThreadSub(false);
		subs.Remove(cor);
	}

	public IEnumerator DoToggle()
	{
		if(isactive == WantToToggleTo)
			yield break;
		isactive = WantToToggleTo;
		// Spreads the update over frames, handling one entry per yield.
		for(int i = 0; i < subs.Count; i++)
		{
			subs[i].SetThreadSub(isactive);
			yield return 0;
		}
	}

	public int Count {get {return subs.Count;}}

	public void DebugWorldBounds()
	{

		if(!bh.CreatedBlock)
			return;

        Vector3 start = new Vector3(x * Generator.SubGridSize, 0, y * Generator.SubGridSize), end = new Vector3((x + 1) * Generator.SubGridSize, 0, (y + 1) * Generator.SubGridSize);

        // Shifts the cell by the block's grid coordinate times GridConversionScale, minus half
        // that scale, which gives the world bounds for debug drawing.
        float OffsetX = bh.CreatedBlock.coord.x * Generator.GridConversionScale - (Generator.GridConversionScale / 2);
        float OffsetZ = bh.CreatedBlock.coord.y * Generator.GridConversionScale - (Generator.GridConversionScale / 2);
        start.x += OffsetX;
        start.z += OffsetZ;

        end.x += OffsetX;
        end.z += OffsetZ;

        Bounds B = new Bounds((start + end) / 2f, Generator.SubGridSize * Vector3.one);

        Rampage_Tools.DebugBounds(B);
	}
}
