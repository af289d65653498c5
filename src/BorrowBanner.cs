/*
 * Shows a banner that offers characters to borrow or, for other banner types, the currently
 * selected character. With borrowBannerType 0, LoadInData fills up to three holders with different
 * unowned characters, chosen at random by weight. Clicking a holder marks that character as
 * borrowed with three borrows, hides the other holders and runs the banner's click action. The
 * static PurchaseBorrowedCharacter and PurchaseComplete share the cached callback and index. A
 * purchase of the borrowed character therefore clears CharacterManager.borrowed and then runs
 * whichever callback was stored last.
 */
using UnityEngine;

using UI;
using UnityEngine.UI;

public class BorrowBanner : TallyBanner {
    // 0 == borrow store, 1 == post death
    public int borrowBannerType;
    public RectTransform characterHolderA;
    public RectTransform characterHolderB;
    public RectTransform characterHolderC;
    /// <summary>
    /// The character shown in each holder, stored by LoadInCharacter so that OnHolderClick can read
    /// its myIndex.
    /// </summary>
    private CharacterInfo characterDataA;
    private CharacterInfo characterDataB;
    private CharacterInfo characterDataC;

    // Borrow Character Stuff
    private static UnityEngine.Events.UnityAction cachedCallback;
    private static int cachedIndex;

	// Use this for initialization
	void Start () {
        
	}
	
	public override void LoadInData(TallyBannerData data) {
        if(borrowBannerType == 0) {
            // choose three random characters for the character holders
            System.Collections.Generic.List<CharacterInfo> borrowableCharacters = new System.Collections.Generic.List<CharacterInfo>();
            // A character qualifies when its unlockState is at least 10, its Obtained is 0 and its
            // borrowOdds is positive.
            for(int i = 0; i < CharacterManager.allCharacters.Length; ++i) {
                if(CharacterManager.allCharacters[i].unlockState >= 10 && 
                    CharacterManager.allCharacters[i].Obtained == 0 && 
                    CharacterManager.allCharacters[i].borrowOdds > 0.0f) {
                    borrowableCharacters.Add(CharacterManager.allCharacters[i]);
                }
            }
            float maxWeight = 0.0f;
            float pick = 0.0f;
            float traversedWeight = 0.0f;
            // Each pass makes a weighted pick from the characters still left. For example, with
            // odds 1, 2 and 1 the total is 4; a pick of 2.5 passes 1, reaches 3 at the second
            // character and selects it.
            for(int j = 0; j < 3; ++j) {
                maxWeight = 0.0f;
                for(int i = 0; i < borrowableCharacters.Count; ++i) {
                    maxWeight += borrowableCharacters[i].borrowOdds;
                }
                pick = Generator.Range(0.0f, maxWeight);
                traversedWeight = 0.0f;
                for(int i = 0; i < borrowableCharacters.Count; ++i) {
                    traversedWeight += borrowableCharacters[i].borrowOdds;
                    if(pick <= traversedWeight) {
                        LoadInCharacter(borrowableCharacters[i], j);
                        // Removing the chosen character keeps it out of the other holders. With
                        // fewer than three candidates, the later passes find an empty list and
                        // leave their holders unfilled.
                        borrowableCharacters.RemoveAt(i);
                        break;
                    }
                }
            }
        } else {
            // load in current character
            LoadInCharacter(CharacterManager.allCharacters[CharacterManager.Selected], 0);
        }

        // The base call comes after the characters are placed, so its OnShow callback sees the
        // filled holders.
        base.LoadInData(data);
    }

    // currently hardcoded for three character holders on the borrow banner
    private void LoadInCharacter(CharacterInfo ci, int switcher) {
        RectTransform hold = null;
        switch(switcher) {
            case 0:
                hold = characterHolderA;
                characterDataA = ci;
                break;
            case 1:
                hold = characterHolderB;
                characterDataB = ci;
                break;
            case 2:
                hold = characterHolderC;
                characterDataC = ci;
                break;
            default:
                return;
        }
        GameObject charObj = ci.GetResource();
        if(!charObj) {
            return;
        }
        GameObject matParent = MonoBehaviour.Instantiate(charObj, hold.transform.position, hold.transform.rotation, hold.transform) as GameObject;
        CharacterUIMod.CreateAndLink(matParent, ci.uiScaler);
    }

    public void OnHolderClick(int switcher) {
        CharacterInfo hold;
        RectTransform characterHolder;
        switch(switcher) {
            case 0:
                hold = characterDataA;
                characterHolder = characterHolderA;
                break;
            case 1:
                hold = characterDataB;
                characterHolder = characterHolderB;
                break;
            case 2:
                hold = characterDataC;
                characterHolder = characterHolderC;
                break;
            default:
                return;
        }

        // The chosen character becomes the borrowed one with three borrows. The other holders are
        // hidden, and on the store banner every holder's parent Button is disabled so the choice
        // is fixed.
        CharacterManager.borrowed = hold.myIndex;
        CharacterManager.borrowsRemaining = 3;
        if(characterHolderA != null) {
            characterHolderA.gameObject.SetActive(switcher == 0);
            if(borrowBannerType == 0) {
                characterHolderA.GetComponentInParent<Button>().enabled = false;
            }
        }
        if(characterHolderB != null) {
            characterHolderB.gameObject.SetActive(switcher == 1);
            if(borrowBannerType == 0) {
                characterHolderB.GetComponentInParent<Button>().enabled = false;
            }
        }
        if(characterHolderC != null) {
            characterHolderC.gameObject.SetActive(switcher == 2);
            if(borrowBannerType == 0) {
                characterHolderC.GetComponentInParent<Button>().enabled = false;
            }
        }
        if(borrowBannerType == 0) {
            // On the store banner only, the chosen model plays its select animation.
            Animator characterAnimator = characterHolder.GetComponentInChildren<Animator>();
            if(characterAnimator) {
                characterAnimator.SetTrigger(Player.SelectHash);
            }
        }
        if(clickable == null && myData.OnClick != null) {
            // invoke OnClick here if there is no clickable (button) associated with the banner obj
            myData.OnClick.Invoke(this);
        }
    }

    // not part of tally banner prefab, called by "Purchase Here" button elsewhere
    public static void PurchaseBorrowedCharacter(int overrideIndex = -1, UnityEngine.Events.UnityAction successCallback = null) {
        cachedCallback = successCallback;
        // An overrideIndex of -1 means the currently borrowed character is purchased.
        cachedIndex = ((overrideIndex != -1) ? overrideIndex : CharacterManager.borrowed);
        DC.Log("attempting to purchase character at index: " + cachedIndex, DC.Person.All, "UI", null);
        CharacterManager.PurchaseCharacter(CharacterManager.allCharacters[cachedIndex], () => {
            PurchaseComplete();
        }, null);
    }

    /// <summary>
    /// Runs when the purchase succeeds: it sets borrowed back to -1, then invokes the callback
    /// cached by the most recent PurchaseBorrowedCharacter call.
    /// </summary>
    public static void PurchaseComplete() {
        CharacterManager.borrowed = -1;

        if(cachedCallback != null) {
            cachedCallback.Invoke();
        }
    }
}
