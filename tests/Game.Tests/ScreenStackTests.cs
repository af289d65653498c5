/*
 * Checks CanvasController's screen stack on a controller built just for the test, with three bare
 * screens whose Probe records each message the controller sends them. Waking a controller clears
 * its static screen table, so the constructor copies the table first. Dispose destroys the test
 * canvas, restores the game's controller and refills the table.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// CanvasController's open/overlay/underlay/popup/close rules (J5) on a canvas of its own.
public class ScreenStackTests : System.IDisposable
{
    /// <summary>
    /// The methods are reached by name through Unity's messages, so they can be private; the list
    /// shows which messages arrived and in what order.
    /// </summary>
    public class Probe : MonoBehaviour
    {
        public List<string> got = new List<string>();
        void Open(EasyDictionary d) => got.Add("Open");
        void OnLoseFocus() => got.Add("Lose");
        void OnGainFocus() => got.Add("Gain");
        void Dispose() => got.Add("Dispose");
    }

    readonly CanvasController previous = CanvasController.self;
    readonly CanvasController cc;
    readonly Transform a, b, c;
    // The screen table is static and a waking controller clears it: the game's table is put back after.
    static readonly System.Reflection.FieldInfo Table = typeof(CanvasController).GetField("Lookup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
    readonly Dictionary<string, GameObject> table;

    public ScreenStackTests()
    {
        Play.BootToLoading();
        // Copied before AddComponent below, because adding the component wakes the controller and
        // clears this table.
        table = new Dictionary<string, GameObject>((Dictionary<string, GameObject>)Table.GetValue(null));
        var canvas = new GameObject("TestCanvas");
        cc = canvas.AddComponent<CanvasController>();
        Transform Screen(string n) { var s = new GameObject(n); s.transform.SetParent(canvas.transform); s.AddComponent<Probe>(); return s.transform; }
        a = Screen("A"); b = Screen("B"); c = Screen("C");
    }

    public void Dispose()
    {
        // DestroyImmediate removes the test canvas at once, before anything else runs.
        Object.DestroyImmediate(cc.gameObject);
        CanvasController.self = previous;
        var now = (Dictionary<string, GameObject>)Table.GetValue(null);
        now.Clear();
        // The saved entries go back into the dictionary the field already holds, instead of
        // replacing it.
        foreach (var kv in table) now.Add(kv.Key, kv.Value);
    }

    List<string> Names => cc.screenStack.Select(t => t.name).ToList();
    static List<string> Got(Transform t) => t.GetComponent<Probe>().got;

    [Fact]
    public void OpenReplacesAndOverlayStacks()
    {
        cc.OpenScreen(a);
        cc.OverlayScreen(b);
        Assert.Equal(new[] { "A", "B" }, Names);
        Assert.Equal(new[] { "Open", "Lose" }, Got(a));
        cc.OpenScreen(c);
        Assert.Equal(new[] { "A", "C" }, Names);
        Assert.False(b.gameObject.activeSelf);
        Assert.Equal(new[] { "Open" }, Got(b)); // Dispose is broadcast after SetActive(false): inactive objects get no messages
        // The opened screen becomes the last child, which draws on top.
        Assert.Equal(c, cc.transform.GetChild(cc.transform.childCount - 1));
    }

    [Fact]
    public void UnderlayPutsTheNewScreenBehindTheTop()
    {
        cc.OpenScreen(a);
        cc.OverlayScreen(b);
        cc.UnderlayScreen(c);
        Assert.Equal(new[] { "A", "C", "B" }, Names);
        // The underlaid screen joins the stack below the top, and the top screen stays the last
        // child.
        Assert.Equal(b, cc.transform.GetChild(cc.transform.childCount - 1));
    }

    [Fact]
    public void ClosingTheTopGivesFocusBackAndReopeningMovesToTop()
    {
        cc.OpenScreen(a);
        cc.OverlayScreen(b);
        // Overlaying a screen already in the stack moves it to the top instead of adding it twice.
        cc.OverlayScreen(a);
        Assert.Equal(new[] { "B", "A" }, Names);
        cc.CloseCurrent();
        Assert.Equal(new[] { "B" }, Names);
        Assert.Equal("Gain", Got(b).Last());
        cc.CloseScreen(b, false);
        Assert.Empty(Names);
    }

    [Fact]
    public void PopupIsACopyNamedAfterItsPrefabAndBasicPopupRunsOnClose()
    {
        bool closed = false;
        // The popup is made from the named prefab, and its OnClose action runs when
        // BasicPopup.Close is called.
        cc.OpenPopup("Pop13_Loading", new EasyDictionary().Add("OnClose", (System.Action)(() => closed = true)));
        var popup = CanvasController.Get("Pop13_Loading");
        Assert.NotNull(popup);
        Assert.Equal(cc.transform, popup.transform.parent);
        popup.GetComponent<BasicPopup>().Close();
        Assert.True(closed);
        Assert.Null(CanvasController.Get("Pop13_Loading"));
    }
}
