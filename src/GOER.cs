/*
 * Refers to a Resources asset by GUID and resource path and loads it on request. The first loaded
 * object is cached, so later loads answer at once from the cache. Loads go through Resources.Load
 * when instant and through AsyncLoader otherwise, and both deliver the object by filling and
 * invoking an Args wrapper. SetReference points the reference at a new object and raises
 * OnSetNewObject. ForceSerialize and ForceDeserialize store only the GUID and the path.
 */
using System;
using System.Collections;
using UnityEngine;

[Serializable]
public class GOER
{
    public class Args<T> where T : UnityEngine.Object
    {
        private OnLoadGOER<T> onload;

        public T LoadedObject;

        public Args(OnLoadGOER<T> onload)
        {
            this.onload = onload;
        }

        /// <summary>
        /// Stores the object before the callback runs, so the handler reads it from
        /// args.LoadedObject.
        /// </summary>
        public void Invoke(T O)
        {
            LoadedObject = O;
            if (onload != null)
            {
                onload.Invoke(this);
            }
        }
    }

    public delegate void OnLoadGOER<T>(Args<T> args) where T : UnityEngine.Object;

    public string ResourceGUID = string.Empty;

    public string ResourcePath = string.Empty;

    /// <summary>
    /// Emptiness depends on the GUID alone, not on the path.
    /// </summary>
    public bool Empty => string.IsNullOrEmpty(ResourceGUID);

    public UnityEngine.Object _LoadedObject { get; private set; }

    public event Action<UnityEngine.Object> OnSetNewObject;

    [Obsolete("Use the new Args Method, this generates a lot of trash")]
    public void LoadObject(Action<UnityEngine.Object> OnLoad, bool instant = false)
    {
        LoadObject(new Args<UnityEngine.Object>(delegate (Args<UnityEngine.Object> a)
        {
            if (OnLoad != null)
            {
                OnLoad(a.LoadedObject);
            }
        }), instant);
    }

    public void LoadObject<T>(Args<T> LoadArgs, bool instant = false) where T : UnityEngine.Object
    {
        LoadObject(LoadArgs, true, instant);
    }

    private void LoadObject<T>(Args<T> LoadArgs, bool SetCache, bool instant) where T : UnityEngine.Object
    {
        // A cached object is handed over synchronously, even when instant is false.
        if (SetCache && _LoadedObject != null)
        {
            LoadArgs.Invoke((T)_LoadedObject);
        }
        else
        {
            ResourceLoad(LoadArgs, SetCache, instant);
        }
    }

    private void ResourceLoad<T>(Args<T> LoadArgs, bool SetCache, bool instant) where T : UnityEngine.Object
    {
        if (instant)
        {
            UnityEngine.Object @object = Resources.Load<UnityEngine.Object>(ResourcePath);
            if (SetCache)
            {
                _LoadedObject = @object;
            }
            // A resource of another type at this path makes this cast throw.
            LoadArgs.Invoke((T)@object);
        }
        else
        {
            AsyncLoader.Load(ResourcePath, delegate (T go)
            {
                if (SetCache)
                {
                    _LoadedObject = go;
                }
                LoadArgs.Invoke(go);
            });
        }
    }

    public bool SetReference(UnityEngine.Object go)
    {
        // Returns false and raises nothing when the object is unchanged and both identifiers are
        // already filled.
        if (_LoadedObject == go && !string.IsNullOrEmpty(ResourcePath) && !string.IsNullOrEmpty(ResourceGUID))
        {
            return false;
        }
        _LoadedObject = go;
        Tools_Shared.GetIdAndPath(go, out ResourceGUID, out ResourcePath);
        if (this.OnSetNewObject != null)
        {
            this.OnSetNewObject(go);
        }
        return true;
    }

    public IDictionary ForceSerialize()
    {
        return new Hashtable
        {
            { "GUID", ResourceGUID },
            { "Path", ResourcePath }
        };
    }

    public static GOER ForceDeserialize(IDictionary data)
    {
        GOER goer = new GOER();
        // Null data yields a GOER with an empty GUID and an empty path.
        if (data == null)
        {
            return goer;
        }
        if (data.Contains("GUID") && data["GUID"] != null)
        {
            goer.ResourceGUID = data["GUID"].ToString();
        }
        if (data.Contains("Path") && data["Path"] != null)
        {
            goer.ResourcePath = data["Path"].ToString();
        }
        return goer;
    }
}
