/*
 * Captures a one-off in-game screenshot for sharing. DoScreenShot spawns a prefab at the player's
 * position and runs ScreenshotCoroutine on the new instance. The coroutine switches off every
 * camera in the prefab's setups and turns on one randomly chosen camera from the requested setup.
 * It can wait a random delay, then renders that camera into a temporary render texture and copies
 * the pixels into a Texture2D. The result is handed over through the static
 * ShareImageSetup.cachedScreenshot, and the spawned object then destroys itself.
 */
using System.Collections;
using UnityEngine;

public class InGameScreenshot : MonoBehaviour
{

    [System.Serializable]
    public class CameraAngleCollection
    {
        public string tag;
        public Camera[] cameraAngles;
        public float delayMin;
        public float delayMax;
    }

    public Vector2 cameraDimensions = new Vector2(839.0f, 517.0f);
    /// <summary>
    /// The initializers give these three setups no cameras, so unless the prefab fills
    /// cameraAngles, ScreenshotCoroutine stops at its empty-collection check. The setup argument of
    /// DoScreenShot indexes this array, so 1 picks "FallDeath".
    /// </summary>
    public CameraAngleCollection[] screenshotSetups = new CameraAngleCollection[]
        {
        new CameraAngleCollection() { tag = "BoomDeath", delayMin = 0.45f, delayMax = 0.55f },
        new CameraAngleCollection() { tag = "FallDeath", delayMin = 0.05f, delayMax = 0.1f },
        new CameraAngleCollection() { tag = "DefaultDeath", delayMin = 0.05f, delayMax = 0.1f }
        };

    /// <summary>
    /// Deactivates every camera of every setup so that only the one chosen afterwards is on; setups
    /// whose camera array is null are skipped.
    /// </summary>
    void Init ()
    {
        if (screenshotSetups != null)
        {
            for (int i = 0; i < screenshotSetups.Length; i++)
            {
                if (screenshotSetups[i].cameraAngles == null) { continue; }
                for (int j = 0; j < screenshotSetups[i].cameraAngles.Length; j++)
                {
                    screenshotSetups[i].cameraAngles[j].gameObject.SetActive(false);
                }
            }
        }
    }

    public static void DoScreenShot (IHavePlayer p, int setup, bool delay = true, string resourcePath = "UI/Misc/ScreenshotSetup")
    {
        InGameScreenshot ss = Instantiate(Resources.Load<GameObject>(resourcePath), p.transform.position, Quaternion.identity).GetComponent<InGameScreenshot>();
        ss.StartCoroutine(ss.ScreenshotCoroutine(setup, delay));
    }

    IEnumerator ScreenshotCoroutine (int index, bool delay)
    {

        if (index >= screenshotSetups.Length)
        {
            DC.Error($"index greater than setups? index: {index}; setups: {screenshotSetups.Length}", DC.Person.All, "UI");
            yield break;
        }

        CameraAngleCollection cac = screenshotSetups[index];

        if (cac.cameraAngles == null || cac.cameraAngles.Length == 0)
        {
            DC.Error("Chosen collection has no camera angles: " + cac.tag, DC.Person.All, "UI");
            yield break;
        }

        Init();

        Camera cam = cac.cameraAngles[Generator.Range(0, cac.cameraAngles.Length)];

        cam.gameObject.SetActive(true);

        if (delay)
        {
            yield return new WaitForSeconds(Generator.Range(cac.delayMin, cac.delayMax));
        }

        RenderTexture rt = RenderTexture.GetTemporary((int)cameraDimensions.x, (int)cameraDimensions.y);
        rt.anisoLevel = 0;
        rt.antiAliasing = 2;
        rt.autoGenerateMips = false;
        rt.depth = 32;
        rt.Create();
        // ReadPixels copies from RenderTexture.active, so rt is made active before rendering; the
        // previous active texture and camera target are saved here and restored after the copy.
        RenderTexture currentRT = RenderTexture.active;
        RenderTexture currentCamRT = cam.targetTexture;
        RenderTexture.active = rt;
        cam.targetTexture = rt;

        cam.Render();

        Texture2D image = new Texture2D(rt.width, rt.height);
        image.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        image.Apply();

        RenderTexture.active = currentRT;
        cam.targetTexture = currentCamRT;
        RenderTexture.ReleaseTemporary(rt);

        ShareImageSetup.cachedScreenshot = image;

        Destroy(gameObject);

    }

}
