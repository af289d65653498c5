/*
 * Shows a share preview and opens the native share sheet. Open needs a texture under "Tex2D" and
 * text under "MessageCopy", otherwise it closes at once. With both present, it shows the texture,
 * remembers the "Source" screen and starts DelayedShare, which waits delayTilPost, saves the
 * texture to a file and shares it with the copy. Close runs DelayedClose, which plays the close
 * animation, then closes this screen and brings back the source screen.
 */
using Localization;
using System.Collections;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SocialPostPopup : MonoBehaviour
{
    public float closeDelay;

    string turnOnOnClose = string.Empty;
    public float delayTilPost = 1.5f;
    public Image frontPage;
    public Animator anim;
        
    /// <summary>
    /// Set only after the share sheet has been requested; Close(true) is ignored until then, while
    /// Close(false) closes at any time.
    /// </summary>
    private bool shareSheetOpened = false;
    /// <summary>
    /// Blocks repeated Close calls while the close animation runs.
    /// </summary>
    private bool closing = false;

    void Open (EasyDictionary dict)
    {
        if (!dict.Has<Texture2D>("Tex2D") || !dict.Has<string>("MessageCopy"))
        {
            Close(false);
            return;
        }

        Texture2D tex2D = dict.Get<Texture2D>("Tex2D");
        string copy = dict.Get<string>("MessageCopy");

        if (dict != null)
        {
            if (dict.Has<string>("Source"))
            {
                turnOnOnClose = dict.Get<string>("Source");
            }
            else
            {
                turnOnOnClose = string.Empty;
            }
        }

        frontPage.sprite = Sprite.Create(tex2D, new Rect(0, 0, tex2D.width, tex2D.height), Vector2.one / 2.0f);

        StartCoroutine(DelayedShare(tex2D, copy));
    }

    IEnumerator DelayedShare (Texture2D tex, string copy)
    {
        shareSheetOpened = false;

        if (delayTilPost > 0.0f)
        {
            yield return new WaitForSeconds(delayTilPost);
        }

        // The same file name is reused, so each share overwrites the previous file in
        // persistentDataPath.
        string filePath = Path.Combine(Application.persistentDataPath, "Screenshot.png");

        DC.Log("Screenshot Success! saving to: " + filePath, DC.Person.All, "UI");
        Rampage_Tools.SaveTextureToFile(tex, filePath);
        DC.Log("Screenshot Saved to: " + filePath, DC.Person.All, "UI");

        new NativeShare()
        .AddFile(filePath)
        .SetSubject("Go Boom!")
        .SetText(copy)
        .Share();

        shareSheetOpened = true;
    }

    IEnumerator DelayedClose ()
    {
        closing = true;
        anim.SetTrigger("Close");
        // Waits closeDelay so the "Close" animation can play before the screen is removed.
        yield return new WaitForSeconds(closeDelay);
        closing = false;

        if (!string.IsNullOrEmpty(turnOnOnClose))
        {
            // With a source, the screen is closed with false and the source is restored as in
            // SettingsMenu.CloseScreen, including TallyMulti's banner value of 4; without one, it
            // is closed with true.
            CanvasController.self.CloseScreen(transform, false);

            switch (turnOnOnClose)
            {
                case "MainMenu":
                    CanvasController.self.OpenScreen(turnOnOnClose, null, true);
                    break;
                case "TallyMulti":
                    GameObject tallyPage = CanvasController.Get(turnOnOnClose);
                    tallyPage.SetActive(true);
                    tallyPage.BroadcastMessage("OnSafeFocus");
                    Animator banners = tallyPage.GetComponentInChildren<Animator>(true);
                    if (banners) { banners.SetInteger(TallyMenu.BannerSelectHash, 4); }
                    break;
                default:
                    GameObject otherScreen = CanvasController.Get(turnOnOnClose);
                    otherScreen.SetActive(true);
                    otherScreen.BroadcastMessage("OnSafeFocus");
                    break;
            }
            
        }
        else
        {
            CanvasController.self.CloseScreen(transform, true);
        }
    }

    public void Close (bool wait)
    {
        if (!closing)
        {
            if (!wait || shareSheetOpened)
            {
                StartCoroutine(DelayedClose());
            }
        }
    }
}
