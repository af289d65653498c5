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
public class CharacterInfo {
	public struct EnemyLoaderData {
		public string devIndex;
		public CharacterInfo info;
		public float chooseOdds;
		public void Init(CharacterInfo[] trimmedList) {
			for (int i = 0; i < trimmedList.Length; ++i) {
				if (trimmedList[i] != null && trimmedList[i].devName.Substring(0, 3) == devIndex) {
					info = trimmedList[i];
					break;
				}
			}
		}
	}


	/// <summary>Name of character model</summary>
	public string devName;

	/// <summary>Name of character shown to player</summary>
	public string visualName;//LOOKUP IN LOCALIZATION FILE!
	public string visualName_Localized { get { return LocalizedString.CharName[myIndex]; } }

	/// <summary>The name of the prefab for this character in the Resource structure</summary>
	public string resource;

	//DISPLAY/UI STUFF
	/// <summary>Scale of the character in UI boxes</summary>
	public float uiScaler = 1f;

	//SORTING STUFF
	/// <summary>Lower priority comes before higher priority</summary>
	public int selectPriority;

	//CHARACTER
	/// <summary>The category this character is listed in</summary>
	public CharacterCategory category;

	/// <summary>Used to tell where we are in the scroll list.  Updated after load.</summary>
	public int myIndex;

	/// <summary>Weight of this character when a new character is obtained at random</summary>
	public float unlockOdds;

	/// <summary>The price of this character, 0 is free</summary>
	public float purchasePrice;

	/// <summary>The id of the iAP product tied to the purchase of this character (Only for paid characters) ex: 023_PowderKeg -> Char023_PowderKeg</summary>
	public string productID;

	public float playerSpeed = 55;
	public float aiSpeed = 55;

	public float rampageScale = 0;
	
	/// <summary>The chance if not locked or purchased that this character will be generated in the character select or at random</summary>
	public float borrowOdds;
	
	public float purchaseOdds;

	public string footstepSFX;
	public string rampagestepSFX;


	/// <summary>
	/// 10 when the character is obtained, 9 when available but not obtained
	/// </summary>
	public int unlockState;

	/// <summary>Used to change the global theme when this character is selected.  Autoload.</summary>
	public string themeName;

	//Useful for controlling chances of getting a character
	public float pullWeight = 10;
	public float weightMod = 0;

	public int enemyLoaderIndex = 0;


	/// <summary>
	/// How many times this character has been obtained, stored in PlayerPrefs.
	/// </summary>
	public int Obtained {
		get {
			return PlayerPrefs.GetInt(devName + "_Unlocks", 0);
		}
		set {
			PlayerPrefs.SetInt(devName + "_Unlocks", Mathf.Max(0, value));
			CharacterManager.Save();
			if (value <= 0)
				unlockState = 9;
			else
				unlockState = 10;
		}
	}

	/// <summary>Used in simple save/load</summary>
	public string SerializeToSave(bool includeSlot = false) {
		return (includeSlot ? (devName.Substring(0, 3) + ">") : "") + "o:" + unlockState + "";
	}

	/// <summary>Used in simple save/load</summary>
	public void DeserializeData(string data) {
		string[] sss = data.Split(new char[] { ':' });
		unlockState = int.Parse(sss[1]);
	}

	public override string ToString() {
		return "CIND:" + allCharactersIndex + ":" + CharacterManager.allCharacters[allCharactersIndex].devName + "-" + CharacterManager.allCharacters[allCharactersIndex].visualName;
	}

	public int allCharactersIndex {
		get {
			for (int i = 0; i < CharacterManager.allCharacters.Length; ++i) {
				if (CharacterManager.allCharacters[i] == this)
					return i;
			}
			DC.Warn("Character " + this + " not found in CharacterManager list.");
			return -1;
		}
	}
}
