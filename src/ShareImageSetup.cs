/*
 * Builds a portrait share card offscreen and renders it to a texture. CreateShareImage spawns the
 * prefab 200 units above the main camera and calls Setup. Setup sets the canvas scaling mode from
 * the screen aspect, fills two distinct random headers and a random footer, and fills the card by
 * type: 0 shows a posed character model, 1 shows the screenshot InGameScreenshot left in
 * cachedScreenshot. ScreenshotCoroutine then waits two frames, renders renderCam through
 * TakeScreenshot, hands the texture to the callback and destroys the object.
 */
using Localization;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ShareImageSetup : MonoBehaviour
{

    /// <summary>
    /// Written by InGameScreenshot and read by type 1 in Setup, so it must be filled before such a
    /// share image is requested.
    /// </summary>
    public static Texture2D cachedScreenshot;

    public Camera renderCam;
    public Canvas renderCanv;
    public RectTransform characterPrefabHolder;
    public RectTransform charSelectBG;
    public TextMeshProUGUI headline;
    public TextMeshProUGUI headerL, headerR, footer;
    /// <summary>
    /// Pixel size of the render in TakeScreenshot, with each component cast to int.
    /// </summary>
    public Vector2 targetSize = new Vector2(9.0f, 16.0f);
    static string resourcePath = "UI/Misc/ShareImageSetup";
    public static string imageFile = "Shareable.png";
    public static string characterLineLocID = "ShareCharacter";
    public static string deathCopyLocID = "ShareDeathCopy";
    public string animStateToSnap = "Moving";
    /// <summary>
    /// Normalized time within animStateToSnap at which the character's animator is frozen; 0.5 is
    /// halfway through the state.
    /// </summary>
    public float animFrameToSnap = 0.5f;

    public static string[] deathlineLocIDs = new string[]
    {
        "ShareDeath01",
        "ShareDeath02",
        "ShareDeath03",
        "ShareDeath04",
        "ShareDeath05",
        "ShareDeath06",
        "ShareDeath07"
    };

    public static string[] headerLocIDs = new string[]
    {
        "ShareHeader01",
        "ShareHeader02",
        "ShareHeader03",
        "ShareHeader04",
        "ShareHeader05",
        "ShareHeader06",
        "ShareHeader07",
        "ShareHeader08",
        "ShareHeader09",
    };

    public static string[] footerLocIDs = new string[]
    {
        "ShareFooter01",
        "ShareFooter02",
        "ShareFooter03",
        "ShareFooter04",
        "ShareFooter05",
        "ShareFooter06",
        "ShareFooter07",
        "ShareFooter08",
        "ShareFooter09"
    };

    public static void CreateShareImage (int type, int characterIndex, UnityAction<Texture2D> successCallback)
    {

        ShareImageSetup sio = Instantiate(Resources.Load<GameObject>(resourcePath), Camera.main.transform.position + Vector3.up * 200, Quaternion.identity).GetComponent<ShareImageSetup>();
        sio.Setup (type, characterIndex, successCallback);
    }

    void Setup (int type, int characterIndex, UnityAction<Texture2D> successCallback)
    {

        float cSMag = renderCanv.transform.lossyScale.magnitude;

        float w = targetSize.x / targetSize.y;
        float d = (float)Screen.width / (float)Screen.height;
        float s = d / w;

        // Landscape or square screens (width/height at least 1) use Expand, and portrait ones use
        // Shrink; for example, 1920x1080 gives 1.78 and Expand. ForceUpdateCanvases below applies
        // the new mode at once.
        if (d >= 1.0f)
        {
            renderCanv.GetComponent<CanvasScaler>().screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
        }
        else
        {
            renderCanv.GetComponent<CanvasScaler>().screenMatchMode = CanvasScaler.ScreenMatchMode.Shrink;
        }

        Canvas.ForceUpdateCanvases();

        float mag = renderCanv.transform.lossyScale.magnitude;

        int rando = Generator.Range(0, headerLocIDs.Length);
        headerL.text = Manager.Get(headerLocIDs[rando]);

        // When Generator.Range excludes its upper bound, this offsets the first pick by 1 to n-1,
        // so the right header never repeats the left. With 9 headers, a left pick of 7 and a draw
        // of 3 give (7+3+1)%9 = 2.
        rando = (rando + Generator.Range(0, headerLocIDs.Length - 1) + 1) % headerLocIDs.Length;

        headerR.text = Manager.Get(headerLocIDs[rando]);
        footer.text = Manager.Get(footerLocIDs[Generator.Range(0, footerLocIDs.Length)]);

        charSelectBG.gameObject.SetActive(true);

        // Types other than 0 and 1 leave the headline as it is in the prefab and still render.
        switch (type)
        {
            case 0:
                headline.text = string.Format(Manager.Get(characterLineLocID), CharacterManager.allCharacters[characterIndex].LocalizedName);
                // The model is spawned under characterPrefabHolder and frozen at a fixed animation
                // frame with speed 0, so the render shows a still pose.
                GameObject charVis = Instantiate(CharacterManager.allCharacters[characterIndex].GetResource(), characterPrefabHolder);

                Animator anim = charVis.GetComponentInChildren<Animator>();
                if (anim)
                {
                    anim.Play(animStateToSnap, 0, animFrameToSnap);
                    anim.speed = 0.0f;
                }

                charVis.transform.localScale *= CharacterManager.allCharacters[characterIndex].uiScaler;

                MultiModelSwapper skins = charVis.GetComponentInChildren<MultiModelSwapper>();
                if (skins)
                {
                    skins.ForceSwap();
                }

                MaterialController materialController = MaterialController.CreateAndLink(charVis, 3001);
                materialController.EnableKeyword("LOCAL_NORMAL");
                materialController.RevertMaterial();

                EffectsController ec = charVis.GetComponentInChildren<EffectsController>(true);
                if (ec)
                {
                    ec.Disable(true);
                }

                break;
            case 1:

                headline.text = Manager.Get(deathlineLocIDs[Generator.Range(0, deathlineLocIDs.Length)]);

                Image ssShowCase = charSelectBG.GetComponent<Image>();
                if (ssShowCase)
                {
                    // Applies the existing sprite's rect to the cached screenshot, so that rect
                    // has to lie within the screenshot's size; the pivot is the centre.
                    ssShowCase.sprite = Sprite.Create(cachedScreenshot, ssShowCase.sprite.rect, Vector2.one / 2.0f);
                }

                break;

        }

        StartCoroutine(ScreenshotCoroutine(successCallback));
    }

    IEnumerator ScreenshotCoroutine (UnityAction<Texture2D> successCallback)
    {

        // Two frames pass before rendering, giving the newly spawned model, the frozen pose and
        // the canvas layout time to update.
        yield return null;
        yield return null;

        Texture2D image = TakeScreenshot();

        // The object is destroyed whether or not the callback runs; the receiver keeps the
        // texture.
        if (image != null && successCallback != null)
        {
            successCallback.Invoke(image);
        }

        Destroy(gameObject);
    }

    /// <summary>
    /// ReadPixels reads from RenderTexture.active, so rt is made both active and the camera's
    /// target before rendering. Both are restored afterwards and rt is released, leaving only the
    /// returned Texture2D.
    /// </summary>
    Texture2D TakeScreenshot ()
    {
        RenderTexture rt = RenderTexture.GetTemporary((int)targetSize.x, (int)targetSize.y);
        rt.anisoLevel = 0;
        rt.antiAliasing = 2;
        rt.autoGenerateMips = false;
        rt.depth = 32;
        rt.Create();
        RenderTexture currentRT = RenderTexture.active;
        RenderTexture currentCamRT = renderCam.targetTexture;
        RenderTexture.active = rt;
        renderCam.targetTexture = rt;

        renderCam.Render();

        Texture2D image = new Texture2D(rt.width, rt.height);
        image.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        image.Apply();

        RenderTexture.active = currentRT;
        renderCam.targetTexture = currentCamRT;
        RenderTexture.ReleaseTemporary(rt);

        return image;
    }

    void Update ()
    {

    }
}
