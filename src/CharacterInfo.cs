/*
 * Defines character categories and a serializable character record whose members give a localized
 * display name, pull weights, a debug string and its position in CharacterManager.allCharacters.
 */
using System;
using UnityEngine;
using System.Linq;

public enum CharacterCategory {
	Category01,
	Category02,
	Category03,
	Category04,
	Category05,
	Category06,
	CategoryA,
	CategoryB
}

/// <summary>Stores data about a character</summary>
[Serializable]
public partial class CharacterInfo {
	public string visualName_Localized { get { return LocalizedString.CharName[myIndex]; } }

	//Useful for controlling chances of getting a character
	public float pullWeight = 10;
	public float weightMod = 0;

	public override string ToString() {
		return "CIND:" + allCharactersIndex + ":" + devName + "-" + visualName;
	}

	/// <summary>
	/// Each read scans CharacterManager.allCharacters from the start, comparing entries to this
	/// instance with ==, and returns the first match; if none matches, it logs a warning and
	/// returns -1.
	/// </summary>
	public int allCharactersIndex {
		get {
			for (int i = 0; i < CharacterManager.allCharacters.Length; ++i) {
				if (CharacterManager.allCharacters[i] == this)
					return i;
			}
			DC.Warning("Character " + devName + " not found in CharacterManager list.");
			return -1;
		}
	}
}
