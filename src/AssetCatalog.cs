/*
 * Reads a JSON list of asset definitions from Resources, loads each asset they point to, and then
 * spawns those assets by a label that ignores case. Initialize is a coroutine that runs only once.
 * InitializeInstant drains it on the spot, and every lookup calls InitializeInstant if loading has
 * not finished. Instantiate either builds an object with an AudioSource for an audio clip, or
 * takes an object from AssetCatalogPool or clones the prefab. It then sets the layer, starts a
 * lifetime coroutine and raises events. When the lifetime ends, TryPool finds the definition again
 * through the object's name, so the name set at spawn must not change.
 */
using System.Collections;
using System.Collections.Generic;
using MiniJSON_LBF;
using static Tools_Shared;
using UnityEngine;
using UnityEngine.Events;

public class AssetCatalogProgressEvent
{
    /// <summary>
    /// Null for the whole-catalog start and end events; set to the asset being loaded for the
    /// per-asset events.
    /// </summary>
    public AssetCatalogDefinition target;
    public float progress;
}

public class AssetCatalogDefinitionEvent
{
    public AssetCatalogDefinition target;
}

public static class AssetCatalog
{
    public delegate void AssetCatalogProgressEventListener(AssetCatalogProgressEvent e);

    /// <summary>
    /// Each event starts with an empty handler, so it can be raised without a null check even when
    /// nobody subscribes.
    /// </summary>
    public static event AssetCatalogProgressEventListener OnProgressStart = e => { };
    public static event AssetCatalogProgressEventListener OnProgress = e => { };
    public static event AssetCatalogProgressEventListener OnProgressEnd = e => { };
    public static event AssetCatalogProgressEventListener OnAssetProgressStart = e => { };
    public static event AssetCatalogProgressEventListener OnAssetProgress = e => { };
    public static event AssetCatalogProgressEventListener OnAssetProgressEnd = e => { };
    public static event AssetCatalogDefinitionEventListener OnInstantiated = e => { };
    public static event AssetCatalogDefinitionEventListener OnDestroyed = e => { };

    static List<AssetCatalogDefinition> _definitions = new List<AssetCatalogDefinition>();
    /// <summary>
    /// _isLoading stops a second pass from starting while one is running. _isInitialized becomes
    /// true only after the last asset has been handled.
    /// </summary>
    static bool _isLoading = false;
    static bool _isInitialized = false;

    public delegate void AssetCatalogDefinitionEventListener(AssetCatalogDefinitionEvent e);

    /// <summary>
    /// Used only in the error text of _Read. The load itself goes by the Resources name, which has
    /// no extension.
    /// </summary>
    public static string path = Application.dataPath + "/Resources/AssetCatalogDefintions.txt";
    public static string ResourcesPath = "Assets/Resources/AssetCatalogDefintions.txt";

    /// <summary>
    /// Steps the coroutine through on the caller's stack and throws away what it yields. If an
    /// async Initialize is already running, the coroutine stops at once, so this returns while the
    /// catalog is still not initialized.
    /// </summary>
    public static void InitializeInstant()
    {
        var enumerator = Initialize();
        while (enumerator.MoveNext()) ;
    }

    public static IEnumerator Initialize()
    {
        // After a first successful run the catalog is never read again, so later edits to the
        // definitions file take effect only on a fresh start.
        if (_isLoading || _isInitialized) yield break;
        _isLoading = true;
        _isInitialized = false;
        OnProgressStart(new AssetCatalogProgressEvent() { progress = 0 });
        float progress = 0f;
        _definitions = _Read("AssetCatalogDefintions");
        int index = -1;
        // Each asset gets an equal slice of the bar. With 4 definitions, step is 0.25, and the
        // asset at index 2 reports over the range 0.5 to 0.75. With no definitions the loop body
        // never runs, so the infinite step is never used.
        float step = (1f / _definitions.Count);
        foreach (var definition in _definitions)
        {
            index++;
            var request = Resources.LoadAsync(definition.resourcePath);
            OnAssetProgressStart(new AssetCatalogProgressEvent() { target = definition, progress = 0 });
            yield return new AsyncOperationEO(request, index * step, step);
            // Counts finished assets. After the third of four, OnProgress receives 0.75.
            progress++;
            OnProgress(new AssetCatalogProgressEvent() { target = definition, progress = (progress / _definitions.Count) });
            definition.asset = request.asset;
            // An asset that fails to load stays in the list with no asset attached. Instantiate
            // rejects it later, when someone asks for it.
            if (!definition.asset)
            {
                Debug.LogError(string.Format("Failed to load {0} at path {1}", definition.label, definition.resourcePath));
            }
            OnAssetProgressEnd(new AssetCatalogProgressEvent() { target = definition, progress = 1 });
        }
        OnProgressEnd(new AssetCatalogProgressEvent() { progress = 1 });
        _isInitialized = true;
        _isLoading = false;
    }
    /// <summary>
    /// Returns false only when exactly one definition matches. Both no match and several matches
    /// count as failure.
    /// </summary>
    static bool _IsNullOrDuplicated(string label, List<AssetCatalogDefinition> definitions, bool log = true)
    {
        if (definitions == null || definitions.Count == 0)
        {
            if (log) Debug.LogError(string.Format("A definition with the label \"{0}\" could not be found in the asset pool.", label));
            return true;
        }
        if (definitions.Count != 1)
        {
            if (log) Debug.LogError(string.Format("Multiple definitions with the label \"{0}\" were found in the asset pool.  Update the asset catalog with a unique label to correct this error.", label));
            return true;
        }
        return false;
    }

    public static GameObject Instantiate(string label, float overrideTime = -1)
    {
        return Instantiate(label, null, Vector3.zero, Quaternion.identity, Vector3.one, false, 0, -1, overrideTime);
    }

    public static GameObject Instantiate(string label, Vector3 position, int layer)
    {
        return Instantiate(label, null, position, Quaternion.identity, Vector3.one, false, layer, -1, -1);
    }

    public static GameObject Instantiate(string label, Vector3 position, int layer, float overrideTime)
    {
        return Instantiate(label, null, position, Quaternion.identity, Vector3.one, false, layer, -1, overrideTime);
    }

    public static GameObject Instantiate(string label, Vector3 position, float overrideTime = -1)
    {
        return Instantiate(label, null, position, Quaternion.identity, Vector3.one, false, 0, -1, overrideTime);
    }

    public static GameObject Instantiate(string label, Vector3 position, Quaternion rotation, float overrideTime = -1)
    {
        return Instantiate(label, null, position, rotation, Vector3.one, false, 0, -1, overrideTime);
    }

    public static GameObject Instantiate(string label, Transform parent, int layer, float overrideTime = -1)
    {
        return Instantiate(label, parent, Vector3.zero, Quaternion.identity, Vector3.one, true, layer, -1, overrideTime);
    }

    public static GameObject Instantiate(string label, Vector3 position, Quaternion rotation, Vector3 scale, bool isLocal, int layer, float overrideTime = -1)
    {
        return Instantiate(label, null, position, rotation, scale, isLocal, layer, -1, overrideTime);
    }

    public static GameObject Instantiate(string label, Transform parent, Vector3 position, Quaternion rotation, Vector3 scale, bool isLocal, int layer, float overrideDelay = -1, float overrideTime = -1)
    {
        if (!_isInitialized) InitializeInstant();
        // Labels are compared after ToLower on both sides. A null label here, or a null label in
        // any definition, throws a NullReferenceException.
        var definitions = _definitions.FindAll(x => x.label.ToLower() == label.ToLower());
        if (_IsNullOrDuplicated(label, definitions)) return null;
        AssetCatalogDefinition def = definitions[0];
        if (def.category == AssetCategories.AUDIO_CLIP && (def.asset as AudioClip) == null)
        {
            Debug.LogError(string.Format("A definition labeled {0} was categorized as an AUDIO_CLIP, but the component asset could not be instantiated as such.  Please check the asset catalog to resolve this error.", def.label));
            return null;
        }
        GameObject go = null;
        if (def.category == AssetCategories.AUDIO_CLIP)
        {
            // Sounds are never taken from the pool or parented. The parent, rotation, scale and
            // isLocal arguments are ignored for this branch.
            go = new GameObject();
            go.transform.position = position;
            go.name = label;
            var clip = def.asset as AudioClip;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.mute = false;
            source.playOnAwake = false;
            source.volume = def.volume;
            source.loop = def.loop;
            source.dopplerLevel = 0f;

            // A range of 0 gives a flat 2D sound. Otherwise the sound is full 3D with linear
            // falloff. With a range of 40, it plays at full volume up to 10 units and fades to
            // silence at 40.
            if (def.range == 0)
                source.spatialBlend = 0f;
            else
            {
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.maxDistance = def.range;
                source.minDistance = source.maxDistance / 4;
            }
            // The sound always waits def.delay before playing. overrideDelay changes only the
            // lifetime below, not when the sound starts.
            source.PlayDelayed(def.delay);
        }
        else
        {
            if (def.asset == null)
            {
                Debug.LogError("Asset Catalog could not Instantiate " + def.label + " because there is no asset assossiated to it.");
                return null;
            }
            // The pool is used only in play mode; in the editor every spawn is a fresh clone.
            if (Application.isPlaying)
                go = AssetCatalogPool.GetObject(label);
            if (!go)
            {
                go = Object.Instantiate(def.asset) as GameObject;
            }
            // The name must stay the label, because TryPool resolves the definition by this name.
            // The case may differ from def.label, since the lookup ignores case.
            go.name = label;
            // A null parent leaves the transform's current parent as it is.
            if (parent != null)
                go.transform.parent = parent;
            // Scale is always set as localScale. isLocal decides only whether position and
            // rotation are relative to the parent.
            if (isLocal) // Update localPosition / localRotation
            {
                go.transform.localPosition = position;
                go.transform.localRotation = rotation;
                go.transform.localScale = scale;
            }
            else // Update position / orientation
            {
                go.transform.position = position;
                go.transform.rotation = rotation;
                go.transform.localScale = scale;
            }
        }
        _SetLayerInChildren(go, layer);
        // -1 means "use the definition's value". For example, a delay of 0.5 and a time of 2 give
        // an object that lives for 2.5 seconds. A total of 0 means no lifetime coroutine is
        // started.
        float delay = (overrideDelay != -1f ? overrideDelay : def.delay);
        float life = (overrideTime != -1f ? overrideTime : def.time);
        if ((delay + life) != 0)
            CoroutinePump.StartCoroutine(_LifeCycle(def, go, delay + life));
        else if (def.loggingEnabled)
            Debug.Log(string.Format("Pooled asset {0} will exist until destroyed by another process.", def.label));
        AssetCatalogCallback.ExecuteOn(go);
        OnInstantiated(new AssetCatalogDefinitionEvent() { target = def });
        return go;
    }

    /// <summary>
    /// Returns true only when exactly one definition has this label, and it logs nothing.
    /// </summary>
    public static bool ContainsLabel(string label)
    {
        if (!_isInitialized) InitializeInstant();
        var definitions = _definitions.FindAll(x => x.label.ToLower() == label.ToLower());
        if (_IsNullOrDuplicated(label, definitions, false)) return false;
        return true;
    }

    /// <summary>
    /// Adds Time.deltaTime once per frame until the elapsed time passes the target, then hands the
    /// object to the pool or destroys it. A negative total skips the wait entirely. OnDestroyed is
    /// raised even if something else has already destroyed the object.
    /// </summary>
    static IEnumerator _LifeCycle(AssetCatalogDefinition definition, GameObject child, float time)
    {
        float elapsedTime = 0f;
        float progress = elapsedTime / time;
        while (elapsedTime <= time)
        {
            elapsedTime += Time.deltaTime;
            progress += elapsedTime / time;
            if (definition.loggingEnabled)
                Debug.Log(string.Format("Logging {0}, time remaining {1}", definition.label, time - elapsedTime));
            yield return new WaitForEndOfFrame();
        }
        if (time != 0)
        {
            AttemptPool(child, 0f);
            OnDestroyed(new AssetCatalogDefinitionEvent() { target = definition });
        }
    }

    /// <summary>
    /// A positive delay defers the work to a coroutine. Zero or a negative value acts at once.
    /// </summary>
    public static void AttemptPool(GameObject go, float InSeconds = 0f)
    {
        if (InSeconds > 0)
        {
            CoroutinePump.StartCoroutine(DelayedPool(go, InSeconds));
        }
        else
        {
            TryPool(go);
        }
    }

    static IEnumerator DelayedPool(GameObject go, float seconds)
    {
        yield return new WaitForSeconds(seconds);
        TryPool(go);
    }

    /// <summary>
    /// Attempts to pool the given object.
    /// </summary>
    /// <param name="go">The game object being pooled.</param>
    static void TryPool(GameObject go)
    {
        // Unity's bool check also catches an object that has already been destroyed, so those are
        // ignored.
        if (!go) return;
        string label = go.name;
        var definitions = _definitions.FindAll(x => x.label.ToLower() == label.ToLower());
        // An object whose name no longer matches exactly one label is destroyed instead of pooled.
        if (_IsNullOrDuplicated(label, definitions))
        {
            Object.Destroy(go);
            return;
        }
        var definition = definitions[0];
        if (definition.AllowPool)
            AssetCatalogPool.Pool(label, go);
        else
            Object.Destroy(go);
    }

    /// <summary>
    /// Recursively sets the given layer value to the specified game object and all of it's children.
    /// </summary>
    /// <param name="target">The target game object.</param>
    /// <param name="layer">The layer value to apply.</param>
    static void _SetLayerInChildren(GameObject target, int layer)
    {
        // Walks the whole hierarchy depth-first, so every descendant, not just the direct
        // children, gets the layer.
        if (target == null) return;
        target.layer = layer;
        foreach (Transform child in target.transform)
        {
            if (child == null) continue;
            _SetLayerInChildren(child.gameObject, layer);
        }
    }

    /// <summary>
    /// Takes a Resources name without an extension.
    /// </summary>
    static List<AssetCatalogDefinition> _Read(string resourcePath = "AssetCatalogDefintions")
    {
        var file = Resources.Load(resourcePath) as TextAsset;
        if (!file)
        {
            Debug.LogError(string.Format("Could not read asset catalog definitions from {0}", path));
            return new List<AssetCatalogDefinition>();
        }
        List<AssetCatalogDefinition> items = new List<AssetCatalogDefinition>();
        // Any failure while parsing discards the entries already read and returns an empty list.
        // This includes a top level that is not a list, which makes json null, and any entry that
        // Deserialize cannot handle. Initialize still marks the catalog as loaded, so every label
        // lookup then fails until the program restarts.
        try
        {
            var json = Json.Deserialize(file.text) as List<object>;
            foreach (var entry in json)
            {
                var definition = new AssetCatalogDefinition();
                definition.Deserialize(entry as Dictionary<string, object>);
                items.Add(definition);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError(string.Format("Could not parse asset catalog definitions from {0}: {1}", path, e));
            return new List<AssetCatalogDefinition>();
        }
        return items;
    }
}
