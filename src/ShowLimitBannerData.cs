/*
 * Limits how often a tally banner shows: each Init counts a round, and each OnShow resets that
 * count and adds one to the show total.
 */
using UnityEngine;
using UnityEngine.Events;

public class ShowLimitBannerData : TallyBannerData {
    private int roundsSinceShow = 0;
    private int roundsShown = 0;
    public int roundsTilCycle = 3;
    public int roundsToCycle = 3;

    public ShowLimitBannerData() {
        Init = (TallyBannerData tb) => { roundsSinceShow++; };
        OnShow = (TallyBanner tb) => { roundsSinceShow = 0; roundsShown++; };
    }

    /// <summary>
    /// The counting handlers are added first, so they run before the override delegates.
    /// </summary>
    public ShowLimitBannerData(UnityAction<TallyBannerData> overrideInit, UnityAction<TallyBanner> overrideShow) {
        Init = (TallyBannerData tb) => { roundsSinceShow++; };
        Init += overrideInit;
        OnShow = (TallyBanner tb) => { roundsSinceShow = 0; roundsShown++; };
        OnShow += overrideShow;
    }

    public bool ReadyToShow {
        // The banner shows freely until it has shown roundsTilCycle times. After that, it needs
        // roundsToCycle Init rounds without a show; with the defaults, that is three shows, then
        // three rounds between each later show.
        get { return (roundsShown < roundsTilCycle) ? true : roundsSinceShow >= roundsToCycle; }
    }

    public void Reset() {
        roundsSinceShow = 0;
        roundsShown = 0;
    }
}
