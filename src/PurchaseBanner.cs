/*
 * Picks one unowned character at random by purchaseOdds and shows its model, name and price. The
 * picked character is stored in characterData, which PurchaseCharacter later hands to
 * CharacterManager.
 */
using TMPro;
using UnityEngine;

public class PurchaseBanner : TallyBanner {
    public RectTransform characterHolder;
    public CharacterInfo characterData;
    public TextMeshProUGUI priceLabel;

    public override void LoadInData(TallyBannerData data) {
        // choose a random character for the character holder
        System.Collections.Generic.List<CharacterInfo> borrowableCharacters = new System.Collections.Generic.List<CharacterInfo>();
        for(int i = 0; i < CharacterManager.allCharacters.Length; ++i) {
            // A character qualifies when its unlockState is at least 10, its Obtained is 0 and its
            // purchaseOdds is positive.
            if(CharacterManager.allCharacters[i].unlockState >= 10 &&
                CharacterManager.allCharacters[i].Obtained == 0 &&
                CharacterManager.allCharacters[i].purchaseOdds > 0.0f) {
                borrowableCharacters.Add(CharacterManager.allCharacters[i]);
            }
        }
        float maxWeight = 0.0f;
        float pick = 0.0f;
        float traversedWeight = 0.0f;
        maxWeight = 0.0f;
        for(int i = 0; i < borrowableCharacters.Count; ++i) {
            maxWeight += borrowableCharacters[i].purchaseOdds;
        }
        // The pick is weighted. For odds 3 and 1 the total is 4, and a pick of 3.5 passes 3 and
        // lands on the second character.
        pick = Generator.Range(0.0f, maxWeight);
        traversedWeight = 0.0f;
        for(int i = 0; i < borrowableCharacters.Count; ++i) {
            traversedWeight += borrowableCharacters[i].purchaseOdds;
            if(pick <= traversedWeight) {
                LoadInCharacter(borrowableCharacters[i]);
                borrowableCharacters.RemoveAt(i);
                break;
            }
        }
        
        // This call comes after the name is set. A non-empty data.format therefore overwrites the
        // name shown in dynamicText.
        base.LoadInData(data);
    }

    /// <summary>
    /// When the character has no resource, it is still stored, but the name and price labels keep
    /// their previous text.
    /// </summary>
    private void LoadInCharacter(CharacterInfo ci) {
        characterData = ci;
        GameObject charObj = ci.GetResource();
        if(!charObj) {
            return;
        }
        GameObject matParent = Instantiate(charObj, characterHolder.transform.position, characterHolder.transform.rotation, characterHolder.transform) as GameObject;
        CharacterUIMod.CreateAndLink(matParent, ci.uiScaler);

        dynamicText.text = ci.LocalizedName;
        priceLabel.text = "$" + ci.purchasePrice;
    }
    
    /// <summary>
    /// Buys the character that LoadInData stored.
    /// </summary>
    public void PurchaseCharacter(System.Action callback = null) {
        CharacterManager.PurchaseCharacter(characterData, callback, null);
    }
}
