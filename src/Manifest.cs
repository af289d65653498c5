/*
 * Keeps a JSON key/value manifest. On first use it loads the copy cached in SaveData, hands it to
 * subscribers, then downloads a fresh one. Subscribers get the current manifest when they
 * subscribe, and again each time the download ends: the new data on success, or the cached data on
 * failure. A successful download replaces the stored copy in SaveData.
 */
using System.Collections;
using UnityEngine;
using MiniJSON_LBF;

public static class Manifest
{
    static string ManifestURL = "https://manifests.example/Manifests/{0}.txt?p="; //use string.format, and include the parameter "{0}" as the version number, so we only load down the version we actually want
    private static int ManifestVersion = 0; //purely for load size optimization. static version, you must repush for this to update.
    static IDictionary ReadManifest = null;
    private static bool IsInit = false;

    static void Init()
    {
        // Runs only once, because the flag is set before any work is done.
        if (IsInit) return;
        IsInit = true;

        IDictionary store = Json.Deserialize(SaveData.Manifest) as IDictionary;
        if (store == null)
        {
            DC.Error("Unable to read Manifest from SaveData", DC.Person.All, string.Empty, null, false);
            // An unreadable cache leaves an empty Hashtable, so subscribers never get null from
            // this path.
            ReadManifest = new Hashtable();
        }
        else
        {
            ReadManifest = store;
        }
        OnManifestUpdated(ReadManifest);

        Tools_Shared.CoroutinePump.StartCoroutine(DownloadManifest());
    }
    static System.Action<IDictionary> OnManifestUpdated = s => { DC.Log("Manifest Recieved: " + (s != null) + " \n"+ Json.Serialize(s)); };
    public static void SubManifestChanges(System.Action<IDictionary> OnManifestRecieve)
    {
        // Init notifies existing handlers before this one is added, so this handler is called
        // once, directly below, with the current manifest.
        if(!IsInit) Init();
        OnManifestUpdated += OnManifestRecieve;
        OnManifestRecieve(ReadManifest);
    }

    static IEnumerator DownloadManifest()
    {
        // Waits one frame before building the request.
        yield return 0;
        // The {0} placeholder takes ManifestVersion, and the current tick count is appended after
        // p=, so each request URL differs.
        string url = string.Format(ManifestURL + System.DateTime.Now.Ticks, ManifestVersion);
        DC.Log("Downloading Manifest from:" + url);

        WWW www = new WWW(url);
        yield return www;

        if (!string.IsNullOrEmpty(www.error))
        {
            DC.Error("Manifest Error: " + www.error + " using cached version");
            // On failure the cached manifest is sent again, so subscribers still get a callback.
            OnManifestUpdated(ReadManifest);
            yield break;
        }

        var data = Json.Deserialize(www.text) as IDictionary;
        if (data == null)
        {
            DC.Error("Manifest Error: Unable to Convert to Manifest \"" + www.text + "\" using cached version");
            OnManifestUpdated(ReadManifest);
            yield break;
        }
        ReadManifest = data;


        //write to local storage on success
        SaveData.Manifest = www.text;

        OnManifestUpdated(ReadManifest);
    }
}
