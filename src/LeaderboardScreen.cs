/*
 * Shows leaderboard tabs and fills a scrolling list from the selected tab's request. Open points
 * each requester back at this screen and selects the first tab. SelectTab clears the list, shows
 * the loader and starts that tab's request, and OnRequestCompleted drops answers from any tab no
 * longer selected. EndRequest reads the tournament expiry, which Update counts down and
 * NewLeaderboardPopup caches, and then a coroutine adds one row per frame. Close closes the screen
 * and refocuses the screen named by the "Source" option.
 */
using UnityEngine;
using TMPro;

using System;
using System.Collections;
using System.Collections.Generic;

public class LeaderboardScreen : MonoBehaviour
{
    public LeaderBoardRequester[] Requesters;
    public TextMeshProUGUI ExpirationCounter;
    public TextMeshProUGUI CoinCount;

    /// <summary>
    /// The currently selected tab; results from any other requester are ignored.
    /// </summary>
    LeaderBoardRequester ValidRequester;
    /// <summary>
    /// Tournament end in UTC. Awake sets it to now, so the counter reads 0m until a response
    /// supplies "Exp".
    /// </summary>
    DateTime TournExp;

    public Transform Scroller;
    public GameObject Loader;

    /// <summary>
    /// The running FillList. BeginRequest stops it so an older fill cannot add rows to the next
    /// list.
    /// </summary>
    Coroutine ListFiller;

    /// <summary>
    /// Name of the screen to reopen on Close; empty means none.
    /// </summary>
    string turnOnOnClose = string.Empty;

    private void Awake()
    {
        TournExp = TimeZoneInfo.ConvertTimeToUtc(DateTime.Now);
    }


    void Open(EasyDictionary dict = null)
    {
        if (dict != null && dict.Has<string>("Source"))
        {
            turnOnOnClose = dict.Get<string>("Source");
        }
        else
        {
            turnOnOnClose = string.Empty;
        }

        ExpirationCounter.gameObject.SetActive(false);


        for (int i = 0; i < Requesters.Length; ++i)
        {
            Requesters[i].Container = this;
        }

        // SelectTab returns early for the tab already selected, so clearing it forces the first
        // tab to request again.
        if (ValidRequester == Requesters[0]) ValidRequester = null; // reopened on the first tab: ask again
        SelectTab(Requesters[0]);

        CoinCount.text = SaveData.Coins + "<sprite name=RampageFontSprites_5>";
    }

    void Dispose()
    {
        ClearList();
    }

    // Update is called once per frame
    void Update()
    {
        if (ExpirationCounter)
        {
            DateTime Now = TimeZoneInfo.ConvertTimeToUtc(DateTime.Now);

            double exps = (TournExp - Now).TotalSeconds;

            // A tournament that has already ended shows zero instead of a negative time.
            if (exps < 0)
                exps = 0;

            TimeSpan timeLeft = TimeSpan.FromSeconds(exps);

            // Example: 93,780 s shows "1d 2h 3m" and 3,780 s shows "1h 3m"; anything under an hour
            // shows minutes only.
            if (timeLeft.Days > 0)
            {
                ExpirationCounter.text = string.Format(Localization.Manager.Get("Leaderboard_Subhead"), string.Format("{0}d {1}h {2}m", timeLeft.Days, timeLeft.Hours, timeLeft.Minutes));
            }
            else if (timeLeft.Hours > 0)
            {
                ExpirationCounter.text = string.Format(Localization.Manager.Get("Leaderboard_Subhead"), string.Format("{0}h {1}m", timeLeft.Hours, timeLeft.Minutes));
            }
            else
            {
                ExpirationCounter.text = string.Format(Localization.Manager.Get("Leaderboard_Subhead"), string.Format("{0}m", timeLeft.Minutes));
            }
        }
    }


    public void SelectTab(LeaderBoardRequester rq)
    {
        // Reselecting the current tab does nothing, including not requesting again.
        if (ValidRequester == rq)
            return;

        // Check if we should remove the minimizing
        RectTransform targetTransform;
        // The previous tab's bottom offset is reset to 0, and the new tab's is set to -10 so its
        // bottom edge extends 10 units down.
        if (ValidRequester)
        {
            targetTransform = ValidRequester.transform as RectTransform;
            Vector2 offsetMin = targetTransform.offsetMin;
            offsetMin.y = 0;

            targetTransform.offsetMin = offsetMin;
        }

        ValidRequester = rq;

        if(ValidRequester)
        {
            targetTransform = ValidRequester.transform as RectTransform;
            Vector2 offsetMin = targetTransform.offsetMin;
            offsetMin.y = -10;

            targetTransform.offsetMin = offsetMin;
        }
        // End of remove minimizing

        // Start new request
        BeginRequest();
        // The callback can arrive after another tab is chosen, which is why OnRequestCompleted
        // compares against ValidRequester.
        rq.Request(OnRequestCompleted);
    }

    void OnRequestCompleted(IDictionary data, LeaderBoardRequester rq)
    {
        if (rq != ValidRequester)
            return;

        EndRequest(data, rq);
    }

    public void Close()
    {
        CanvasController.self.CloseScreen("Pop15_Leaderboards", true);

        if(!string.IsNullOrEmpty(turnOnOnClose))
        {
            switch (turnOnOnClose)
            {
                case "MainMenu":
                    CanvasController.self.OpenScreen(turnOnOnClose, null, true);
                    break;

                case "TallyMulti":
                    // The tally screen is activated and refocused, and its banner animator integer
                    // is set to 4.
                    GameObject TallyMulti_ = CanvasController.Get(turnOnOnClose);
                    TallyMulti_.SetActive(true);

                    TallyMulti_.BroadcastMessage("OnSafeFocus");
                    Animator anim = TallyMulti_.GetComponentInChildren<Animator>(true);

                    if(anim)
                    {
                        anim.SetInteger(TallyMenu.BannerSelectHash, 4);
                    }
                    break;

                default:
                    // Any other source is looked up by name, activated and sent OnSafeFocus.
                    GameObject generalGO = CanvasController.Get(turnOnOnClose);
                    generalGO.SetActive(true);
                    generalGO.BroadcastMessage("OnSafeFocus");
                    break;
            }
        }
    }

    public void BeginRequest()
    {
        if (ListFiller != null)
            StopCoroutine(ListFiller);

        ClearList();
        Loader.SetActive(true);
    }

    public void EndRequest(IDictionary data, LeaderBoardRequester rq)
    {
        Loader.SetActive(false);

        // With a null response the loader is hidden and the list stays empty.
        if (data == null)
            return;


        if (data.Contains("Exp"))
        {
            ExpirationCounter.gameObject.SetActive(true);
            // Parsed with the current culture. It is passed to the popup so that a changed expiry
            // makes its ShouldShow true.
            TournExp = DateTime.Parse(data["Exp"].ToString());

            NewLeaderboardPopup.UpdateExpDate(TournExp);
        }

        Loader.SetActive(false);
        
        // Unity cannot start a coroutine on an inactive object, so the list is filled only while
        // the screen is shown.
        if (gameObject.activeSelf)
            ListFiller = StartCoroutine(FillList(data, rq));
    }

    void ClearList()
    {
        // Destroy is deferred to the end of the frame, so the rows remain until then.
        for (int i = Scroller.childCount - 1; i >= 0; --i)
        {
            Destroy(Scroller.GetChild(i).gameObject);
        }
    }

    IEnumerator FillList(IDictionary data, LeaderBoardRequester rq)
    {
        // Each row steps 115.5 units downward.
        float Spacing = -(135f - 19.5f); // 19.5f is buffer

        IList ranks = (IList)data["data"];

        if (ranks == null)
            yield break;
        
        RectTransform t = Scroller as RectTransform;
        Vector2 v = new Vector2();

        for (int i = 0; i < ranks.Count; ++i)
        {
            GameObject item = Instantiate(rq.Prefab, Scroller, false);

            // Row i sits at y = -115.5 × i; for example, the third row (i = 2) sits at -231.
            item.transform.localPosition = new Vector3(0, i * Spacing);

            LeaderboardItem lbi = item.GetComponent<LeaderboardItem>();

            if (lbi)
            {
                lbi.FillData(ranks[i] as IDictionary, i, rq._RequestType);
            }

            // The content height grows with each added row; after 3 rows it is 346.5.
            v.y = (i + 1) * -Spacing;
            t.sizeDelta = v;

            // Waits one frame between rows.
            yield return 0;
        }
    }
}
