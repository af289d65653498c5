/*
 * Shows a purchase popup for one character, chosen by a three-character devName prefix, and
 * displays its model. The purchase runs through CharacterManager, and its callback marks success,
 * pays any coin reward and closes. Close then chains to the new-character popup when the menu was
 * opened from the reset flow, or closes the screen otherwise, and every path destroys the object.
 */
using System;
using UnityEngine;

public class CharacterPurchaseMenu : MonoBehaviour
{
    public string devID;
    public RectTransform characterHolder;
    public int coinsToReward;

    CharacterInfo charInfo;
    GameObject loadedModel;
    bool resetOnClose = false;
    bool hasPurchased = false;

    void Open(EasyDictionary dict = null)
    {
        //Check if we're being opened from the Reset Screen
        resetOnClose = dict != null && dict.Get<bool>("Reset");

        //Find character with devName prefex (devID) that matches this popup
        for (int i = 0; i < CharacterManager.allCharacters.Length; i++)
        {
            // Compares the first three characters of each devName with devID; the loop does not
            // stop at a match, so with several matches the last one is used.
            if (CharacterManager.allCharacters[i].devName.Substring(0, 3) == devID)
            {
                charInfo = CharacterManager.allCharacters[i];
            }
        }

        loadedModel = Instantiate(charInfo.GetResource(), characterHolder.transform.position, characterHolder.transform.rotation, characterHolder.transform);
        if (loadedModel)
        {
            CharacterUIMod.CreateAndLink(loadedModel, charInfo.uiScaler);
        }
    }

    void OnGainFocus()
    {
        if (loadedModel)
        {
            loadedModel.SetActive(true);
        }
    }

    public void Purchase()
    {
        if (loadedModel)
        {
            // The model is hidden while the purchase runs and shown again by OnGainFocus.
            loadedModel.SetActive(false);
        }

        CharacterManager.PurchaseCharacter(charInfo, () =>
        {
            hasPurchased = true;

            // A zero or negative coinsToReward adds nothing.
            if (coinsToReward > 0)
            {
                SaveData.Coins += coinsToReward;
            }
            Close(true);
        });
    }

    public void Close(bool useNew = false)
    {
        if (hasPurchased)
        {
            // In the reset flow the new-character popup receives the character's index and the
            // Reset flag, and this screen is destroyed without a CloseScreen call.
            if (resetOnClose)
            {
                CanvasController.self.OpenPopup("Pop04_NewCharacter", new EasyDictionary().Add("Index", charInfo.myIndex).Add("Reset", resetOnClose), "UI/Screens/");
            }
            else
            {
                CanvasController.self.CloseScreen(this.transform);
            }

            Destroy(this.gameObject);
        }
        else
        {
            CanvasController.self.CloseScreen(this.transform);
            Destroy(this.gameObject);
        }
    }
}
