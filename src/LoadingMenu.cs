/*
 * Drives the loading screen between scenes. Open installs a single-player event broadcaster and
 * decides whether to play the animation. With a "Scene" option it loads that scene after half a
 * second. With no scene it waits for the game's loading stages and then opens the main menu. Both
 * coroutines run on CanvasController's object, so disabling this one doesn't stop them.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

using System.Collections;

public class LoadingMenu : MonoBehaviour
{
    /// <summary>
    /// True only until the first Open. The first open always animates; later ones animate only when
    /// "Animate" is true.
    /// </summary>
    static bool firstOpen = true;

    public CanvasGroup alpha;
    public Animator anim;

    public float fadeTime = 1.0f;

    string Scene = string.Empty;

    /// <summary>
    /// Records which wait FadeOut has reached, from 0 to 9.
    /// </summary>
    static int state;

    void Open(EasyDictionary dict = null)
    {
        // Set Broadcaster
        EventBroadcaster.active = new EventBroadcaster.SinglePlayerBroadcaster();

        if(!firstOpen)
        {
            if (dict == null || !dict.Get("Animate", false))
            {
                anim.enabled = false;
            }
            else
            {
                anim.enabled = true;
                // Rebind resets the animator so the animation starts from the beginning.
                anim.Rebind();
            }                
        }
        else
        {
            anim.enabled = true;
            anim.Rebind();
        }

        Scene = dict != null ? dict.Get<string>("Scene", string.Empty) : string.Empty;

        if(Scene != string.Empty)
        {
            CanvasController.self.StartCoroutine(FadeIn());
        }
        else
        {
            CanvasController.self.StartCoroutine(FadeOut());
        }


        firstOpen = false;
    }

    /// <summary>
    /// Starts the wait-then-open-main-menu sequence without going through Open.
    /// </summary>
    public void OnGameLoaded()
    {
        CanvasController.self.StartCoroutine(FadeOut());
    }

    IEnumerator FadeIn()
    {
        DC.Log("Fading in", DC.Person.All, "UI");


        yield return new WaitForSeconds(0.5F);

        // Scene is read after the delay, so an Open during that half second changes what loads.
        if(Scene != string.Empty)
        {
            SceneManager.LoadScene(Scene);
            AsyncLoader.Clear();
        }
    }

    IEnumerator FadeOut()
    {
        DC.Log("Fading out", DC.Person.All, "UI");
        
        state = 0;
        // Each wait checks once per frame, in order: the generator exists, its loaders reach 0,
        // async loading ends, the COR loop ends, async loading ends again, and the AI manager
        // exists and is initialized. Only then does the main menu open.
        while(Generator.active == null)
        {
            yield return 0;
        }

        state = 1;
        yield return 0;

        state = 2;
        DC.Log("Waiting for Generator...");
        while (Generator.active.Loaders > 0)
        {
            yield return 0;
        }

        state = 3;
        DC.Log("Waiting for PrefabHolders...");
        while (AsyncLoader.IsLoading)
        {
            yield return 0;
        }

        state = 4;
        DC.Log("Waiting for COR...");
        IEnumerator COR = Cor_Handle.WaitForCorLoop();
        // Steps the returned enumerator by hand, one step per frame, whatever each step yields.
        while(COR.MoveNext())
        {
            yield return 0;
        }

        state = 5;
        yield return 0;

        state = 6;
        DC.Log("Waiting for Resources...");
        // Async loading is checked again after the COR stage.
        while (AsyncLoader.IsLoading)
        {
            yield return 0;
        }

        #region Finishing Touches

        state = 7;
        DC.Log("Waiting for AI...");
        while (!AIManager.instance)
        {
            yield return 0;
        }

        state = 8;
        while (!AIManager.instance.Initalized)
        {
            yield return 0;
        }

        state = 9;
        CanvasController.self.OpenScreen("MainMenu", null, true);
        #endregion

        yield break;
    }
}
