/*
 * Catalog item that carries an optional color and an optional atlas lookup string, each switched
 * on by its own flag. The setters raise the item's change event only when the value actually
 * changes, and the hash form stores each part only while its flag is on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ItemCatalog;
using UnityEngine;

public class ColorItem : ItemCatalog.Item
{
    public bool HasColor;

    public bool HasTexture;

    private static List<string> Options = new List<string> { "Color", "Texture" };

    private string _AtlasLookup = string.Empty;

    private Color32 _Color = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue);

    public Color32 Color
    {
        get
        {
            // Reads as opaque white while HasColor is off, but the stored color is kept.
            return HasColor ? _Color : new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue);
        }
        set
        {
            bool flag = !Tools_Shared.ColorEquals(value, _Color);
            _Color = value;
            if (flag)
            {
                InvokeChange();
            }
        }
    }

    public string AtlasLookup
    {
        get
        {
            return _AtlasLookup;
        }
        set
        {
            bool flag = value != _AtlasLookup;
            _AtlasLookup = value;
            if (flag)
            {
                InvokeChange();
            }
        }
    }

    public override string ToString()
    {
        return string.Format("[ FullPath : \"{0}\" Color : {1} Atlas : \"{2}\" HasGroup: {3} ]", FullName, HasColor ? Color.ToString() : "NULL", _AtlasLookup, HasGroup);
    }

    /// <summary>
    /// Only colored items count as valid, so random selection in the catalog treats uncolored items
    /// as groups to search through.
    /// </summary>
    public override bool IsValid => HasColor;

    public override void SaveToHash(IDictionary hash)
    {
        if (!string.IsNullOrEmpty(_AtlasLookup) && HasTexture)
        {
            hash.Add("a", _AtlasLookup);
        }
        if (HasColor)
        {
            Color32 color = _Color;
            // Stored as a four-element list in r, g, b, a order, which LoadHash reads back by
            // position.
            hash.Add("c", new List<object>
            {
                color.r,
                color.g,
                color.b,
                color.a
            });
        }
    }

    public override void LoadHash(IDictionary data)
    {
        // An absent key leaves its flag and value as they were. Only the presence of a key
        // switches its flag on.
        if (data.Contains("a"))
        {
            _AtlasLookup = data["a"].ToString();
            HasTexture = true;
        }
        if (data.Contains("c"))
        {
            HasColor = true;
            IList list = data["c"] as IList;
            Color32 color = default(Color32);
            // Each element is parsed from its string form, so boxed int and long values both read
            // back alike.
            color.r = (byte)int.Parse(list[0].ToString());
            color.g = (byte)int.Parse(list[1].ToString());
            color.b = (byte)int.Parse(list[2].ToString());
            color.a = (byte)int.Parse(list[3].ToString());
            _Color = color;
        }
        base.LoadHash(data);
    }

    public override List<string> GetOptions()
    {
        return Options;
    }

    public override void DoOption(int index)
    {
        if (index <= Options.Count)
        {
            // Option 0 toggles the color flag and option 1 the texture flag, in the same order as
            // Options.
            switch (index)
            {
                case 0:
                    HasColor = !HasColor;
                    break;
                case 1:
                    HasTexture = !HasTexture;
                    break;
            }
        }
    }
}
