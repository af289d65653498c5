/*
 * Shows a rented character when its rental ends, and offers to buy it, return, or watch an ad for
 * more rentals. Open takes the character index from CharacterManager.borrowed or an optional
 * "CharIndex" entry, fills the price and name labels, and spawns the character model under
 * characterHolder. On losing focus, the holder and the listed transforms are hidden. On regaining
 * focus, the listed transforms come back and a flag makes LateUpdate reshow the holder and replay
 * its rotator. The button handlers close this screen and open others through CanvasController.
 */
using Growth;
using KizStudios.Utilities;
using TMPro;
using UnityEngine;

public class RentalEndMenu : MonoBehaviour
{
    public RectTransform characterHolder;
    public TextMeshProUGUI characterName;
    public TextMeshProUGUI[] priceRefs = new TextMeshProUGUI[0];
    private CharacterInfo charInfo;
    public RectTransform[] ShutOffOnFocusLoss = new RectTransform[0];
    private bool rotAnim;
    private void Open(EasyDictionary ed = null)
    {
        //Remove old
        if (characterHolder.childCount > 0)
        {
            // Only child 0 is destroyed, so each call clears one earlier instance.
            Destroy(characterHolder.GetChild(0).gameObject);
        }

        int index = CharacterManager.borrowed;

        // An explicit "CharIndex" overrides the borrowed index: with borrowed 3 and CharIndex 7,
        // character 7 is shown.
        if(ed != null && ed.Has<int>("CharIndex"))
        {
            index = ed.Get<int>("CharIndex");
        }

        // An index of -1 means there is no character, so the labels stay unfilled and the screen
        // closes at once.
        if(index == -1)
        {
            CharacterManager.borrowsRemaining = -1;
            //This should not happen
            CanvasController.self.CloseScreen(transform, true);
            return;
        }

        //Assign the borrowed character
        charInfo = CharacterManager.allCharacters[index];
        //Price refs
        for(int i = 0;i < priceRefs.Length;i++) 
            priceRefs[i].text = "$" + charInfo.purchasePrice.ToString("0.00");
        //Name
        characterName.text = charInfo.LocalizedName;
        //Instantiate
        GameObject instance = Instantiate(charInfo.GetResource(), characterHolder.position
                                 , characterHolder.rotation, characterHolder);
        // The UI link is created only when instantiation returned an object, using the character's
        // own uiScaler.
        if(instance)
        {
            CharacterUIMod.CreateAndLink(instance, charInfo.uiScaler);
        }
    }
    void OnGainFocus()
    {
        for(int r = 0;r < ShutOffOnFocusLoss.Length;r++)
        {
            if(ShutOffOnFocusLoss[r] != null)
            ShutOffOnFocusLoss[r].gameObject.SetActive(true);
        }

        // The holder is not reactivated here; LateUpdate does it when it sees this flag.
        rotAnim = true;
    }
    void OnLoseFocus()
    {
        //Switch off the character display
        if (characterHolder.gameObject.activeSelf)
        {
            characterHolder.gameObject.SetActive(false);
        }

        for (int r = 0; r < ShutOffOnFocusLoss.Length; r++)
        {
            if (ShutOffOnFocusLoss[r] != null)
                ShutOffOnFocusLoss[r].gameObject.SetActive(false);
        }
    }
    //Re-enables the character display and replays its rotation after regaining focus
    private void LateUpdate()
    {
        // The flag is cleared after a single pass, so the rotator replays at most once per focus
        // gain, and only if the holder was inactive.
        if (rotAnim)
        {
            DC.Log("RotAnim?");
            if(characterHolder.gameObject.activeSelf == false)
            {
                DC.Log("really RotAnim?");
                characterHolder.gameObject.SetActive(true);
                CharacterRotator cr = GetComponentInChildren<CharacterRotator>(true);
                if(cr)
                {
                    DC.Log("for really RotAnim?");
                    cr.ForcePlay(true);
                }
            }
            rotAnim = false;
        }
    }
    public void ReturnButton()
    {
        CanvasController.self.CloseScreen(transform);
        CanvasController.self.OpenScreen("CharacterSelect");
    }
    public void QuickReturn()
    {
        // A current character with Obtained equal to 0 is replaced by character "001" before
        // leaving.
        if (CharacterManager.Current.Obtained == 0)
            CharacterManager.Current = CharacterManager.FindCharacter("001");
        // The leaderboard cache marker is reset to -1 only when it points at this character.
        if (charInfo != null && charInfo.myIndex == LeaderboardRewardScreen.CacheToRemove)
        {
            LeaderboardRewardScreen.CacheToRemove = -1;
        }
        CanvasController.self.CloseScreen(transform, true);
        CanvasController.self.OpenScreen("MainMenu");
    }
    public void PurchaseButton()
    {
        // The callback makes the bought character current, marks its visual reward, clears a
        // matching cache marker and opens the main menu.
        CharacterManager.PurchaseCharacter(charInfo, () =>
        {
            CharacterManager.Current = charInfo;
            //Close and override the screen behind with the main menu
            CanvasController.self.CloseScreen(transform);
            NewCharacterMenu.MarkCharacterVisualReward(charInfo);
            if (charInfo != null && charInfo.myIndex == LeaderboardRewardScreen.CacheToRemove)
            {
                LeaderboardRewardScreen.CacheToRemove = -1;
            }
            CanvasController.self.OpenScreen("MainMenu");
         });
    }
    //Attached to the extra rentals button
    public void MoreRentalsButton()
    {
        IServiceAds ads = PM.Get<IServiceAds>();
        // When the ad service is missing or has no ad ready, an error popup is shown instead.
        if(ads != null && ads.AdReady)
        {
            ads.RunAd(new ServiceAdsArgs(WatchedAd));
        }
        else
        {
            CanvasController.self.OpenPopup("Pop03_WatchAdError", null);
        }
    }

    private void WatchedAd(ServiceAdsArgs args)
    {
        // An incomplete ad grants nothing; a completed one sets borrowsRemaining to 5 and closes
        // this screen.
        if(args.Completed == false)
        {
            CanvasController.self.OpenPopup("Pop03_WatchAdError", null);
        }
        else
        {
            CharacterManager.borrowsRemaining = 5; //Ad watching
            CanvasController.self.CloseScreen(transform, true);
        }
    }
}
