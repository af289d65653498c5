/*
 * Describes one catalog asset and converts it to and from a dictionary with short keys. Serialize
 * writes only values that differ from their defaults, so the stored form stays small, and
 * Deserialize reads an absent key back as that default.
 */
using System;
using System.Collections;
using UnityEngine;

[Serializable]
public class AssetCatalogDefinition : iJSON
{
    public AssetCategories category;

    public string resourcePath;

    public bool foldout;

    public bool toggled;

    public string label;

    public UnityEngine.Object asset;

    public float delay;

    public float time;

    public bool loop;

    public bool AllowPool;

    public AudioType audioType;

    public float volume;

    public bool loggingEnabled;

    /// <summary>
    /// Default range. Serialize omits it while it equals 40, and Deserialize of an audio clip
    /// restores 40 when the key is absent.
    /// </summary>
    public float range = 40f;

    public IDictionary Serialize()
    {
        System.Collections.Generic.Dictionary<string, object> dictionary = new System.Collections.Generic.Dictionary<string, object>();
        dictionary.Add("l", label);
        dictionary.Add("rp", resourcePath);
        // PREFAB is the implied category, so a missing "c" reads back as PREFAB. Other categories
        // are stored as their integer value.
        if (category != AssetCategories.PREFAB)
        {
            dictionary.Add("c", (int)category);
        }
        // Flags are stored only as a key with value 1. Deserialize checks whether the key is
        // present, not its value.
        if (foldout)
        {
            dictionary.Add("f", 1);
        }
        if (toggled)
        {
            dictionary.Add("t", 1);
        }
        if (loggingEnabled)
        {
            dictionary.Add("le", 1);
        }
        if (AllowPool)
        {
            dictionary.Add("p", 1);
        }
        if (delay > 0f)
        {
            dictionary.Add("d", delay);
        }
        if (time > 0f)
        {
            dictionary.Add("ti", time);
        }
        // Audio settings are written, and read back, only for AUDIO_CLIP entries. For other
        // categories Deserialize leaves loop, audioType, volume and range as they were.
        if (category == AssetCategories.AUDIO_CLIP)
        {
            if (loop)
            {
                dictionary.Add("lp", 1);
            }
            if (audioType != 0)
            {
                dictionary.Add("at", (int)audioType);
            }
            if (volume > 0f)
            {
                dictionary.Add("v", volume);
            }
            if (range != 40f)
            {
                dictionary.Add("r", range);
            }
        }
        return dictionary;
    }

    public void Deserialize(IDictionary data)
    {
        // "l" and "rp" are always written by Serialize, so both are read here without a Contains
        // check.
        label = (string)data["l"];
        resourcePath = (string)data["rp"];
        category = (!data.Contains("c")) ? AssetCategories.PREFAB : (AssetCategories)data["c"];
        foldout = data.Contains("f");
        toggled = data.Contains("t");
        AllowPool = data.Contains("p");
        loggingEnabled = data.Contains("le");
        delay = ((!data.Contains("d")) ? 0f : Convert.ToSingle(data["d"]));
        time = ((!data.Contains("ti")) ? 0f : Convert.ToSingle(data["ti"]));
        if (category == AssetCategories.AUDIO_CLIP)
        {
            loop = data.Contains("lp");
            audioType = (!data.Contains("at")) ? 0 : (AudioType)data["at"];
            volume = ((!data.Contains("v")) ? 0f : Convert.ToSingle(data["v"]));
            range = ((!data.Contains("r")) ? 40f : Convert.ToSingle(data["r"]));
        }
    }
}
