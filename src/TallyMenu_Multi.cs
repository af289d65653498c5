/*
 * Fills the multiplayer results screen when the screen stack broadcasts Open to it. It reads the
 * round's score and awards from the passed dictionary, shows the score, best and coin totals, and
 * spawns two square banners and one death banner into their holders. Three static TallyBannerData
 * records describe the banners: Open writes their cachedData, and each OnShow callback reads it
 * back through tb.myData once the spawned TallyBanner loads the record. The score is sent to the
 * tournament leaderboard and the board is fetched again, and RecieveLeague finds the local
 * player's entry by ID to build the long standings banner. Focus messages from the screen stack
 * hide and show the ShutOffOnFocusLoss objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TallyMenu_Multi : MonoBehaviour
{
    /// <summary>
    /// Placing banner. OnShow writes the localized place text into the first TextMeshPro child and
    /// the points line into the second, so the prefab needs at least two text children in that
    /// order.
    /// </summary>
    public static TallyBannerData LeftBanner = new TallyBannerData()
    {
        priority = 0,
        type = 1,
        format = "Tally_PlacingMP",
        resource = "TournamentResults",
        CanShow = (tb, ob) => { return true; },
        OnShow = (tb) =>
        {
            var tmps = tb.GetComponentsInChildren<TextMeshProUGUI>();
            List<DualClient.NetPlayerProps> props = new List<DualClient.NetPlayerProps>();

            // localRank picks one of nine place strings. A value of 0, a negative value or
            // anything above 9 leaves the first text as the prefab set it.
            switch (localRank)
            {
                case 1: tmps[0].text = Localization.Manager.Get("Tally_PlacingMP_1"); break;
                case 2: tmps[0].text = Localization.Manager.Get("Tally_PlacingMP_2"); break;
                case 3: tmps[0].text = Localization.Manager.Get("Tally_PlacingMP_3"); break;
                case 4: tmps[0].text = Localization.Manager.Get("Tally_PlacingMP_4"); break;
                case 5: tmps[0].text = Localization.Manager.Get("Tally_PlacingMP_5"); break;
                case 6: tmps[0].text = Localization.Manager.Get("Tally_PlacingMP_6"); break;
                case 7: tmps[0].text = Localization.Manager.Get("Tally_PlacingMP_7"); break;
                case 8: tmps[0].text = Localization.Manager.Get("Tally_PlacingMP_8"); break;
                case 9: tmps[0].text = Localization.Manager.Get("Tally_PlacingMP_9"); break;
                default: break;
            }

            // cachedData is boxed, and Open stores an int from A_Score, so the unboxing cast to
            // int holds. For example, A_Score 1250 puts 1250 into the {0} slot of the points
            // string.
            tmps[1].text = string.Format(Localization.Manager.Get("Tally_PlacingMP_Points"), ((int)tb.myData.cachedData).ToString());
        },
        cachedData = 0
    };

    /// <summary>
    /// Award banner. It shows the A_Coins amount that Open cached, followed by an inline
    /// TextMeshPro sprite tag; without a dynamicText reference nothing is written.
    /// </summary>
    public static TallyBannerData RightBanner = new TallyBannerData()
    {
        priority = 0,
        type = 1,
        format = "Tally_RewardMP",
        resource = "TournamentCollect",
        CanShow = (tb, ob) => { return true; },
        OnShow = (tb) =>
        {
            if (tb.dynamicText != null)
            {
                tb.dynamicText.text = tb.myData.cachedData.ToString() + "<sprite name=RampageFontSprites_3>";
            }
        },
        cachedData = 0
    };

    /// <summary>
    /// Standings banner. cachedData must be an IDictionary here, which RecieveLeague assigns from
    /// the local player's leaderboard entry just before it spawns this banner.
    /// </summary>
    public static TallyBannerData LeagueBanner = new TallyBannerData()
    {
        priority = 4,
        type = 1,
        format = "Tally_LeagueMP",
        resource = "TournamentStandings",
        CanShow = (tb, ob) => { return true; },
        OnShow = (tb) =>
        {
            var tmps = tb.GetComponentsInChildren<TextMeshProUGUI>();
            System.Collections.IDictionary dict = (System.Collections.IDictionary)tb.myData.cachedData;
            string rank = "???";
            string name = "You";
            string score = string.Empty;

            // Name takes precedence over SIM, and with neither key the row reads You. A missing
            // Rank shows ???, and a missing Score leaves the score blank. For example, Rank 4 with
            // no Name and SIM 17 gives "4. Player 17".
            if (dict.Contains("Name"))
            {
                name = dict["Name"].ToString();
            }
            else if (dict.Contains("SIM"))
            {
                name = "Player " + dict["SIM"].ToString();
            }

            if (dict.Contains("Rank")) rank = dict["Rank"].ToString();
            if (dict.Contains("Score")) score = dict["Score"].ToString();

            // Uses the second and third text children and leaves the first to the prefab.
            tmps[1].text = rank + ". " + name;
            tmps[2].text = score;
        },
        cachedData = 0
    };

    /// <summary>
    /// Static, so it is shared by every instance; LeftBanner's OnShow reads it.
    /// </summary>
    public static int localRank = 0;

    public TextMeshProUGUI scoreText;
    public TextMeshProUGUI coinText;
    public TextMeshProUGUI bestText;

    public RectTransform deathBannerHolder;
    public RectTransform leftBannerHolder;
    public RectTransform rightBannerHolder;
    public RectTransform leagueBannerHolder;

    /// <summary>
    /// Holds the 1-based position found when the tournament Add callback runs with init true;
    /// nothing else here reads it.
    /// </summary>
    int cachedRank = -1;

    /// <summary>
    /// Objects switched off when another screen is overlaid on this one and switched back on when
    /// focus returns.
    /// </summary>
    public RectTransform[] ShutOffOnFocusLoss = new RectTransform[0];

    /// <summary>
    /// Runs through the Init broadcast in CanvasController.Awake, before the screens are
    /// deactivated. It sets the full text of death banners 0, 2 and 3 from their devTag
    /// localization keys, so deathBanners needs at least four entries.
    /// </summary>
    void Init()
    {
        TallyMenu.deathBanners[0].fullOverride = Localization.Manager.Get("Tally_DB_" + TallyMenu.deathBanners[0].devTag);
        TallyMenu.deathBanners[2].fullOverride = Localization.Manager.Get("Tally_DB_" + TallyMenu.deathBanners[2].devTag);
        TallyMenu.deathBanners[3].fullOverride = Localization.Manager.Get("Tally_DB_" + TallyMenu.deathBanners[3].devTag);
    }

    /// <summary>
    /// Runs through the Open broadcast from CanvasController.OpenScreen, which passes an empty
    /// EasyDictionary when it was given none.
    /// </summary>
    void Open(EasyDictionary dict = null)
    {
        DualClient.State = 3;

        DC.Log("Tally Data " + dict, DC.Person.All, "UI");

        // Missing keys fall back to 0, both for the score here and for the two award values below.
        int score = dict.Get<int>("Score", 0);

        // Submits the score. The reply goes to RecieveLeague with init true, which only records
        // cachedRank.
        LeaderBoards.Tournament.Add(score, (data) =>
        {
            RecieveLeague(data);
        });

        // Time in game is sent in milliseconds, so 83.4 seconds becomes 83400.
        PM.BroadcastAnalytics("Session", "Multiplayer", (int)(Player.Local.TimeInGame * 1000), score);

        scoreText.text = score.ToString();
        bestText.text = "BEST " + SaveData.HighScore.ToString();
        coinText.text = SaveData.Coins.ToString() + "<sprite name=RampageFontSprites_0>";

        LeftBanner.cachedData = dict.Get<int>("A_Score", 0);
        RightBanner.cachedData = dict.Get<int>("A_Coins", 0);

        // Sets the TallyMenu.BannerSelectHash parameter on the first Animator found under this
        // screen, if there is one.
        Animator anim = GetComponentInChildren<Animator>();
        if (anim)
        {
            anim.SetInteger(TallyMenu.BannerSelectHash, 4);
        }

        {
            // The prefab path is basePath + SquareBanners/2S_ + resource, which gives
            // 2S_TournamentResults here. cachedData was assigned above, so it is already in place
            // when LoadInData receives the record.
            GameObject o = GameObject.Instantiate(Resources.Load<GameObject>(TallyBannerData.basePath + "SquareBanners/2S_" + LeftBanner.resource), leftBannerHolder);
            TallyBanner banner = o.GetComponent<TallyBanner>();
            if (banner)
            {
                banner.LoadInData(LeftBanner);
            }
        }

        {
            GameObject o = GameObject.Instantiate(Resources.Load<GameObject>(TallyBannerData.basePath + "SquareBanners/2S_" + RightBanner.resource), rightBannerHolder);
            TallyBanner banner = o.GetComponent<TallyBanner>();
            if (banner)
            {
                banner.LoadInData(RightBanner);
            }
        }

        // Second leaderboard request. With init false, RecieveLeague builds the standings banner
        // instead of only recording the rank.
        LeaderBoards.Tournament.Get((data) =>
        {
            RecieveLeague(data, false);
        });

        // Spawns only the first death banner in array order whose CanShow accepts
        // TallyMenu.cachedDeathData; the break stops after one. If no banner accepts, the holder
        // stays empty.
        for (int i = 0; i < TallyMenu.deathBanners.Length; i++)
        {
            if (TallyMenu.deathBanners[i].CanShow(TallyMenu.cachedDeathData))
            {
                GameObject o = GameObject.Instantiate(Resources.Load<GameObject>(
                    DeathBannerData.basePath + TallyMenu.deathBanners[i].resource),
                    deathBannerHolder
                    );
                DeathBanner banner = o.GetComponent<DeathBanner>();
                if (banner)
                {
                    banner.SetData(TallyMenu.deathBanners[i]);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Expects dict["data"] to be a list of entry dictionaries in rank order. The local player's
    /// rank is the 0-based index of its entry plus 1.
    /// </summary>
    void RecieveLeague(System.Collections.IDictionary dict, bool init = true)
    {
        System.Collections.IList dlist = (System.Collections.IList)dict["data"];
        // A null list is logged and the method returns without showing the standings banner.
        if (dlist == null)
        {
            DC.Error("Not a list: " + dlist, DC.Person.All);
            return;
        }

        for (int i = 0; i < dlist.Count; i++)
        {
            DC.Error("Rank: " + dlist[i].ToString(), DC.Person.All);
            System.Collections.IDictionary ddict = (System.Collections.IDictionary)dlist[i];

            // Skips entries that have no ID and matches the rest against the local leaderboard API
            // ID.
            if (ddict.Contains("ID") && Tools_Shared.FastEquals(LeaderBoards.API.ID, ddict["ID"].ToString()))
            {
                // The entry at index 2, the third in the list, gives rank 3.
                int rank = i + 1;

                if (init)
                {
                    cachedRank = rank;
                }
                else
                {
                    // Adds the computed rank only when the entry has none, so LeagueBanner's Rank
                    // lookup finds a value on this path.
                    if (!ddict.Contains("Rank"))
                        ddict.Add("Rank", rank);

                    LeagueBanner.cachedData = ddict;
                    GameObject o = GameObject.Instantiate(Resources.Load<GameObject>(
                        TallyBannerData.basePath + "LongBanners/1L_" + LeagueBanner.resource),
                        leagueBannerHolder
                        );
                    TallyBanner banner = o.GetComponent<TallyBanner>();
                    if (banner)
                    {
                        banner.LoadInData(LeagueBanner);
                    }
                }
                
                // Stops at the first matching ID. If no entry matches, nothing is recorded or
                // shown.
                break;
            }
        }
    }

    /// <summary>
    /// Same effect as OnGainFocus: it reactivates every non-null entry.
    /// </summary>
    void OnSafeFocus()
    {
        for (int i = 0; i < ShutOffOnFocusLoss.Length; i++)
        {
            if (ShutOffOnFocusLoss[i] != null)
            {
                ShutOffOnFocusLoss[i].gameObject.SetActive(true);
            }
        }
    }
    void OnGainFocus()
    {
        for (int i = 0; i < ShutOffOnFocusLoss.Length; i++)
        {
            if (ShutOffOnFocusLoss[i] != null)
            {
                ShutOffOnFocusLoss[i].gameObject.SetActive(true);
            }
        }
    }
    /// <summary>
    /// CanvasController sends this when another screen opens over this one without replacing it.
    /// Null entries are skipped.
    /// </summary>
    void OnLoseFocus()
    {
        for (int i = 0; i < ShutOffOnFocusLoss.Length; i++)
        {
            if (ShutOffOnFocusLoss[i] != null)
            {
                ShutOffOnFocusLoss[i].gameObject.SetActive(false);
            }
        }
    }

    void Update()
    {

    }

    /// <summary>
    /// Overlays Settings with Source TallyMulti, so this screen stays on the stack beneath it, and
    /// then deactivates itself.
    /// </summary>
    public void OpenSettings()
    {
        CanvasController.self.OverlayScreen("Settings", new EasyDictionary().Add("Source", "TallyMulti"));
        gameObject.SetActive(false);
    }

    public void OpenLeaderboards()
    {
        DC.Log("Open leaderboards screen?", DC.Person.All, "UI");
        CanvasController.self.OverlayScreen("Pop15_Leaderboards", new EasyDictionary().Add("Source", "TallyMulti"));
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Requests a share image; ShareSuccessful receives the texture.
    /// </summary>
    public void ShareButton()
    {
        ShareImageSetup.CreateShareImage(1, 0, ShareSuccessful);
    }
    /// <summary>
    /// Opens the post popup with the image and a message built from the death copy string, filling
    /// {0} with the shown score text and {1} with the saved best.
    /// </summary>
    void ShareSuccessful(Texture2D tex)
    {
        CanvasController.self.OpenPopup("Pop10_Post",
            new EasyDictionary()
            .Add("Tex2D", tex)
            .Add("MessageCopy",
                string.Format(Localization.Manager.Get(ShareImageSetup.deathCopyLocID),
                scoreText.text,
                SaveData.HighScore
                )));
    }

    /// <summary>
    /// Replaces the top screen with the Loading screen and passes it Animate true and Scene Main.
    /// </summary>
    public void Reset()
    {
        CanvasController.self.OpenScreen("Loading",
            new EasyDictionary()
            .Add("Animate", true)
            .Add("Scene", "Main"));
    }
}
