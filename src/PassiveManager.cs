/*
 * Static passives keyed on the first three characters of the current character's devName. The 022
 * prefix doubles both coin multipliers and the 037 prefix sets the boomblast range to 37. Every
 * other prefix gets 1, or -1 for the range.
 */
using UnityEngine;

public class PassiveManager : MonoBehaviour {
	public static int CoinMultiplier {
        get {
            switch (CharacterManager.Current.devName.Substring(0, 3)) {
            	//Lady Luck
                case "022":
                    return 2;

                default:
                    return 1;
            }
        }
    }

    public static float PedCoinMultiplier {
        get {
            switch (CharacterManager.Current.devName.Substring(0, 3)) {
                //Lady Luck
                case "022":
                    return 2f;

                default:
                    return 1f;
            }
        }
    }

    public static float OverrideBoomBlastRange {
        get {
            switch (CharacterManager.Current.devName.Substring(0, 3)) {
                //M17
                case "037":
                    return 37f;

                default:
                    return -1f;
            }
        }
    }
}
