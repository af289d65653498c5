/*
 * Catalog item that works in one of three modes, selected through editor options: pallet mesh,
 * match mesh or a fixed color key. Only the color mode counts as valid and is saved, under key c.
 * Loading picks a mode from the first of pm, r or c present in the hash. All instances share one
 * static pallet that turns grid coordinates into a color key.
 */
using System.Collections;
using System.Collections.Generic;

using Item = ItemCatalog.Item;
using UnityEngine;
using System;
[Serializable]
public class Rubble_Item : Item
{
	private static List<string> Options = new List<string>() {
		"Pallet Mesh",
		"Match Mesh",
		"Color"
	};
	public string Resource = String.Empty;
	public Mesh MatchMesh;
	public Mesh PalletMesh;
	/// <summary>
	/// Shared by every Rubble_Item; SetNewPallet replaces it for all of them.
	/// </summary>
	public static Pallet p = new Pallet();
	public Color32 ColorKey = Color.white;
	bool HasMatchMesh;
	bool HasPalletMesh;
	bool hasColor;

	public override List<string> GetOptions()
	{
		return Options;
	}
	public override void DoOption(int index)
	{
		if ( index > Options.Count ) return;
		switch ( index ) {
			case 0 :
			case 1 :
			case 2 :
				// The three mode flags are mutually exclusive, so choosing one clears the other
				// two.
				HasPalletMesh = index == 0;
				HasMatchMesh = index == 1;
				hasColor = index == 2;
				break;
		}
	}
	List<Color> GetColorsInMainMesh()
	{
		Mesh target = null;
		Rubble_Item Current = this;
		while ( Current != null ) {
			// Walks up the parent chain, where each parent must be a Rubble_Item, and stops at the
			// first item with an assigned pallet mesh.
			if ( Current.HasPalletMesh && Current.PalletMesh != null ) {
				target = Current.PalletMesh;
				break;
			}
			Current = (Rubble_Item)Current.parent;
		}
		if ( target ) { return Rampage_Tools.GetColors(target); }
		return null;
	}

	private void SetNewColor(int x, int y)
	{
		ColorKey = p.GetColor(x, y);
		if ( lastWindow != null ) { lastWindow.Repaint(); }
	}
	private void SetNewColor(Color c)
	{
		ColorKey = c;
		if ( lastWindow != null ) { lastWindow.Repaint(); }
	}
	static void SetNewPallet(Pallet _p)
	{
		p = _p;
	}
	ItemCatalog.IEditorWindow lastWindow;
	public static void DrawAfter(float X, float Y)
	{
	}

	public override bool IsValid { get { return hasColor; } }

	public override void SaveToHash(IDictionary ht)
	{
		if ( hasColor ) { ht.Add("c", ColorKey.ToByteHash()); }
	}
	public override void LoadHash(IDictionary data)
	{
		if ( data.Contains("pm") ) {
			HasPalletMesh = PalletMesh != null;
		}
		else if ( data.Contains("r") ) {
			HasMatchMesh = true;
			if ( data.Contains("r") ) {
				// Loads the mesh from the resource path stored under r; a missing resource leaves
				// HasMatchMesh false.
				MatchMesh = Resources.Load<Mesh>(data[ "r" ].ToString());
			}
			HasMatchMesh = MatchMesh != null;
		}
		else if ( data.Contains("c") ) {
			hasColor = true;
			ColorKey = ((IList)data[ "c" ]).FromByteHash();
		}
	}
}
