/*
 * Fills a challenge banner: cachedData holds an index into ChallengeManager.Challenges, and the
 * entry's refIndex selects the text to show.
 */
using TMPro;
using UnityEngine;

public class ChallengeBanner : TallyBanner {
    public TextMeshProUGUI noun;
    public TextMeshProUGUI verb;

    public override void LoadInData(TallyBannerData data) {
        // The base call runs first, so any format text it set is replaced below.
        base.LoadInData(data);

        if(data.cachedData == null) {
            return;
        }
        ChallengeRefData crd = ChallengeManager.Challenges[(int)data.cachedData];
        
        // The generated string gets true only when the banner has neither a verb label nor a noun
        // label.
        dynamicText.text = ChallengeManager.allChallengeData[crd.refIndex].GenerateString(verb == null && noun == null);
        if(verb != null) {
            verb.text = ChallengeManager.allChallengeData[crd.refIndex].Verb;
        }
        if(noun != null) {
            noun.text = ChallengeManager.allChallengeData[crd.refIndex].Noun;
        }
    }
}
