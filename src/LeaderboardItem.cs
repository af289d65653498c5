/*
 * Fills one leaderboard row from a dictionary entry: name, score, rank text, a tournament rank
 * icon and, for Facebook entries, a profile picture. The picture arrives asynchronously through
 * DownloadedTexture. The texture is kept so that OnDestroy can destroy it along with the row.
 */
using Facebook.Unity;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LeaderboardItem : MonoBehaviour
{
    public TextMeshProUGUI Name, Score, Rank;
    public Image RankImage, Background;
    public Image ProfilePicFallback;
    public RawImage ProfilePic;
    public Sprite FallbackRankImage;

    public Sprite[] RankIcons = new Sprite[0];

    Texture ToDestory;

    public void FillData(IDictionary data, int fallbackRank, LeaderBoardRequester.RequestType type)
    {
        if (data == null)
            return;
        if (Background)
        {
            // Only odd rows draw a background, which gives alternating stripes.
            Background.enabled = (fallbackRank % 2 == 0) ? false : true;
        }
        Debug.Log(MiniJSON_LBF.Json.Serialize(data));
        if (Name)
        {
            // Name precedence is an explicit Name, then "You" when the ID matches the current API
            // user, then "Player" plus SIM, and otherwise "Unknown".
            if (data.Contains("Name"))
            {
                Name.text = data["Name"].ToString();
            }
            else if (data.Contains("ID") && LeaderBoards.API.ID.FastEquals(data["ID"].ToString()))
            {
                Name.text = "You";

            }
            else if (data.Contains("SIM"))
            {
                Name.text = "Player " + data["SIM"].ToString();
            }
            else
                Name.text = "Unknown";
        }

        if (Score && data.Contains("Score"))
        {
            Score.text = data["Score"].ToString();
        }

        // The server's Rank is 1-based and is turned into the 0-based r used for icons; without
        // it, the 0-based fallbackRank is shown plus one. With no Rank text component, r stays
        // fallbackRank.
        int r = fallbackRank;
        if (Rank)
        {
            if (data.Contains("Rank"))
            {
                r = int.Parse(data["Rank"].ToString());
                Rank.text = r.ToString();
                r--;
            }
            else
            {
                Rank.text = (fallbackRank + 1).ToString();
            }
        }

        if (RankImage)
        {
            // In tournaments the top three 0-based ranks get their own icons, ranks 3 to 24 share
            // RankIcons[3], and the rest hide the image, so RankIcons needs at least four sprites.
            if (type == LeaderBoardRequester.RequestType.Tournament)
            {
                if (r < 3)
                {
                    RankImage.sprite = RankIcons[r];
                }
                else if (r < 25)
                {
                    RankImage.sprite = RankIcons[3];
                }
                else
                {
                    RankImage.enabled = false;
                }
            }
            else
            {
                RankImage.enabled = false;
            }
        }

        // The fallback picture shows until a downloaded one replaces it.
        ProfilePicFallback.gameObject.SetActive(true);

        if (data.Contains("SID") && data.Contains("Type"))
        {
            int t = int.Parse(data["Type"].ToString());
            if (t == (int)LeaderBoards.SID_SurType.Facebook)
            {
                Facebook_Ramp.GetPicture(new Facebook_Ramp.FacebookProfilePicArgs(data["SID"].ToString(), DownloadedTexture));
            }
        }
    }

    void DownloadedTexture(SocialCallbackArgs e)
    {
        Facebook_Ramp.FacebookProfilePicArgs args = (Facebook_Ramp.FacebookProfilePicArgs)e;
        Texture t = args.texture;

        if (t)
        {
            // this != null uses Unity's destroyed-object check. If the row was destroyed during
            // the download, the texture is destroyed here instead of being kept.
            if (this != null && gameObject != null)
            {
                ToDestory = t;
                if (ToDestory && ProfilePic)
                {
                    ProfilePic.gameObject.SetActive(true);
                    ProfilePic.texture = ToDestory;
                    ProfilePicFallback.gameObject.SetActive(false);
                }
            }
            else
            {
                Destroy(args.texture);
            }
        }
    }

    private void OnDestroy()
    {

        if (ToDestory != null)
            Destroy(ToDestory);
    }
}
