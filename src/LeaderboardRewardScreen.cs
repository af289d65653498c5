/*
 * Shows a tournament result screen and pays out its reward. Static RankSet records a finishing
 * rank in PlayerPrefs, moves the temporary character unlock from the old rank's tier to the new
 * one, and stages a coin amount. ShouldShow reports the screen as due while coins are staged and
 * no copy is open. Open takes an "SVar" option and picks a variation: 0 shows the place text and a
 * reward box, 1 shows the tier's unlock character. For places 1 to 3, Close pays the coins and
 * then reopens the popup as variation 1, so the coins come first and the character second.
 */
using UnityEngine;
using UnityEngine.UI;

using TMPro;

using System;

public class LeaderboardRewardScreen : MonoBehaviour
{
    /// <summary>
    /// Stored finishing rank, or -1 when no rank has been set. RankSet writes it, and Open, Close
    /// and the share methods read it to pick the tier.
    /// </summary>
    public static int Placing { get { return PlayerPrefs.GetInt("LBR_PLC", -1); } set { PlayerPrefs.SetInt("LBR_PLC", value); } }

    /// <summary>
    /// Coins staged for payout, kept in PlayerPrefs so they survive a restart. Close pays and
    /// zeroes them for variation 0, and so does the next RankSet.
    /// </summary>
    public static int CoinsToReward { get { return PlayerPrefs.GetInt("LBR_CTR", 0); } set { PlayerPrefs.SetInt("LBR_CTR", value); } }

    public static bool ShouldShow
    {
        get
        {
            // Example: after RankSet(2, ...) this holds 300, so the result is true until Open sets
            // isOpen. That stops a second copy from being queued while one is shown.
            return CoinsToReward > 0 && !isOpen;
        }
    }


    /// <summary>
    /// Static, so it is shared by every instance. Open sets it and Close clears it.
    /// </summary>
    static bool isOpen;

    public RectTransform characterHolder;

    public RectTransform coinCopy;

    public RectTransform characterCopy;

    public RectTransform coinButtons;

    public RectTransform characterButtons;

    public TextMeshProUGUI characterName;

    /// <summary>
    /// Index of a character whose temporary unlock RankSet took back while the character was not
    /// obtained; -1 when there is none.
    /// </summary>
    public static int CacheToRemove = -1;



    /// <summary>
    /// Effect spawned by Open. It is kept so that a reopen destroys the previous one and focus
    /// changes can hide or show it.
    /// </summary>
    GameObject confetti;

    /// <summary>
    /// 0 is the coin and reward box variation and 1 is the character variation; the value stays -1
    /// until the first Open.
    /// </summary>
    int screenVariation = -1;


    /// <summary>
    /// Set when a model is spawned. LateUpdate consumes it to fire the select trigger once the new
    /// instance's Animator can be found.
    /// </summary>
    bool doAnim;



    void Open(EasyDictionary dict)
    {
        // Falls back to the coin variation when the dictionary has no "SVar".
        screenVariation = 0;
        if (dict.Has<int>("SVar"))
            screenVariation = dict.Get<int>("SVar");

        isOpen = true;


        // The coin copy and buttons show only for 0; the character copy and buttons show for any
        // other value.
        coinCopy.gameObject.SetActive(screenVariation == 0);
        characterCopy.gameObject.SetActive(screenVariation != 0);

        coinButtons.gameObject.SetActive(screenVariation == 0);
        characterButtons.gameObject.SetActive(screenVariation != 0);

        if(confetti != null)
        {
            Destroy(confetti);
        }

        confetti = AssetCatalog.Instantiate("UI_NewCharacter", transform.position);

        AudioManager.PlaySoundEffect("SFX_UI_CharUnlock", transform.position);
        // The spawn can return null, so parenting is guarded.
        if(confetti)
        {
            confetti.transform.parent = transform;
            confetti.transform.rotation = transform.rotation;
        }

        if(screenVariation == 0) // Coins for Leaderboard
        {
            // Figure out which place
            string Place = Placing.ToString();
            // Suffix rule: 1 and 21 take "st", 2 and 22 take "nd", 3 and 23 take "rd", and
            // everything else takes "th". So Placing 22 gives "22nd" and 12 gives "12th".
            switch(Placing)
            {
                case 1: case 21: Place += "st"; break;
                case 2: case 22: Place += "nd"; break;
                case 3: case 23: Place += "rd"; break;
                default: Place += "th"; break;
            }
            Place = string.Format(Localization.Manager.Get("Leaderboard_Place"), Place);

            characterName.text = Place;

            // Load in Reward Box
            string boxName = "GameAssets/Prefabs/Collectables/";
            // Places 1 to 3 each get their own box tier; every other place shares tier 4.
            switch (Placing)
            {
                case 1: boxName += "RewardBoxTier1"; break;
                case 2: boxName += "RewardBoxTier2"; break;
                case 3: boxName += "RewardBoxTier3"; break;
                default: boxName += "RewardBoxTier4"; break;
            }

            LoadInCharacter(Resources.Load<GameObject>(boxName), 1f);
        }
        else if(screenVariation == 1) // Character for Leaderboard
        {
            // Find out which character
            CharacterInfo character = null;
            // Only places 1 to 3 map to a character. Any other Placing leaves character null, so
            // Open logs and returns without setting the name or loading a model.
            switch (Placing)
            {
                case 1: character = CharacterManager.FindCharacter(CharacterUnlockManager.GoldUnlock.characterID); break;
                case 2: character = CharacterManager.FindCharacter(CharacterUnlockManager.SilverUnlock.characterID); break;
                case 3: character = CharacterManager.FindCharacter(CharacterUnlockManager.BronzeUnlock.characterID); break;
            }

            if (character == null)
            {
                DC.Error("Could find character unlock for Rank: " + Placing);
                return;
            }


            characterName.text = character.LocalizedName;
            LoadInCharacter(character.GetResource(), character.uiScaler);
        }

    }

    /// <summary>
    /// Runs when the screen regains focus. It re-enables the holder hidden by OnLoseFocus or
    /// ShareSuccessful and restarts the rotator.
    /// </summary>
    void OnGainFocus()
    {
        if(!characterHolder.gameObject.activeSelf)
        {
            characterHolder.gameObject.SetActive(true);

            CharacterRotator cr = characterHolder.GetComponentInChildren<CharacterRotator>();
            if(cr)
            {
                cr.ForcePlay(true);
            }
        }

        if(confetti)
        { 
            confetti.gameObject.SetActive(true);
        }
    }

    void OnLoseFocus()
    {
        if(characterHolder.gameObject.activeSelf)
        {
            characterHolder.gameObject.SetActive(false);
        }

        if(confetti)
        {
            confetti.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Replaces the shown model by destroying the holder's first child and spawning the new one
    /// under the holder. Destroy is deferred to the end of the frame, so the old child is still
    /// present until then. The scale is passed on to CharacterUIMod.
    /// </summary>
    void LoadInCharacter(GameObject Resource, float uiScaler = 1f)
    {
        if (characterHolder.childCount > 0)
        {
            Destroy(characterHolder.GetChild(0).gameObject);
        }

        GameObject temp = Instantiate(Resource, characterHolder.position, characterHolder.rotation, characterHolder);
        if(temp != null)
        {
            doAnim = true;
            CharacterUIMod.CreateAndLink(temp, uiScaler);
        }
        
    }

    /// <summary>
    /// A background tap closes only the character variation; on the coin variation it does nothing.
    /// </summary>
    public void OnBGClose()
    {
        if(screenVariation == 1)
        {
            Close();
        }
    }

    /// <summary>
    /// When useNew is set on the character variation, the tier's unlocked character is also made
    /// the selected one.
    /// </summary>
    public void Close(bool useNew = false)
    {
        if(useNew && screenVariation == 1)
        {
            CharacterInfo character = null;
            switch (Placing)
            {
                case 1: character = CharacterManager.FindCharacter(CharacterUnlockManager.GoldUnlock.characterID); break;
                case 2: character = CharacterManager.FindCharacter(CharacterUnlockManager.SilverUnlock.characterID); break;
                case 3: character = CharacterManager.FindCharacter(CharacterUnlockManager.BronzeUnlock.characterID); break;
            }

            if(character != null)
            {
                CharacterManager.Selected = character.myIndex;
            }
        }


        //one thing left: if screen variation is zero, stage a coin reward.
        if(screenVariation == 0 && CoinsToReward > 0)
        {
            // Coins are added and the staged amount is zeroed before a single Save. Both changes
            // persist together, so reopening cannot pay the same amount again.
            SaveData.Coins += CoinsToReward;
            CoinsToReward = 0;

            SaveData.Save();

            // SFX
            AudioManager.PlaySoundEffect("SFX_Player_CollectCoin", coinButtons.transform.position);

            GameObject coincoin = AssetCatalog.Instantiate("UI_CoinReward", coinButtons.transform.position, coinButtons.transform.rotation);
            if(coincoin != null)
            {
                Renderer[] renderers = coincoin.GetComponentsInChildren<Renderer>();
                for (int i = 0; i < renderers.Length; ++i)
                {
                    // Render queue 3001 sits just past Unity's transparent queue of 3000, so the
                    // coin effect draws after it. Reading .material gives each renderer its own
                    // material instance.
                    renderers[i].material.renderQueue = 3001;
                }
            }
        }

        // The second argument is false only for the coin variation of places 1 to 3, which is the
        // case where the character variation opens next.
        CanvasController.self.CloseScreen(transform, screenVariation != 0 || Placing > 3);

        if (screenVariation == 0 && Placing <= 3)
        {
            // Chains to the character variation, so the top three see their coins and then their
            // character.
            CanvasController.self.OpenPopup("Pop17_TournamentRewards", new EasyDictionary().Add("SVar", 1));
        }

        isOpen = false;
    }

    /// <summary>
    /// Builds a share image of the tier character and does nothing for places outside 1 to 3.
    /// ShareSuccessful receives the result.
    /// </summary>
    public void DoAShare()
    {
        CharacterInfo character = null;
        switch (Placing)
        {
            case 1: character = CharacterManager.FindCharacter(CharacterUnlockManager.GoldUnlock.characterID); break;
            case 2: character = CharacterManager.FindCharacter(CharacterUnlockManager.SilverUnlock.characterID); break;
            case 3: character = CharacterManager.FindCharacter(CharacterUnlockManager.BronzeUnlock.characterID); break;
        }


        if (character != null)
        {
            ShareImageSetup.CreateShareImage(0, character.myIndex, ShareSuccessful);
        }
    }

    /// <summary>
    /// Receives the image and opens the post popup with the texture and a localized line formatted
    /// with the character name. It then hides the model holder, which OnGainFocus shows again.
    /// </summary>
    void ShareSuccessful(Texture2D tex)
    {
        CharacterInfo character = null;
        switch (Placing)
        {
            case 1: character = CharacterManager.FindCharacter(CharacterUnlockManager.GoldUnlock.characterID); break;
            case 2: character = CharacterManager.FindCharacter(CharacterUnlockManager.SilverUnlock.characterID); break;
            case 3: character = CharacterManager.FindCharacter(CharacterUnlockManager.BronzeUnlock.characterID); break;
        }

        // Let's get some additional stuffs ready
        CanvasController.self.OpenPopup("Pop10_Post", new EasyDictionary()
            .Add("Tex2D", tex)
            .Add("MessageCopy", string.Format(Localization.Manager.Get(ShareImageSetup.characterLineLocID) + "http://www.studio.example/goboom/", character.LocalizedName))
            .Add("BCClose", true));

        characterHolder.gameObject.SetActive(false);
    }

    void LateUpdate()
    {
        if(doAnim)
        {
            // Passing true also finds an Animator on inactive children.
            Animator anim = characterHolder.GetComponentInChildren<Animator>(true);
            if(anim)
            {
                anim.SetTrigger(Player.SelectHash);
            }

            doAnim = false;
        }
    }

    /// <summary>
    /// Takes the new rank and the tournament expiry. Example: with Placing 1 and rank 3, Gold is
    /// relocked, Bronze is temp-unlocked until Exp plus one day, leftover coins are paid, Placing
    /// becomes 3, CoinsToReward becomes 200, and the data is saved.
    /// </summary>
    public static void RankSet(int rank, DateTime Exp)
    {
        CharacterUnlockManager.UnlockTempToPurchase Remove = null;
        CharacterUnlockManager.UnlockTempToPurchase AddTemp = null;

        switch(rank)
        {
            case 1: AddTemp = CharacterUnlockManager.GoldUnlock; break;
            case 2: AddTemp = CharacterUnlockManager.SilverUnlock; break;
            case 3: AddTemp = CharacterUnlockManager.BronzeUnlock; break;
        }

        // An unchanged rank keeps its unlock, and a Placing of -1 (no earlier rank) removes
        // nothing.
        if (rank != Placing && Placing > 0)
        {
            switch(Placing)
            {
                case 1: Remove = CharacterUnlockManager.GoldUnlock; break;
                case 2: Remove = CharacterUnlockManager.SilverUnlock; break;
                case 3: Remove = CharacterUnlockManager.BronzeUnlock; break;
            }
        }

        if(Remove != null)
        {
            Remove.QuickRelock(false);

            CharacterInfo removeTarget = CharacterManager.FindCharacter(Remove.characterID);
            // A character the player doesn't own is remembered in CacheToRemove so it can be
            // dropped.
            if (removeTarget.Obtained < 1)
            {
                CacheToRemove = removeTarget.myIndex;
            }
        }

        if(AddTemp != null)
        {
            AddTemp.TempUnlock(Exp.AddDays(1), false);
        }

        // Coins left unclaimed from the previous rank are credited now instead of being replaced.
        if(CoinsToReward > 0)
        {
            SaveData.Coins += CoinsToReward;
            CoinsToReward = 0;
        }

        Placing = rank;

        // Ranks above 25 stage no coins, and the method returns without calling SaveData.Save.
        if (rank > 25)
            return;

        // Assign new reward
        switch(rank)
        {
            // 1st place gets 500, 2nd gets 300, 3rd gets 200, and any other rank up to 25 gets
            // 100.
            case 1: CoinsToReward = 500; break;
            case 2: CoinsToReward = 300; break;
            case 3: CoinsToReward = 200; break;
            default: CoinsToReward = 100; break;
        }

        SaveData.Save();

    }
    

}
