/*
 * Boots the game to the main menu before each test, then checks the main menu, the city
 * generator's block, height and walkability queries, start-position claiming, pedestrian spawning
 * and spawn filtering, the character table and palette catalog look-ups. The tests read shared
 * statics such as Generator.active, AIManager, CharacterManager and Player.Local. Tests that
 * change the world put it back before returning, often in a finally block, so later tests see the
 * booted city. BlockAt is the shared helper that maps a world position to the generated block
 * under it.
 */
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Scene Main: the city, its world queries, the AI population and the main menu.
public class MainSceneTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this constructor runs the boot before each
    /// one.
    /// </summary>
    public MainSceneTests() => Play.BootToMainMenu();

    /// <summary>
    /// Splits a world position into a grid coordinate and a ratio inside that cell, then returns
    /// the block created there; callers pass the ratio to WorldtoLocal to find the cell inside the
    /// block.
    /// </summary>
    static Block BlockAt(Vector3 pos, out Vector3 ratio)
    {
        Generator.active.GetCoordAndRatio(pos, out var coord, out ratio);
        // Fails the test instead of returning null when no block holder covers the position.
        Assert.True(Generator.active.GetBlock(coord, out var holder));
        return holder.CreatedBlock;
    }

    [Fact] // J2, J6
    public void LoadingOpensTheMainMenuOnceCityAndAIAreReady()
    {
        Assert.Equal(new[] { "MainMenu(Clone)" }, Play.StackAtMainMenu);
        Assert.True(Play.CityAndAIReadyAtMainMenu);
        var menu = CanvasController.self.transform.Find("MainMenu(Clone)").gameObject; // Get's lookup is cleared by ScreenStackTests' own canvas
        string Text(string n) => menu.transform.Find(n).GetComponent<TextMeshProUGUI>().text;
        Assert.Equal(SaveData.HighScore.ToString(), Text("HighScore"));
        // StartsWith rather than Equal, because the coin label carries more text after the number.
        Assert.StartsWith(SaveData.Coins.ToString(), Text("Coins"));
        var buttons = menu.GetComponentsInChildren<Button>().Select(b => b.name).ToList();
        // The first set must be a subset of the second, so this passes when every button under the
        // menu is one of these five names; it does not demand that all five exist.
        Assert.Subset(buttons.ToHashSet(), new[] { "Play", "Characters", "Leaderboards", "Settings", "Arena" }.ToHashSet());
    }

    [Fact] // J22
    public void TheCityIsBuiltAroundThePlayerWithHeightsAndWalkData()
    {
        var block = BlockAt(Player.Local.transform.position, out _);
        Assert.Equal("Burrough_Tutorial(Clone)", block.name);
        Assert.NotNull(block.HeightMap);
        Assert.NotNull(block.walkMask);
        // The player stands on the generated surface: the height query matches its y to two
        // decimal places.
        Assert.Equal(Generator.active.getHeight(Player.Local.transform.position), Player.Local.transform.position.y, 2);
    }

    [Fact] // J23
    public void HeightQueriesReadTheBlockUnderTheRotatedCell()
    {
        var pos = new Vector3(-123, 0, 77);
        var block = BlockAt(pos, out var ratio);
        // Writes a height into the exact cell under pos through the block's own local coordinates.
        // The world query can only read it back if both paths map pos to the same cell.
        block.WorldtoLocal(ratio, out int x, out int z);
        block.setHeight(x, z, 12.5f);
        // The finally resets the cell to 0 so later tests see it as before.
        try { Assert.Equal(12.5f, Generator.active.getHeight(pos)); }
        finally { block.setHeight(x, z, 0); }
        // A point far outside the city returns -76; the pedestrian test checks against this same
        // value.
        Assert.Equal(-76f, Generator.active.getHeight(new Vector3(60000, 0, 60000)));
    }

    [Fact] // J23
    public void MarkBoundsClosesAndReopensWalkableNodes()
    {
        var pos = new Vector3(-150, 0, 150);
        // The box is 20 wide on x and z around pos, so a point 40 units along x is outside its
        // half-width of 10 and stays walkable.
        var area = new Bounds(pos, new Vector3(20, 10, 20));
        Generator.active.MarkBounds(area, false, false);
        Assert.False(Generator.active.getNode(pos).walkable);
        Assert.True(Generator.active.getNode(pos + new Vector3(40, 0, 0)).walkable);
        // Reopening the same box restores walkability for later tests.
        Generator.active.MarkBounds(area, true, false);
        Assert.True(Generator.active.getNode(pos).walkable);
    }

    [Fact] // J23
    public void StartPositionsAreClaimedFromTheBlockAndReleasedBack()
    {
        var block = BlockAt(Vector3.zero, out _);
        var claimed = Generator.active.ClaimStartPosition(Vector3.zero);
        // The claimed world point must be one of the block's local start positions moved into
        // world space.
        Assert.Contains(block.StartPositions, p => Vector3.Distance(block.transform.TransformPoint(p), claimed) < 0.01f);
        Generator.active.ReleaseStartPosition(claimed);
        // Claims as many positions as the block lists and expects the released one among them,
        // which shows that release handed it back.
        var again = Enumerable.Range(0, block.StartPositions.Count).Select(_ => Generator.active.ClaimStartPosition(Vector3.zero)).ToList();
        Assert.Contains(again, p => Vector3.Distance(p, claimed) < 0.01f);
        // Releases every claim so the block's positions are free again for other tests.
        foreach (var p in again) Generator.active.ReleaseStartPosition(p);
    }

    [Fact] // J34
    public void AIManagerSpawnsPedestriansNearThePlayerOnTheCity()
    {
        // Spawning takes time after boot, so this polls with a limit of 600 until a pedestrian is
        // registered.
        Assert.True(Play.Until(() => AIManager.RegisteredAI[AIManager.AIType.Pedestrian].Count > 0, 600));
        var ped = AIManager.RegisteredAI[AIManager.AIType.Pedestrian][0];
        Assert.True(ped.gameObject.activeInHierarchy);
        Assert.True(Vector3.Distance(ped.transform.position, Player.Local.transform.position) < 600);
        // The pedestrian is over the city, not at the out-of-city height seen in the height test.
        Assert.NotEqual(-76f, Generator.active.getHeight(ped.transform.position));
    }

    [Fact] // J34
    public void SpawnPositionsAreMovedOffRoadsAndRefusedInsideNoAIAreas()
    {
        var spawner = AIManager.instance.spawners[0];
        // An x of blockSize/2 + 5 is a point the test treats as on a road. The spawner moves x out
        // to blockSize/2 + roadBuffer, reports 1 as the x modifier and leaves z at 40.
        var onRoad = new Vector3(AIManager.blockSize / 2 + 5, 0, 40);
        var moved = spawner.ApplyOffRoadMod(onRoad, out float mx, out _);
        Assert.Equal(1f, mx);
        Assert.Equal(AIManager.blockSize / 2 + AIManager.roadBuffer, moved.x, 3);
        Assert.Equal(40f, moved.z);

        // A temporary 50-unit box at (300, 0, 300) spans ±25 on each axis, so (310, 0, 290) is
        // inside it and (360, 0, 300) is outside.
        var area = new GameObject("NoAI");
        area.AddComponent<BoxCollider>().size = new Vector3(50, 50, 50);
        area.transform.position = new Vector3(300, 0, 300);
        area.AddComponent<NoAIArea>();
        try
        {
            Assert.False(AISpawner.IsValidSpawnPosition(new Vector3(310, 0, 290)));
            Assert.True(AISpawner.IsValidSpawnPosition(new Vector3(360, 0, 300)));
        }
        finally { Object.DestroyImmediate(area); }
        Assert.True(AISpawner.IsValidSpawnPosition(new Vector3(310, 0, 290)));
    }

    [Fact] // J47
    public void CharacterManagerHasItsTableAndTheSelectedCharacter()
    {
        Assert.True(CharacterManager.hasInit);
        // Each character's myIndex equals its position in allCharacters.
        Assert.All(CharacterManager.allCharacters.Select((c, i) => (c, i)), x => Assert.Equal(x.i, x.c.myIndex));
        Assert.StartsWith("001", CharacterManager.Current.devName);
        Assert.True(CharacterManager.Current.Obtained > 0);
        // ToString gives "CIND:", the index, ":", then devName and visualName joined by a dash.
        Assert.Equal("CIND:0:" + CharacterManager.allCharacters[0].devName + "-" + CharacterManager.allCharacters[0].visualName, CharacterManager.allCharacters[0].ToString());
        // A character built outside the table has index -1, and an empty visual name leaves only
        // the trailing dash.
        Assert.Equal("CIND:-1:999_Stray-", new CharacterInfo { devName = "999_Stray" }.ToString());
    }

    [Fact] // J31: catalog look-ups by key
    public void PaletteCatalogFindsItemsByKeyAndFallsBackToARandomValidChild()
    {
        var rpi = ItemCatalog.Catalog<Rampage_PalletItem>.GetInstance("RPI");
        var key = new ObjectKey();
        // ToKey fills the key from an underscore-separated name.
        Tools_Shared.ToKey(ref key, "Multiplayer_Player_0");
        Assert.True(rpi.GetItem(ref key, out var item));
        Assert.True(item.IsValid);
        // "Multiplayer" names a parent, not an item. The look-up still succeeds by picking a
        // random child and rewrites the key in place to that child's path, which the join below
        // checks.
        Tools_Shared.ToKey(ref key, "Multiplayer");
        Assert.True(rpi.GetItem(ref key, out var random));
        Assert.StartsWith("Multiplayer_Player_", random.FullName);
        Assert.Equal(random.FullName, string.Join("_", Enumerable.Range(0, key.Length).Select(i => key[i].ToString())));
    }

    [Fact] // rule of J31
    public void AnItemsOwnPaletteIsKeptWhenItIsSavedAndLoadedAgain()
    {
        // The item's own palette sits in the nested "p" table; ToHash writes it out for the
        // reload.
        var saved = ItemCatalog.Item.FromHash<Rampage_PalletItem>(new Hashtable { { "n", "Own" }, { "x", 1 }, { "y", 0 }, { "p", new Hashtable { { "x", 2 }, { "y", 1 } } } }).ToHash();
        var loaded = ItemCatalog.Item.FromHash<Rampage_PalletItem>(saved);
        Assert.True(loaded.HasPallet);
        // The reloaded item keeps its palette, with the palette x of 2.
        Assert.Equal(2, ((IDictionary)loaded.ToHash()["p"])["x"]);
    }
}
