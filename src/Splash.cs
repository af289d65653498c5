/*
 * Entry screen that starts the game's loading. Open calls DC.Configure and PM.Load. WaitForLoad
 * then imports four item catalogs and the localization data one after another, and finally opens
 * the loading screen for the next scene.
 */
using System.Collections;
using UnityEngine;

public class Splash : MonoBehaviour
{

    /// <summary>
    /// When true, the loading screen is "Loading_Multiplayer" with scene "Arena"; otherwise it is
    /// "Loading" with scene "Main".
    /// </summary>
    public static bool IsServer = false;
    public static int ServerVersion = 2;

    void Open (EasyDictionary dict = null)
    {
        DC.Configure(Tools_Shared.CoroutinePump, "GoBoom", "https://webservice.example/errors/SendErrorReport.php");
        PM.Load();

        StartCoroutine(WaitForLoad());
    }

    IEnumerator WaitForLoad ()
    {

        IEnumerator wait = ItemCatalog.Catalog<Rubble_Item>.GetInstance("Rubble").Import(true);
        // Each enumerator is stepped by hand, one step per frame, so the imports run strictly in
        // order; whatever the steps yield is discarded.
        while (wait.MoveNext()) { yield return 0; }

        wait = ItemCatalog.Catalog<Rampage_PalletItem>.GetInstance("RPI").Import(true);
        while (wait.MoveNext()) { yield return 0; }

        wait = ItemCatalog.Catalog<AudioItem>.GetInstance("Audio").Import(true);
        while (wait.MoveNext()) { yield return 0; }

        wait = ItemCatalog.Catalog<ShardHandle.Definition>.GetInstance("Shards").Import(true);
        while (wait.MoveNext()) { yield return 0; }

        wait = Localization.Manager.Init(false);
        while (wait.MoveNext()) { yield return 0; }

        Debug.Log("Loading Next Scene");
        if (IsServer)
        {
            CanvasController.self.OpenScreen("Loading_Multiplayer", new EasyDictionary().Add("Animate", true).Add("Scene", "Arena"), true);
        }
        else
        {
            CanvasController.self.OpenScreen("Loading", new EasyDictionary().Add("Animate", true).Add("Scene", "Main"), true);
        }
    }
}
