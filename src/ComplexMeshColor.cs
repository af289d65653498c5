/*
 * Maps each key colour found in a mesh to a palette item chosen for the current theme, and keeps
 * child mesh builders in step with those choices. The component owns a ColorDict whose entries
 * each pair a key colour with a value name; an entry resolves "theme_value" through the "RPI"
 * catalog and subscribes to changes on the item it picks. Every path that changes selections
 * (ReEvaluate, SetData, SetColorKeyForColor) releases all children first and rebuilds their mesh
 * keys afterwards, under a lock on the dictionary. The component registers with ThemeManager while
 * enabled, and SetData can install an override that stops later automatic re-evaluation until the
 * component is disabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
[ExecuteInEditMode]
public class ComplexMeshColor : MonoBehaviour, IHaveTheme {
    public ColorDict _dictionary;
    /// <summary>
    /// Shared by every instance as a reusable key buffer for the rubble catalog lookup in
    /// GetColorItem.
    /// </summary>
    private static ObjectKey Lookup;
    /// <summary>
    /// Handle returned by ThemeManager.Sub in OnEnable; it is handed back to ThemeManager.Remove on
    /// disable.
    /// </summary>
    private LinkedListNode<IHaveTheme> ThisNode;
    public bool AllowThemeChange = true;
    public string baseTheme = "Default";
    /// <summary>
    /// The setter returns early for the "Characters" theme or when AllowThemeChange is off.
    /// Otherwise it turns automatic re-evaluation back on and calls ReEvaluate, which reads the
    /// theme from ThemeManager.
    /// </summary>
    public string BaseTheme {
        get {
            return baseTheme;
        }
        set {
            if(Tools_Shared.FastEquals(baseTheme, "Characters"))
                return;
            if(AllowThemeChange == false)
                return;
            AutoReevaluate = true;
            ReEvaluate();
        }
    }
    /// <summary>
    /// Creates the dictionary on first use. owner is not serialized, so a dictionary loaded from
    /// data or shared with another component has an owner that is not this one. In that case a new
    /// dictionary owned by this component is built and the old entries are copied in, so lookups
    /// use this component's theme.
    /// </summary>
    public ColorDict dictionary {
        get {
            if(_dictionary == null) {
                _dictionary = new ColorDict(this);
            } else if(_dictionary.owner != this) {
                var newDict = new ColorDict(this);
                newDict.CopyFrom(_dictionary);
                _dictionary = newDict;
            }
            return _dictionary;
        }
    }
    private List<CMC_Child_Base> Children = new List<CMC_Child_Base>();
    /// <summary>
    /// Cleared by SetData once an override dictionary is applied, so ReEvaluate will not replace
    /// it. It is set again by OnDisable and by the BaseTheme setter.
    /// </summary>
    private bool AutoReevaluate = true;
    [Serializable]
    public class ColorDict : MeshCatalog.IColorMeshDict, MeshCatalog.IMeshSub {
        [Serializable]
        public class KeyValue {
            public String Value;
            public Color key;
            /// <summary>
            /// _Next only holds the catalog result during SelectNewItem before it is compared with
            /// the current selection.
            /// </summary>
            private Rampage_PalletItem _CurrentlySelected, _Next;
            public Rampage_PalletItem CurrentlySelected {
                get {
                    return _CurrentlySelected;
                }
            }
            public KeyValue() {
            }
            /// <summary>
            /// Copies the selection without subscribing to it; callers such as ColorDict.CopyFrom
            /// add the change subscription themselves.
            /// </summary>
            public KeyValue(KeyValue other) {
                Value = other.Value;
                key = other.key;
                _CurrentlySelected = other._CurrentlySelected;
            }
            /// <summary>
            /// Static, so every entry reuses one key object across all dictionaries.
            /// </summary>
            static ObjectKey staticKey;
            /// <summary>
            /// Builds the key as owner theme + "_" + Value, so theme "Default" and value "Red" give
            /// "Default_Red", and passes AlreadySelected to the catalog lookup. It returns true
            /// only when the found item differs from the current one, including a change to null.
            /// On a change it unsubscribes the old item, then subscribes InvokeChange to the new
            /// one and appends it to AlreadySelected. An empty Value, or the same item found again,
            /// returns false and changes nothing.
            /// </summary>
            public bool SelectNewItem(ColorDict parent, List<ItemCatalog.Item> AlreadySelected) {
                if(!string.IsNullOrEmpty(Value)) {
                    Tools_Shared.ToKey(ref staticKey, parent.owner.BaseTheme + "_" + Value);
                    if(parent.debug)
                        DC.Log("Looking for " + staticKey, DC.Person.All, "Coloring");
                    ItemCatalog.Catalog<Rampage_PalletItem>.GetInstance("RPI").GetItem(ref staticKey, out _Next, true, AlreadySelected);
                    if(parent.debug)
                        DC.Log("Found " + _Next, DC.Person.All, "Coloring");
                    if(_CurrentlySelected != _Next) {
                        Clear(parent);
                        if(_Next != null) {
                            _Next.Sub(parent.InvokeChange);
                            if(AlreadySelected != null)
                                AlreadySelected.Add(_Next);
                            _CurrentlySelected = _Next;
                        } else {
                            DC.Error("Cannot find RPI " + staticKey, DC.Person.All, "Coloring");
                        }
                        return true;
                    }
                }
                return false;
            }
            /// <summary>
            /// Re-selects only when the value actually changes. It passes no list, so this lookup
            /// does not take other entries' choices into account.
            /// </summary>
            internal void SetValue(ComplexMeshColor.ColorDict parent, string val) {
                if(val != Value) {
                    Value = val;
                    SelectNewItem(parent, null);
                }
            }
            private void Clear(ComplexMeshColor.ColorDict parent) {
                if(_CurrentlySelected != null)
                    _CurrentlySelected.UnSub(parent.InvokeChange);
                _CurrentlySelected = null;
            }
            /// <summary>
            /// The key is not copied because the caller pairs entries by matching key. The old
            /// subscription is dropped before the other entry's item is adopted and subscribed.
            /// </summary>
            public void CopyFrom(ComplexMeshColor.ColorDict parent, KeyValue found) {
                Clear(parent);
                Value = found.Value;
                _CurrentlySelected = found._CurrentlySelected;
                if(_CurrentlySelected != null)
                    _CurrentlySelected.Sub(parent.InvokeChange);
            }
        }
        /// <summary>
        /// Set by Reevaluate and CopyFrom. It is not serialized, so it is false after loading, and
        /// addChild uses that to trigger the first evaluation.
        /// </summary>
        [NonSerialized]
        public bool Initalized = false;
        [NonSerialized]
        public IHaveTheme owner;
        public bool debug = false;
        /// <summary>
        /// When non-empty, GetColorItem looks this key up in the "Rubble" catalog to pick a single
        /// colour item per mesh.
        /// </summary>
        public string RubbleKey = string.Empty;
        public string Theme {
            get {
                if(owner != null) {
                    return owner.BaseTheme;
                }
                return string.Empty;
            }
        }
        public List<KeyValue> kvList = new List<KeyValue>();
        public ColorDict(IHaveTheme owner) {
            this.owner = owner;
        }
        public bool Contains(Color c) {
            for(int i = 0; i < kvList.Count; i++) {
                if(kvList[i].key == c)
                    return true;
            }
            return false;
        }

        public void Remove(Color c) {
            KeyValue found = null;
            for(int i = 0; i < kvList.Count; i++) {
                if(kvList[i].key == c) {
                    found = kvList[i];
                    break;
                }
            }
            if(found != null)
                kvList.Remove(found);
        }
        private KeyValue last;
        /// <summary>
        /// Linear search with Tools_Shared.ColorEquals that returns the first matching entry, or
        /// null when no entry matches.
        /// </summary>
        public KeyValue this[Color c] {
            get {
                for(int i = 0; i < kvList.Count; i++) {
                    if(Tools_Shared.ColorEquals(kvList[i].key, c)) {
                        last = kvList[i];
                        return last;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// A key that is already present is ignored. A new entry resolves its palette item straight
        /// away with the owner's theme, before it is added to the list.
        /// </summary>
        public void Add(Color key, string value) {
            if(Contains(key))
                return;
            lock(this) {
                var item = new KeyValue();
                item.key = key;
                item.Value = value;
                item.SelectNewItem(this, null);

                kvList.Add(item);
            }
        }
        /// <summary>
        /// One list is shared across all entries, so each lookup receives the items picked by the
        /// entries before it in list order.
        /// </summary>
        public void Reevaluate() {
            Initalized = true;
            var currentList = new List<ItemCatalog.Item>();
            foreach(var kv in kvList) {
                kv.SelectNewItem(this, currentList);
            }
        }
        /// <summary>
        /// Merges rather than replaces. Keys present in both dictionaries adopt the other
        /// dictionary's selection, keys only in d are added as copies and subscribed here, and keys
        /// only in this dictionary are kept. RubbleKey is taken from d.
        /// </summary>
        public void CopyFrom(ColorDict d) {
            KeyValue found = null;
            foreach(var entry in d.kvList) {
                found = this[entry.key];
                if(found != null) {
                    found.CopyFrom(this, entry);
                } else {
                    var added = new KeyValue(entry);
                    if(added.CurrentlySelected != null)
                        added.CurrentlySelected.Sub(InvokeChange);
                    kvList.Add(added);
                }
            }
            RubbleKey = d.RubbleKey;
            Initalized = true;
        }
        /// <summary>
        /// Raised through InvokeChange whenever any subscribed palette item reports a change.
        /// </summary>
        private Action OnItemChange;
        public void InvokeChange() {
            if(OnItemChange != null)
                OnItemChange();
        }
        public void Sub(Action action) {
            OnItemChange += action;
        }

        public void UnSub(Action action) {
            OnItemChange -= action;
        }
        /// <summary>
        /// Equal when both dictionaries hold the same number of entries and each key here is found
        /// in the other with the same selected item. List order does not matter.
        /// </summary>
        public override bool Equals(object obj) {
            if(obj == null)
                return false;
            if(obj is ColorDict == false)
                return false;
            var other = obj as ColorDict;
            if(other.kvList.Count != kvList.Count)
                return false;
            for(int i = 0; i < kvList.Count; i++) {
                var otherValue = other[kvList[i].key];
                if(otherValue == null || otherValue.CurrentlySelected != this[kvList[i].key].CurrentlySelected)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Sums the selected items' hashes, which makes the result independent of list order, as
        /// Equals is. Entries with no selection add zero.
        /// </summary>
        public override int GetHashCode() {
            int hash = 0;
            KeyValue found;
            for(int i = 0; i < kvList.Count; i++) {
                found = this[kvList[i].key];
                hash += found.CurrentlySelected != null ? found.CurrentlySelected.GetHashCode() : 0;
            }
            return hash;
        }
        public override string ToString() {
            String result = "ColorDict [ ";
            for(int i = 0; i < kvList.Count; i++) {
                result += String.Format("[{0}] ", kvList[i].CurrentlySelected != null ? kvList[i].CurrentlySelected.Color.ToString() : "Null");
            }
            return result + "]";
        }
        public class Entry {
            public Color32 c;
            public String v;
        }
        /// <summary>
        /// Colour lookup that tolerates a difference of up to 1 per channel. Add makes it work with
        /// collection initializers.
        /// </summary>
        public class ColorVarianceDict : IEnumerable<Entry> {
            public List<Entry> Entries;
            public ColorVarianceDict() {
                Entries = new List<Entry>();
            }
            public void Add(Color32 c, String v) {
                // A colour that already matches an entry within the tolerance is not added, so the
                // first entry wins.
                if(this[c] == string.Empty)
                    Entries.Add(new Entry() { c = c, v = v });
            }

            /// <summary>
            /// Returns the value of the first entry within ±1 on all four channels, for example
            /// (249,101,102,255) matches (248,102,102,255). It returns an empty string when nothing
            /// matches.
            /// </summary>
            public String this[Color32 c] {
                get {
                    Color32 col;
                    for(int i = 0; i < Entries.Count; i++) {
                        col = Entries[i].c;
                        if(WithinVariance(c.r, col.r) &&
                            WithinVariance(c.g, col.g) &&
                            WithinVariance(c.b, col.b) &&
                            WithinVariance(c.a, col.a))
                            return Entries[i].v;
                    }
                    return string.Empty;
                }
            }
            /// <summary>
            /// The bytes are promoted to int before the subtraction, so 0 - 255 gives -255 instead
            /// of wrapping around.
            /// </summary>
            public bool WithinVariance(byte b, byte c) => Mathf.Abs(b - c) <= 1;
            public IEnumerator<Entry> GetEnumerator() => Entries.GetEnumerator();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
        /// <summary>
        /// Falls back to the input colour when the key has no entry or the entry has no selected
        /// item.
        /// </summary>
        public Color32 GetColor(Color32 c) {
            var found = this[c];
            if(found != null && found.CurrentlySelected != null) {
                return found.CurrentlySelected.Color;
            }
            return c;
        }
        public MeshCatalog.IColorMesh GetColorItem(Color32 c) {
            var found = this[c];
            return found != null ? found.CurrentlySelected : null;
        }

        /// <summary>
        /// Builds a fresh list on each call. It takes each entry's selected colour, or its key when
        /// nothing is selected, and drops duplicates.
        /// </summary>
        private List<Color> AllColors {
            get {
                List<Color> result = new List<Color>();
                int i;
                Color col;
                for(i = 0; i < kvList.Count; i++) {
                    if(kvList[i].CurrentlySelected != null)
                        col = kvList[i].CurrentlySelected.Color;
                    else
                        col = kvList[i].key;

                    if(result.Contains(col) == false)
                        result.Add(col);
                }
                return result;
            }
        }
        /// <summary>
        /// Draws colours at random without replacement from the distinct set and refills the set
        /// once it runs out. For example, with 3 distinct colours and amount 5, the first three
        /// results are distinct and the last two come from a refilled set.
        /// </summary>
        public List<Color> GetUnique(int amount) {
            var colors = AllColors;
            var result = new List<Color>();

            Color c;
            for(int i = 0; i < amount; i++) {
                if(colors.Count == 0) {
                    colors = AllColors;
                }
                c = colors[Generator.Range(0, colors.Count)];
                colors.Remove(c);
                result.Add(c);
            }
            return result;
        }
        /// <summary>
        /// The Color is converted to Color32 and matched against the default table within ±1 per
        /// channel. An empty string means no default exists.
        /// </summary>
        public static string CheckDefault(Color c) {
            return defaultValues[c];
        }
        /// <summary>
        /// Built through ColorVarianceDict.Add, so a later row that falls within tolerance of an
        /// earlier one is dropped.
        /// </summary>
        private static ColorDict.ColorVarianceDict defaultValues = new ColorDict.ColorVarianceDict() {
            { new Color32(248,102,102,255), "Midtown_Pallet_Red_V7"},
            { new Color32(158,063,051,255), "Midtown_Pallet_Red_V5"},
            { new Color32(219,040,018,255), "Midtown_Pallet_Red_V3"},
            { new Color32(252,115,109,255), "Midtown_Pallet_Red_V1"},
            { new Color32(182,144,107,255), "Midtown_Pallet_Brown_V3"},
            { new Color32(179,124,067,255), "Midtown_Pallet_Brown_V1"},
            { new Color32(235,232,217,255), "Midtown_Pallet_Cream_V3"},
            { new Color32(240,240,238,255), "Midtown_Pallet_Cream_V1"},
            { new Color32(217,133,087,255), "Midtown_Pallet_Brown_V5"},
            { new Color32(145,092,061,255), "Midtown_Pallet_Red_V8"},
            { new Color32(149,054,036,255), "Midtown_Pallet_Red_V6"},
            { new Color32(191,032,037,255), "Midtown_Pallet_Red_V4"},
            { new Color32(215,059,063,255), "Midtown_Pallet_Red_V2"},
            { new Color32(156,113,070,255), "Midtown_Pallet_Brown_V4"},
            { new Color32(141,098,053,255), "Midtown_Pallet_Brown_V2"},
            { new Color32(229,224,202,255), "Midtown_Pallet_Cream_V4"},
            { new Color32(239,236,217,255), "Midtown_Pallet_Cream_V2"},
            { new Color32(189,101,079,255), "Midtown_Pallet_Brown_V6"},
            { new Color32(255,250,169,255), "Midtown_Pallet_Yellow_V5"},
            { new Color32(077,122,101,255), "Midtown_Pallet_Green_V11"},
            { new Color32(247,230,088,255), "Midtown_Pallet_Yellow_V3"},
            { new Color32(238,242,130,255), "Midtown_Pallet_Yellow_V1"},
            { new Color32(072,154,020,255), "Midtown_Pallet_Green_V3"},
            { new Color32(114,201,061,255), "Midtown_Pallet_Green_V1"},
            { new Color32(209,197,173,255), "Midtown_Pallet_Beige_V3"},
            { new Color32(234,220,194,255), "Midtown_Pallet_Beige_V1"},
            { new Color32(094,055,024,255), "Midtown_Pallet_Brown_V7"},
            { new Color32(092,181,199,255), "Midtown_Pallet_Blue_V8"},
            { new Color32(175,080,084,255), "Midtown_Pallet_Red_V9"},
            { new Color32(245,204,013,255), "Midtown_Pallet_Yellow_V4"},
            { new Color32(235,241,079,255), "Midtown_Pallet_Yellow_V2"},
            { new Color32(059,135,013,255), "Midtown_Pallet_Green_V4"},
            { new Color32(093,177,040,255), "Midtown_Pallet_Green_V2"},
            { new Color32(192,178,151,255), "Midtown_Pallet_Beige_V4"},
            { new Color32(224,208,183,255), "Midtown_Pallet_Beige_V2"},
            { new Color32(249,130,234,255), "Midtown_Pallet_Pink_V1"},
            { new Color32(117,162,141,255), "Midtown_Pallet_Green_V9"},
            { new Color32(085,191,125,255), "Midtown_Pallet_Green_V7"},
            { new Color32(254,174,049,255), "Midtown_Pallet_Orange_V3"},
            { new Color32(250,185,081,255), "Midtown_Pallet_Orange_V1"},
            { new Color32(019,114,134,255), "Midtown_Pallet_Blue_V3"},
            { new Color32(067,179,201,255), "Midtown_Pallet_Blue_V1"},
            { new Color32(192,191,187,255), "Midtown_Pallet_Grey_V3"},
            { new Color32(215,214,210,255), "Midtown_Pallet_Grey_V1"},
            { new Color32(255,176,245,255), "Midtown_Pallet_Pink_V2"},
            { new Color32(134,207,161,255), "Midtown_Pallet_Green_V10"},
            { new Color32(122,189,146,255), "Midtown_Pallet_Green_V8"},
            { new Color32(255,156,000,255), "Midtown_Pallet_Orange_V4"},
            { new Color32(247,171,051,255), "Midtown_Pallet_Orange_V2"},
            { new Color32(028,099,117,255), "Midtown_Pallet_Blue_V4"},
            { new Color32(047,175,184,255), "Midtown_Pallet_Blue_V2"},
            { new Color32(210,207,202,255), "Midtown_Pallet_Grey_V4"},
            { new Color32(204,203,199,255), "Midtown_Pallet_Grey_V2"},
            { new Color32(254,242,000,255), "Midtown_Pallet_Yellow_V6"},
            { new Color32(155,235,236,255), "Midtown_Pallet_Blue_V7"},
            { new Color32(038,153,060,255), "Midtown_Pallet_Green_V6"},
            { new Color32(072,125,083,255), "Midtown_Pallet_Green_V5"},
            { new Color32(113,089,137,255), "Midtown_Pallet_Purple_V1"},
            { new Color32(255,255,255,255), "Midtown_Pallet_White_V1"},
            { new Color32(199,179,155,255), "Midtown_Pallet_Beige_V5"},
            { new Color32(105,103,104,255), "Midtown_Pallet_Grey_V7"},
            { new Color32(170,168,169,255), "Midtown_Pallet_Grey_V5"},
            { new Color32(001,255,255,255), "Midtown_Pallet_Blue_V9"},
            { new Color32(013,062,155,255), "Midtown_Pallet_Blue_V6"},
            { new Color32(000,000,000,255), "Midtown_Pallet_Grey_V9"},
            { new Color32(046,086,158,255), "Midtown_Pallet_Blue_V5"},
            { new Color32(070,55,086,255), "Midtown_Pallet_Purple_V2"},
            { new Color32(112,117,113,255), "Midtown_Pallet_Beige_V7"},
            { new Color32(153,134,117,255), "Midtown_Pallet_Beige_V6"},
            { new Color32(071,071,071,255), "Midtown_Pallet_Grey_V8"},
            { new Color32(138,138,138,255), "Midtown_Pallet_Grey_V6"},
            { new Color32(237,27,36,255), "Midtown_Pallet_Red_V10"},
            { new Color32(40,175,168,255), "Midtown_Pallet_Beige_V8"},
            { new Color32(000,110,101,255), "Midtown_Pallet_Yellow_V7"},
            { new Color32(221,144,028,255), "Midtown_Pallet_Red_V11"},
            { new Color32(168,123,192,255), "Midtown_Pallet_Purple_V3"},
            { new Color32(242,108,079,255), "Midtown_Pallet_Yellow_V8"},
            { new Color32(255,180,078,255), "Midtown_Pallet_Blue_V11"},
            { new Color32(237,182,125,255), "Midtown_Pallet_Blue_V10"}
        };
    }
    /// <summary>
    /// Takes the global theme unless this component is pinned to "Characters".
    /// </summary>
    private void Awake() {
        if(Tools_Shared.FastEquals(baseTheme, "Characters") == false)
            baseTheme = ThemeManager.Theme;
    }
    /// <summary>
    /// Selections are resolved before the component subscribes to ThemeManager.
    /// </summary>
    private void OnEnable() {
        ReEvaluate();
        ThisNode = ThemeManager.Sub(this);
    }
    /// <summary>
    /// Re-enables automatic re-evaluation, so an override applied through SetData lasts only until
    /// the component is disabled.
    /// </summary>
    private void OnDisable() {
        AutoReevaluate = true;
        ThemeManager.Remove(ThisNode);
    }
    /// <summary>
    /// The first child added to an uninitialised dictionary triggers the evaluation. That
    /// evaluation runs before the child is in Children, so it does not release or rebuild that
    /// child. Adding the same child twice has no effect.
    /// </summary>
    public void addChild(CMC_Child_Base c) {
        if(dictionary.Initalized == false)
            ReEvaluate();
        if(Children.Contains(c))
            return;
        Children.Add(c);
    }
    public void removeChild(CMC_Child_Base c) {
        Children.Remove(c);
    }
    /// <summary>
    /// Does nothing while an override is active. Children are released before selections change and
    /// rebuilt afterwards, so no child keeps a mesh key built from the old palette. The lock is
    /// shared with SetData and SetColorKeyForColor.
    /// </summary>
    private void ReEvaluate() {
        if(AutoReevaluate) {
            if(Tools_Shared.FastEquals(baseTheme, "Characters") == false)
                baseTheme = ThemeManager.Theme;
            lock(dictionary) {
                for(int i = 0; i < Children.Count; i++)
                    Children[i].Release();
                dictionary.Reevaluate();
                for(int i = 0; i < Children.Count; i++)
                    Children[i].RebuildMeshKey();
            }
        }
    }
    /// <summary>
    /// Acts only when the "OverrideDictionary" entry holds a ColorDict. It merges that dictionary
    /// into this one and then blocks ReEvaluate until the component is disabled or BaseTheme is
    /// set.
    /// </summary>
    public void SetData(System.Collections.IDictionary data) {
        lock(dictionary) {
            if(data.Contains("OverrideDictionary") && data["OverrideDictionary"] is ColorDict)
            {
                for (int i = 0; i < Children.Count; i++)
                    Children[i].Release();
                dictionary.CopyFrom(data["OverrideDictionary"] as ColorDict);
                for (int i = 0; i < Children.Count; i++)
                    Children[i].RebuildMeshKey();
                AutoReevaluate = false;
            }
        }
    }

    /// <summary>
    /// Returns a single colour item when RubbleKey is set and the rubble item group contains an
    /// entry whose MatchMesh is m. That entry's GetRandom result supplies the ColorKey to look up,
    /// and the result is null if the key has no entry. In every other case the whole dictionary is
    /// returned.
    /// </summary>
    public object GetColorItem(Mesh m) {
        if(dictionary.RubbleKey.Length > 0) {
            Tools_Shared.ToKey(ref Lookup, dictionary.RubbleKey);
            Rubble_Item i;
            if(ItemCatalog.Catalog<Rubble_Item>.GetInstance("Rubble").GetItem(ref Lookup, out i, false, null)) {
                foreach(Rubble_Item item in i) {
                    if(item.MatchMesh == m) {
                        var rand = (Rubble_Item)item.GetRandom(null);
                        return dictionary.GetColorItem(rand.ColorKey);
                    }
                }
                return dictionary;
            }
            return dictionary;
        }
        return dictionary;
    }
    /// <summary>
    /// Rebuilds each child's mesh key without changing any selection and without taking the lock.
    /// </summary>
    public void RefreshChildren() {
        foreach(var c in Children) {
            c.Release();
            c.RebuildMeshKey();
        }
    }
    /// <summary>
    /// Colours with no entry are ignored and are not added. Children are released and rebuilt even
    /// when the key is unchanged, although SetValue re-selects only on a real change.
    /// </summary>
    public void SetColorKeyForColor(Color color, string key) {
        lock(dictionary) {
            var keyValue = dictionary[color];
            if(keyValue != null) {
                for(int i = 0; i < Children.Count; i++)
                    Children[i].Release();
                keyValue.SetValue(dictionary, key);
                for(int i = 0; i < Children.Count; i++)
                    Children[i].RebuildMeshKey();
            }
        }
    }
}
