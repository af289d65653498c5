/*
 * Resolves an item's color from one of three sources: an explicit override color, a coordinate
 * looked up in the nearest pallet up the parent chain, or white as a fallback. SaveToHash writes
 * the source under the keys x/y or c, plus p for an owned pallet, and LoadHash reads them back
 * before passing the data to the base item. Replacing a pallet disposes the old one and raises
 * change events through the whole subtree, because descendants reading coordinates may now resolve
 * to different colors.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using Item = ItemCatalog.Item;
public class Rampage_PalletItem : Item, MeshCatalog.IColorMesh, MeshCatalog.IMeshSub
{
	private int XCoord;
	private int YCoord;
	public bool HasCoord;
	public bool OverrideColor;
	private Color32 _Color;
	public bool HasPallet;
	private ItemCatalog.IEditorWindow lastWindow;
	private Pallet _Pallet = new Pallet();
	private Pallet ColorLoader = new Pallet();
	public static Color32 White = new Color32(255, 255, 255, 255);
	private static List<string> Options = new List<string>() {
		"Color",
		"Pallet"
	};
	/// <summary>
	/// The override wins over the coordinate, and a coordinate with no pallet anywhere up the chain
	/// still yields white.
	/// </summary>
	public Color32 Color {
		get {
			if ( OverrideColor ) { return _Color; }
			if ( HasCoord ) return GetPalletColor();
			return White;
		}
		set {
			// Stores the value without setting OverrideColor, and raises a change only when the
			// color actually differs.
			var changed = !value.ColorEquals(_Color);
			_Color = value;
			if ( changed ) InvokeChange();
		}
	}

	public override string ToString()
	{
		string str = "[";
		str += $" FullPath : \"{ FullName }\" ";
		if ( HasCoord ) {
			str += $" Color : { Color.ToString() } Coord : [{ XCoord }, { YCoord }] ";
		}
		else if ( OverrideColor ) {
			str += $" Override Color : { Color.ToString() } ";
		}
		str += $" HasGroup: { HasGroup } ";
		str += "]";
		return str;
	}

	public override bool IsValid { get { return HasCoord || OverrideColor; } }
	/// <summary>
	/// Compares resolved colors, so items with different sources but the same effective color count
	/// as equal.
	/// </summary>
	public override bool IsEqualTo(Item i)
	{
		var other = (Rampage_PalletItem)i;
		return other != null && Color.ColorEquals(other.Color);
	}
	public override void SaveToHash(IDictionary hash)
	{
		// When both flags are set, only the coordinate is written.
		if ( HasCoord ) {
			hash.Add("x", XCoord);
			hash.Add("y", YCoord);
		}
		else if ( OverrideColor ) {
			hash.Add("c", _Color.ToByteHash());
		}
		if ( HasPallet && _Pallet != null ) hash.Add("p", _Pallet.ToHash());
	}
	public override void LoadHash(IDictionary data)
	{
		// An override color takes precedence, and x and y are read only when no c key exists.
		if ( data.Contains("c") ) {
			OverrideColor = true;
			var c = data[ "c" ] as IList;
			_Color = c.FromByteHash();
		}
		else if ( data.Contains("x") ) {
			HasCoord = true;
			XCoord = int.Parse(data[ "x" ].ToString());
			YCoord = int.Parse(data[ "y" ].ToString());
		}
		if ( data.Contains("p") ) {
			if ( _Pallet != null ) _Pallet.Dispose();
			_Pallet = Pallet.FromHash((IDictionary)data[ "p" ]);
			HasPallet = true;
		}

		base.LoadHash(data);
	}
	public override List<string> GetOptions()
	{
		return Options;
	}
	public override void DoOption(int index)
	{
		// Only indices 0 and 1 act, and any other index falls through the switch.
		if ( index > Options.Count ) return;
		switch ( index ) {
			case 0 :
				HasCoord = !HasCoord;
				break;
			case 1 :
				HasPallet = !HasPallet;
				break;
		}
	}
	static Pallet FindPalletInParents(Rampage_PalletItem Current)
	{
		// The item itself is checked first, so its own pallet beats any ancestor's.
		while ( Current != null ) {
			if ( Current.HasPallet ) return Current._Pallet;
			Current = (Rampage_PalletItem)Current.parent;
		}
		return null;
	}
	private void SetNewPallet(Pallet p)
	{
		if ( _Pallet != null ) { _Pallet.Dispose(); }
		_Pallet = p;
		CascadeInvokeChange(this);
		if ( lastWindow != null ) { lastWindow.Repaint(); }
	}
	/// <summary>
	/// Depth-first, each item raises its change before its subitems do.
	/// </summary>
	static void CascadeInvokeChange(Item item)
	{
		item.InvokeChange();
		foreach ( Item sub in item ) {
			CascadeInvokeChange(sub);
		}
	}
	private void SetNewColor(int x, int y)
	{
		XCoord = x;
		YCoord = y;
		HasCoord = true;
		OverrideColor = false;
		if ( lastWindow != null ) { lastWindow.Repaint(); }
	}

	private void SetNewColor(Color c)
	{
		HasCoord = false;
		OverrideColor = true;
		_Color = c;
		if ( lastWindow != null ) { lastWindow.Repaint(); }
	}
	Color32 GetPalletColor()
	{
		var p = FindPalletInParents(this);
		if ( p != null ) return p.GetColor(XCoord, YCoord);
		return White;
	}
}
