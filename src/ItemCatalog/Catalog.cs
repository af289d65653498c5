/*
 * Loads a list of T items from a file, with one shared catalog per file path, and looks items up
 * by a multi-part key. Import is a coroutine that reads the file, parses it and builds the item
 * trees, yielding progress values up to 0.8. InstantImport runs the same steps to completion in
 * one call. Every lookup first forces that synchronous import if the catalog is not yet
 * initialised. A lookup resolves the first key part against top-level item names and each further
 * part against the children of the previous match.
 */
using System.Collections;
using System.Collections.Generic;
using static MiniJSON_LBF.Json;
using UnityEngine;

namespace ItemCatalog
{
    public class Catalog<T> : IDependOnFile where T : Item, new()
    {
        private List<T> _Data;

        private bool _IsInit;

        private string _FilePath = "CD";

        /// <summary>
        /// One catalog per file path, shared by every caller of GetInstance with the same T.
        /// </summary>
        private static Dictionary<string, Catalog<T>> Instances = new Dictionary<string, Catalog<T>>();

        public static Catalog<T> GetInstance(string File)
        {
            if (!Instances.ContainsKey(File))
            {
                return CreateInstance(File);
            }
            return Instances[File];
        }

        private static Catalog<T> CreateInstance(string File)
        {
            Catalog<T> catalog = new Catalog<T>();
            catalog._FilePath = File;
            if (Instances.ContainsKey(File))
            {
                Instances[File] = catalog;
            }
            else
            {
                Instances.Add(File, catalog);
            }
            return catalog;
        }

        public List<T> Data
        {
            get
            {
                if (!_IsInit)
                {
                    InstantInit();
                }
                return _Data;
            }
        }

        public void InstantInit()
        {
            if (!_IsInit)
            {
                InstantImport();
            }
        }

        /// <summary>
        /// Drains the coroutine without handing control back to the frame loop, so loading, parsing
        /// and building all finish before this returns. The yielded progress values are discarded.
        /// </summary>
        public void InstantImport()
        {
            IEnumerator enumerator = Import();
            while (enumerator.MoveNext())
            {
            }
        }

        public string FilePath => _FilePath;

        public IEnumerator Import(bool FromSplash = false)
        {
            // Defaults to an empty JSON array for when no text asset is delivered.
            string Data = "[]";
            DC.Log("Begin CD Load", DC.Person.All, "ItemManager", null);
            IEnumerator wait = Tools_Shared.DetermineLoad(_FilePath, delegate (TextAsset ta)
            {
                if ((bool)ta)
                {
                    Data = ta.text;
                }
            }, FromSplash);
            while (wait.MoveNext())
            {
                yield return new Tools_Shared.AsyncOperationEO((AsyncOperation)wait.Current, 0f, 0.33f);
            }
            DC.Log("End CD Load " + Data, DC.Person.All, "ItemManager", null);
            yield return 0.33f;
            IList objects = null;
            DC.Log("Begin CD Parse", DC.Person.All, "ItemManager", null);
            IEnumerator e = AsyncParser.BeginParse(Data, delegate (object o)
            {
                objects = (IList)o;
            }, 2f);
            while (e.MoveNext())
            {
                // Maps parse progress above 0.33. For example, a parser value of 0.5 reports 0.5 ×
                // 0.33 + 0.33 = 0.495.
                yield return (float)e.Current * 0.33f + 0.33f;
            }
            yield return 0.66f;
            DC.Log("End CD Parse", DC.Person.All, "ItemManager", null);
            float RestTime = 0.02f;
            float LastRest = Time.realtimeSinceStartup;
            DC.Log("Begin CD Item Create", DC.Person.All, "ItemManager", null);
            _Data = new List<T>();
            if (objects != null)
            {
                for (int i = 0; i < objects.Count; i++)
                {
                    _Data.Add(Item.FromHash<T>(objects[i] as IDictionary));
                    // Yields only after more than 0.02 seconds of real time have passed since the
                    // last yield, so building many items is spread over frames without a yield per
                    // item. For example, item 50 of 100 reports 50/100 × 0.14 + 0.66 = 0.73.
                    if (Time.realtimeSinceStartup - LastRest > RestTime)
                    {
                        LastRest = Time.realtimeSinceStartup;
                        yield return (float)i / (float)objects.Count * 0.14f + 0.66f;
                    }
                }
            }
            DC.Log("End CD Item Create", DC.Person.All, "ItemManager", null);
            yield return 0.8f;
            // The catalog counts as initialised only once every item is built.
            _IsInit = true;
            AfterImportInit();
        }

        private void AfterImportInit()
        { }

        public void SetItemRandomizer(ref ObjectKey key, Item.Randomizer randomizer)
        {
            if (!_IsInit)
            {
                InstantInit();
            }
            Item item = GetItem(ref key);
            if (item != null)
            {
                item.RandomDeterminer = randomizer;
            }
        }

        /// <summary>
        /// Returns false for an empty key or an unresolved path. When the found item is not valid
        /// and getRandom is set, it is replaced by a random valid descendant that is not in
        /// AlreadySelected, and the key is rewritten from that item's full name.
        /// </summary>
        public bool GetItem(ref ObjectKey key, out T c, bool getRandom = true, List<Item> AlreadySelected = null)
        {
            if (key.Length == 0)
            {
                c = null;
                return false;
            }
            if (!_IsInit)
            {
                InstantInit();
            }
            c = GetItem(ref key);
            if ((object)c == null)
            {
                return false;
            }
            if (!c.IsValid && getRandom)
            {
                c = (T)(object)c.GetRandom(AlreadySelected);
                Tools_Shared.ToKey(ref key, c.FullName);
            }
            return true;
        }

        public void AddItemAtPath(ref ObjectKey key)
        {
            if (!_IsInit)
            {
                InstantInit();
            }
            // With FillPath set, missing key parts after the first are created as empty items, so
            // the rest of the path exists afterwards. The first part must already exist.
            GetItem(ref key, true);
        }

        public void Sub(ref ObjectKey Name, System.Action Action)
        {
            if (!_IsInit)
            {
                InstantInit();
            }
            Item item = GetItem(ref Name);
            if (item != null)
            {
                item.Sub(Action);
            }
        }

        public void Unsub(ref ObjectKey Name, System.Action Action)
        {
            if (!_IsInit)
            {
                InstantInit();
            }
            Item item = GetItem(ref Name);
            if (item != null)
            {
                item.UnSub(Action);
            }
        }

        /// <summary>
        /// For a key with the parts "Hats" and "Red", the top-level item named "Hats" is found
        /// first, then its child "Red". A numeric part such as "2" that matches no child name
        /// selects the child at index 2.
        /// </summary>
        private T GetItem(ref ObjectKey Name, bool FillPath = false)
        {
            if (!_IsInit)
            {
                InstantInit();
            }
            if (Name.Length == 0)
            {
                return null;
            }
            T val = null;
            for (int i = 0; i < Data.Count; i++)
            {
                // The first part is compared only against top-level names, never used as an index.
                if (Tools_Shared.FastEquals(Data[i].Name, Name[0].ToString()))
                {
                    val = Data[i];
                    break;
                }
            }
            if (val == null)
            {
                return null;
            }
            Item Found = null;
            for (int j = 1; j < Name.Length; j++)
            {
                if (!val.Find(Name[j].ToString(), ref Found))
                {
                    if (!FillPath)
                    {
                        return null;
                    }
                    Found = new T
                    {
                        Name = Name[j].ToString()
                    };
                    val.Add(Found);
                }
                val = (T)Found;
                if (val == null)
                {
                    return null;
                }
            }
            return val;
        }
    }
}
