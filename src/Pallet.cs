/*
 * Holds a grid of SizeX by SizeY colors taken from a pallet texture or from a saved hash, plus a
 * cache of small solid-color swatch textures. Colors are stored row by row and read through
 * GetColor, which falls back to white. ToHash and FromHash turn the size and color list into a
 * hash with keys x, y and c, and back again. Setting Pallet_Tex drops the readable copy and marks
 * the colors stale, and BuildColors refills the list from that copy. Dispose destroys the swatches
 * and the readable copy.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class Pallet:System.IDisposable
{
	Texture2D _Pallet_Tex = null;
	Texture2D _Readable_Pallet_Tex = null;
	public int SizeX;
	public int SizeY;
	public bool BuiltColors;
	/// <summary>
	/// Swatches keyed by the requested color; each entry owns a 20x20 texture that ClearSamples
	/// destroys.
	/// </summary>
	Dictionary<Color, Texture2D> SampleTextures = new Dictionary<Color, Texture2D>();
	/// <summary>
	/// Row-major grid: cell (X, Y) lives at index X + Y * SizeX.
	/// </summary>
	public List<Color32> colors = new List<Color32>();
	static public Color32 white = new Color32(255, 255, 255, 255);
	/// <summary>
	/// True until SampleFor has run once.
	/// </summary>
	private bool First = true;
	public Texture2D Pallet_Tex {
		get { return _Pallet_Tex; }
		set {
			if ( value != _Pallet_Tex ) {
				_Pallet_Tex = value;
				// DestroyImmediate leaves the field pointing at a destroyed object, which Unity's
				// equality reports as null, so the Readable_Pallet_Tex getter builds a fresh copy
				// on its next access.
				if ( _Readable_Pallet_Tex != null ) { Object.DestroyImmediate(_Readable_Pallet_Tex); }
				BuiltColors = false;
			}
		}
	}
	public Texture2D Readable_Pallet_Tex {
		get {
			// Creates the readable copy from the current texture the first time it is needed after
			// a change.
			if ( _Readable_Pallet_Tex == null ) { _Readable_Pallet_Tex = Rampage_Tools.CreateReadable(_Pallet_Tex); }
			return _Readable_Pallet_Tex;
		}
	}

	public Color32 GetColor(int X, int Y)
	{
		// Empty or out-of-range lookups return white instead of throwing; for example, SizeX 4, X
		// 1 and Y 2 read index 9.
		if ( colors.Count == 0 ) { return white; }
		if ( X >= SizeX || X < 0 ) { return white; }
		if ( Y >= SizeY || Y < 0 ) { return white; }
		return colors[ X + Y * SizeX ];
	}
	public IDictionary ToHash(bool DoColors = true)
	{
		var hash = new Hashtable();
		hash.Add("x", SizeX);
		hash.Add("y", SizeY);
		if ( DoColors ) {
			IList list = new List<object>();
			foreach ( var item in colors ) {
				list.Add(Tools_Shared.ToByteHash(item));
			}
			hash.Add("c", list);
		}
		return hash;
	}
	public static Pallet FromHash(IDictionary data)
	{
		var newPallet = new Pallet();
		if ( data != null ) {
			// Values are parsed from their string form, so numbers stored as any numeric type or
			// as text load the same way.
			if ( data.Contains("x") ) { newPallet.SizeX = int.Parse(data[ "x" ].ToString()); }
			if ( data.Contains("y") ) { newPallet.SizeY = int.Parse(data[ "y" ].ToString()); }
			newPallet.colors = new List<Color32>();
			if ( data.Contains("c") ) {
				var clist = data[ "c" ] as IList;
				foreach ( var item in clist ) {
					// Entries that aren't lists become white, which keeps later colors at their
					// grid positions.
					if ( item is IList )
						newPallet.colors.Add(((IList)item).FromByteHash());
					else
						newPallet.colors.Add(Color.white);
				}
			}
			else {
				// Without a color list the grid is filled with SizeX * SizeY white entries; with
				// null data the pallet stays 0 by 0 and GetColor returns white.
				for ( int i = 0; i < newPallet.SizeX * newPallet.SizeY; i++ ) {
					newPallet.colors.Add(Color.white);
				}
			}
		}
		return newPallet;
	}
	public Texture2D SampleFor(Color c)
	{
		if ( !SampleTextures.ContainsKey(c) ) AddSample(c);
		// On the very first call, any swatches cached earlier are destroyed and only c is rebuilt,
		// so the returned texture is freshly made.
		if ( First ) {
			First = false;
			ClearSamples();
			AddSample(c);
		}
		return SampleTextures[ c ];

	}
	public void ClearSamples()
	{
		var keys = SampleTextures.Keys;
		foreach ( var key in keys ) {
			Object.DestroyImmediate(SampleTextures[ key ]);
		}
		SampleTextures.Clear();
	}
	void BuildColors()
	{
		// Samples the center of each cell: with SizeX 4 and a 64-pixel-wide texture, column 1 maps
		// to (0.25 * 1 + 0.125) * 64 = 24.
		colors = new List<Color32>(SizeX * SizeY);
		Vector2 temp = new Vector2();
		for ( int y = 0; y < SizeY; y++ ) {
			temp.y = (1.0f / SizeY);
			temp.y = (temp.y * y) + temp.y / 2;
			temp.y = temp.y * Readable_Pallet_Tex.height;
			for ( int x = 0; x < SizeX; x++ ) {
				temp.x = (1.0f / SizeX);
				temp.x = (temp.x * x) + temp.x / 2;
				temp.x = temp.x * Readable_Pallet_Tex.width;
				colors.Add(Readable_Pallet_Tex.GetPixel((int)temp.x, (int)temp.y));
			}
		}
		BuiltColors = true;
	}
	void AddSample(Color c)
	{
		// Fills all 400 pixels with c; Apply then uploads them to the GPU.
		var colorTimesA16 = new Color[ 20 * 20 ];
		for ( int i = 0; i < colorTimesA16.Length; i++ ) {
			colorTimesA16[ i ] = c;
		}
		var tex = new Texture2D(20, 20);
		tex.SetPixels(colorTimesA16);
		tex.Apply();
		// Add throws on a duplicate key, so SampleFor checks ContainsKey before calling this.
		SampleTextures.Add(c, tex);
	}
	public void Dispose()
	{
		ClearSamples();
		// Set to null after destroying, so a reused pallet recreates the readable copy.
		if ( _Readable_Pallet_Tex != null ) { Object.DestroyImmediate(_Readable_Pallet_Tex); _Readable_Pallet_Tex = null; }
	}
}
