/*
 * Wraps a non-generic IDictionary (a new Hashtable unless one is supplied) as a string-keyed store
 * with typed getters, setters that log warnings, and MiniJSON round trips. Deserialize turns JSON
 * text into nested EasyDictionary objects by replacing each inner dictionary in place. ToString
 * and Serialize pass this same underlying table to the serializer.
 */
using MiniJSON_LBF;
using System;
using System.Collections;

public class EasyDictionary : IEnumerable, iJSON
{
    /// <summary>
    /// Shared with any dictionary passed to the constructor or cast in, not copied, so an edit
    /// through either one shows in both.
    /// </summary>
    IDictionary _Data;

    public EasyDictionary()
    {
        _Data = new Hashtable();
    }

    public EasyDictionary(IDictionary Data)
    {
        if (Data != null) _Data = Data;
        else _Data = new Hashtable();
    }

    public IDictionary InnerData
    {
        get
        {
            return _Data;
        }
    }

    public object Get(string key)
    {
        if (Has(key))
        {
            return _Data[key];
        }
        return null;
    }

    /// <summary>
    /// A key whose value has another type counts as absent, so a string stored under a key and read
    /// with Get&lt;int&gt; gives 0 rather than throwing.
    /// </summary>
    public T Get<T>(string key)
    {
        if (Has<T>(key))
        {
            return (T)_Data[key];
        }
        return default(T);
    }

    public T Get<T>(string key, T defaulted)
    {
        if (Has<T>(key))
        {
            return (T)_Data[key];
        }
        return defaulted;
    }

    public bool Has(string key)
    {
        return _Data != null && _Data.Contains(key);
    }

    public bool Has<T>(string key)
    {
        return _Data != null && _Data.Contains(key) && (_Data[key] is T);
    }


    public void Set<T>(string key, T value)
    {
        // Has<T> also fails when the key holds a value of a different type, so that value is then
        // replaced through Add, which logs a second warning.
        if (!Has<T>(key))
        {
            UnityEngine.Debug.LogWarning(string.Format("Set called when key doesn't exist {0}", key));
            Add(key, value);
            return;
        }
        _Data[key] = value;
    }

    public void Clear()
    {
        _Data.Clear();
    }

    public override string ToString()
    {
        return "EasyDictionary (" + _Data.Count + ")->" + Json.Serialize(_Data);

    }

    public EasyDictionary Add(string key, object value)
    {
        if (Has(key))
        {
            UnityEngine.Debug.LogWarning(string.Format("Possible reuse of key that already exists {0}={1}->{2}", key, _Data[key], value));
            _Data[key] = value;
        }
        else
        {
            _Data.Add(key, value);
        }
        return this;
    }

    public EasyDictionary Remove(string key)
    {
        _Data.Remove(key);
        return this;
    }

    public void GrabData(EasyDictionary easy)
    {
        // Merges easy into this store; on a clashing key, easy's value wins and a warning is
        // logged.
        foreach (DictionaryEntry e in easy._Data)
        {
            Add(e.Key.ToString(), e.Value);
        }
    }

    public EasyDictionary Copy()
    {
        EasyDictionary nDict = new EasyDictionary();
        // Shallow: values, including nested EasyDictionary objects, stay shared with the source.
        foreach (DictionaryEntry e in _Data)
        {
            nDict.Add(e.Key.ToString(), e.Value);
        }
        return nDict;
    }

    public IEnumerator GetEnumerator()
    {
        return _Data.GetEnumerator();
    }

    public static explicit operator EasyDictionary(Hashtable d)
    {
        // Wraps d itself, so a null table gives a store whose Has calls return false.
        return new EasyDictionary() { _Data = d };
    }

    public static explicit operator Hashtable(EasyDictionary d)
    {
        // Hashtable's IDictionary constructor copies the entries into a new table.
        return new Hashtable(d._Data);
    }

    // iJson
    public IDictionary Serialize()
    {
        return _Data;
    }

    public static EasyDictionary Deserialize(string data)
    {
        IDictionary Decoded = (IDictionary)Json.Deserialize(data);
        if (Decoded != null)
        {
            return Deserialize(Decoded);
        }
        return new EasyDictionary();
    }

    // Recursives...
    private static EasyDictionary Deserialize(IDictionary data)
    {
        EasyDictionary ret = new EasyDictionary(data);
        // Keys are copied first because assigning data[key] while enumerating data.Keys would
        // invalidate the enumerator.
        ICollection keys = new ArrayList(data.Keys);
        foreach (var key in keys)
        {
            if (data[key] is IDictionary)
            {
                // ret wraps this same data, so replacing the nested dictionary here also changes
                // what ret returns.
                data[key] = Deserialize((IDictionary)data[key]);
            }
        }
        return ret;
    }
}
