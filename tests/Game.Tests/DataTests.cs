/*
 * Checks two pieces the boot relies on, after booting only as far as the loading stage:
 * EasyDictionary's typed get, its type-aware Has and its JSON parsing, and the generic item
 * catalog's import and key lookup. Import drives the catalog's import coroutine by hand, running
 * one host frame per step, so a test receives a finished catalog without yielding. Catalog files
 * come from a test data folder given by a relative path.
 */
using System.Collections;
using UnityEngine;
using Xunit;

// The data rules the boot rests on: EasyDictionary and catalog import.
public class DataTests
{
    public DataTests() => Play.BootToLoading();

    [Fact]
    public void EasyDictionaryTypedGetsDefaultsAndJsonRoundTrip()
    {
        var d = new EasyDictionary().Add("Scene", "Main").Add("Animate", true);
        Assert.Equal("Main", d.Get<string>("Scene", ""));
        // A missing key returns the default passed in, here 7.
        Assert.Equal(7, d.Get("Missing", 7));
        Assert.True(d.Has<bool>("Animate"));
        // Has checks the value's type as well as the key: "Scene" holds a string, so Has<int> is
        // false.
        Assert.False(d.Has<int>("Scene"));
        // A nested JSON object comes back as a nested EasyDictionary that is read the same way.
        var back = EasyDictionary.Deserialize("{\"a\":{\"b\":3}}");
        Assert.Equal(3, back.Get<EasyDictionary>("a").Get<int>("b"));
    }

    const string Folder = "../../tests/Game.Tests/Data/";

    static ItemCatalog.Catalog<Rubble_Item> Import(string file)
    {
        var catalog = ItemCatalog.Catalog<Rubble_Item>.GetInstance(Folder + file);
        IEnumerator e = catalog.Import();
        while (e.MoveNext()) Host.Frame();
        return catalog;
    }

    [Fact]
    public void MalformedCatalogFileImportsEmpty()
    {
        // Checking that the file loads first means the empty result comes from parsing bad content
        // rather than from a missing file.
        Assert.NotNull(Resources.Load<TextAsset>(Folder + "Malformed"));
        Assert.Empty(Import("Malformed").Data);
    }

    [Fact]
    public void CatalogLookupPicksAValidItemUnderAGroup()
    {
        var catalog = Import("Rubble");
        var key = new ObjectKey();
        // ToKey fills the key in place from a name; the same key is refilled for the second
        // lookup.
        Tools_Shared.ToKey(ref key, "Brick");
        Assert.True(catalog.GetItem(ref key, out var item));
        Assert.True(item.IsValid);
        // The group name "Brick" resolves to one of its items, whose full name begins with
        // "Brick_".
        Assert.StartsWith("Brick_", item.FullName);
        Tools_Shared.ToKey(ref key, "Nothing");
        Assert.False(catalog.GetItem(ref key, out _));
    }
}
