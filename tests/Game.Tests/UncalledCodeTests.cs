/*
 * Drives public entry points from game and library code directly and checks what they return or
 * change. Covered groups: A* grid marking, the lock-free path stack, reference GUIDs and Poly2Tri
 * triangulation; mesh encoding and loading into fractured chunks; small data helpers, language
 * look-up and palette building; console commands, asset callbacks, AI A* flags, the loading
 * screen, character events, arena bombing data and notification time clamping. Private members are
 * reached by reflection with the Hidden flags. Tests that touch shared state (grid walkability,
 * the console admin flag and command table, registered AI, character odds) save it first and
 * restore it at the end. The extern alias lets the Poly2Tri library types, used as Lib, sit beside
 * the game's Poly2Tri.P2T.
 */
extern alias Poly2TriLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Localization;
using Pathfinding;
using UnityEngine;
using Xunit;
using Lib = Poly2TriLib::Poly2Tri;

// Public code that nothing in the game calls yet (J87-J90), called here the way a caller would.
public class UncalledCodeTests
{
    public UncalledCodeTests() => Play.BootToMainMenu();

    /// <summary>
    /// Reaches non-public members, both static and instance, for the reflection calls below.
    /// </summary>
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    [Fact] // J87
    public void AStarHelperMarksABufferedBoxAndPoly2TriTriangulates()
    {
        var grid = (GridGraph)AstarPath.active.graphs[0];
        // Snapshot of every node's walkability, used for the expected values and restored
        // afterwards.
        bool[] walkable = grid.nodes.Select(n => n.Walkable).ToArray();
        AStarHelper.SetGraph();
        // With a buffer argument of 0, the closed square still reaches two cells past each edge: x
        // 10..12 becomes 8..14 and z 20..22 becomes 18..24. Cells in the wider 6..16 by 16..26
        // window outside it keep their snapshot value.
        AStarHelper.SetNodes(new Int3(10, 0, 20), new Int3(12, 0, 22), 0);
        // The two-cell reach also holds on z here, closing (99, 2) from a box at z 0.
        AStarHelper.SetNodes(new Int3(98, 0, 0), new Int3(99, 0, 0), 0);
        for (int x = 6; x <= 16; x++)
            for (int z = 16; z <= 26; z++)
                Assert.Equal(x >= 8 && x <= 14 && z >= 18 && z <= 24 ? false : walkable[z * grid.Width + x], grid.FastGetNode(x, z).Walkable);
        Assert.False(grid.FastGetNode(99, 2).Walkable);
        for (int i = 0; i < walkable.Length; i++) grid.nodes[i].Walkable = walkable[i];

        var stack = new Pathfinding.Util.LockFreeStack();
        Pathfinding.Path a = new(), b = new();
        stack.Push(a);
        stack.Push(b);
        // PopAll returns the last path pushed, with the earlier one linked through next, and
        // leaves the stack empty.
        Assert.Same(b, stack.PopAll());
        Assert.Same(a, b.next);
        Assert.Null(stack.PopAll());

        var first = new GameObject("Ref13").AddComponent<UnityReferenceHelper>();
        var copy = UnityEngine.Object.Instantiate(first);
        // The GUID is 32 lowercase hex characters, and an instantiated copy gets its own.
        Assert.Matches("^[0-9a-f]{32}$", first.GetGUID());
        Assert.NotEqual(first.GetGUID(), copy.GetGUID());
        UnityEngine.Object.Destroy(first.gameObject);
        UnityEngine.Object.Destroy(copy.gameObject);

        Lib.PolygonPoint P(double x, double y) => new Lib.PolygonPoint(x, y, 0);
        // The L shape has area 4×1 + 1×2 = 6, and its six vertices give 6 − 2 = 4 triangles.
        var lShape = new Lib.Polygon(P(0, 0), P(4, 0), P(4, 1), P(1, 1), P(1, 3), P(0, 3));
        var ring = new Lib.Polygon(P(0, 0), P(10, 0), P(10, 10), P(0, 10));
        // A 10×10 square minus a 2×2 hole gives area 96; 8 vertices and one hole give 8 + 2 − 2 =
        // 8 triangles.
        ring.AddHole(new Lib.Polygon(P(4, 4), P(4, 6), P(6, 6), P(6, 4)));
        Poly2Tri.P2T.Triangulate(lShape);
        Poly2Tri.P2T.Triangulate(new Lib.PolygonSet(ring));
        Assert.Equal(4, lShape.Triangles.Count);
        // Triangle area is half the absolute cross product of two edge vectors.
        double Area(Lib.DelaunayTriangle t) => Math.Abs((t.Points[1].X - t.Points[0].X) * (t.Points[2].Y - t.Points[0].Y) - (t.Points[2].X - t.Points[0].X) * (t.Points[1].Y - t.Points[0].Y)) / 2;
        Assert.Equal(6, lShape.Triangles.Sum(Area), 6);
        Assert.Equal(8, ring.Triangles.Count);
        Assert.Equal(96, ring.Triangles.Sum(Area), 6);
    }

    [Fact] // J88
    public void MeshRoundTripsThroughMeshCollectionToTheFracturedObject()
    {
        var mesh = new Mesh { normals = new[] { Vector3.up, Vector3.up, Vector3.up }, uv = new[] { Vector2.zero, Vector2.right, Vector2.up } };
        mesh.vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 0, 1) };
        mesh.triangles = new[] { 0, 2, 1 };
        mesh.colors32 = new[] { new Color32(1, 2, 3, 4), new Color32(5, 6, 7, 8), new Color32(9, 10, 11, 12) };
        // Load reads ResourcePath plus ".bytes", which is the file written below.
        var collection = new MeshCollection { DataFile = new GOER { ResourcePath = System.IO.Path.Combine(Application.persistentDataPath, "Meshes13") } };
        Assert.NotEqual(Guid.Empty, collection.Add(mesh));
        // Adding null yields Guid.Empty instead of an id.
        Assert.Equal(Guid.Empty, collection.Add(null));
        var record = MeshCollection.EncodedMesh.Create(mesh);
        var bytes = new MemoryStream();
        record.Write(new BinaryWriter(bytes));
        // One encoded triangle record writes 168 bytes.
        Assert.Equal(168, bytes.Length);
        var building = new GameObject("Building13").AddComponent<FracturedObject>();
        var piece = new GameObject("Piece", typeof(MeshFilter)).AddComponent<FracturedChunk>();
        // A chunk finds its mesh by the record id written as a string.
        piece.MeshGuid = record.id.ToString();
        piece.transform.SetParent(building.transform);
        // Quick decodes share a frame: sixty small meshes do not take sixty frames.
        var more = Enumerable.Range(0, 59).Select(i => new GameObject("Piece" + i, typeof(MeshFilter)).AddComponent<FracturedChunk>()).ToList();
        // Appends 59 more records to the same stream, each with its own id, so the file holds 60.
        foreach (var chunk in more)
        {
            var extra = MeshCollection.EncodedMesh.Create(mesh);
            extra.Write(new BinaryWriter(bytes));
            chunk.MeshGuid = extra.id.ToString();
            chunk.transform.SetParent(building.transform);
        }
        File.WriteAllBytes(collection.DataFile.ResourcePath + ".bytes", bytes.ToArray());
        collection.Load(building);
        Assert.True(Play.Until(() => more.All(c => c.GetComponent<MeshFilter>().sharedMesh), 30));
        Assert.True(piece.GetComponent<MeshFilter>().sharedMesh);
        var loaded = piece.GetComponent<MeshFilter>().sharedMesh;
        // The decoded mesh matches the source in vertices, triangles, colours and uv.
        Assert.Equal(mesh.vertices, loaded.vertices);
        Assert.Equal(mesh.triangles, loaded.triangles);
        Assert.Equal(mesh.colors32, loaded.colors32);
        Assert.Equal(mesh.uv, loaded.uv);
        UnityEngine.Object.Destroy(building.gameObject);
    }

    [Fact] // J89
    public void DataHelpersKeepAndRebuildTheirValues()
    {
        // A default Pair fills a string with "" and a list with an empty list; an int stays 0.
        var empty = new Pair<string, List<int>>();
        Assert.Equal("", empty.one);
        Assert.Empty(empty.two);
        Assert.Equal(0, new Pair<int, int>().two);
        var pair = new Pair<int, string>(3, "abc");
        Assert.Equal("|3 -> abc|", pair.ToString());
        // One is a loosely typed setter: an int is stored, and a string for an int slot throws
        // InvalidCastException.
        pair.One = 5;
        Assert.Equal(5, pair.one);
        Assert.Throws<InvalidCastException>(() => pair.One = "x");

        var item = new ColorItem { Name = "Red" };
        int changes = 0;
        item.Sub(() => changes++);
        item.Color = new Color32(200, 10, 20, 255);
        // Right after the assignment Color reads back white; DoOption(0) then makes the set colour
        // appear.
        Assert.Equal(new Color32(255, 255, 255, 255), item.Color);
        item.DoOption(0);
        Assert.Equal(new Color32(200, 10, 20, 255), item.Color);
        var back = ItemCatalog.Item.FromHash<ColorItem>(item.ToHash());
        Assert.True(back.IsValid && back.HasColor && !back.HasTexture);
        Assert.Equal(item.Color, back.Color);
        // The callback registered with Sub fired once across the assignment, the option and the
        // round trip.
        Assert.Equal(1, changes);

        Assert.Equal("eng", ISOImporter.ISO);
        var getString = typeof(Language).Assembly.GetType("Localization.GetString");
        Func<Language, string> iso3 = l => l.ISO3;
        var find = typeof(Manager).GetMethod("Find", Hidden);
        // GetString is a non-public delegate type and Find is private, so both are reached by
        // reflection. The ISO3 getter becomes that delegate, and Find matches "DEU" against each
        // language's ISO3.
        var german = (Language)find.Invoke(null, new object[] { "DEU", Delegate.CreateDelegate(getString, iso3.Target, iso3.Method) });
        Assert.Equal("German", german.Name);
        Assert.Equal("de", german.ISO2);

        var tex = new Texture2D(4, 4);
        // Pixel i gets red = column/4 and green = row/4, so each pixel has a distinct colour.
        tex.SetPixels(Enumerable.Range(0, 16).Select(i => new Color(i % 4 / 4f, i / 4 / 4f, 0.5f, 1)).ToArray());
        var pallet = new Pallet { SizeX = 2, SizeY = 2, Pallet_Tex = tex };
        typeof(Pallet).GetMethod("BuildColors", Hidden).Invoke(pallet, null);
        Assert.True(pallet.BuiltColors);
        Assert.Equal(4, pallet.colors.Count);
        // A 4-pixel texture split 2×2 gives 2-pixel cells. Each cell is sampled at x*2+1, y*2+1:
        // cell (1,0) reads pixel (3,1) and cell (0,1) reads pixel (1,3).
        Assert.Equal((Color32)tex.GetPixel(3, 1), pallet.GetColor(1, 0));
        Assert.Equal((Color32)tex.GetPixel(1, 3), pallet.GetColor(0, 1));
    }

    [Fact] // J90
    public void EntryPointsAnswerTheirCallers()
    {
        // Saves the admin flag, which is restored at the end of this block.
        bool admin = DC.IsAdmin;
        DC.IsAdmin = true;
        string heard = null;
        // Registered as "Echo13", run as "ECHO13" and removed as "echo13", so names match
        // regardless of case. The handler gets the whole line, and Substring(7) drops "ECHO13 ".
        DC.AddCommand("Echo13", s => { heard = s; DC.Log(s.Substring(7), DC.Person.All, "Console13"); });
        DC.RunCommand("ECHO13 hello there");
        DC.RunCommand("nosuch13 x");
        Assert.Equal("ECHO13 hello there", heard);
        Assert.Contains(DC.GetLogs(1000, DC.Person.All, DC.LogType.Info, "console13"), l => l.data == "hello there");
        Assert.Contains(DC.GetLogs(DC.Person.All, DC.LogType.All, "console"), l => l.data == "Unknown Command nosuch13 x");
        // Removes the test command so the table is as it was.
        DC.CommandLookup.Remove("echo13");
        DC.IsAdmin = admin;

        var hits = new List<MeshFilter>();
        AssetCatalogCallback.Add<MeshFilter>("Probe13", hits.Add);
        // Registering the same callback twice makes it fire twice for each match.
        AssetCatalogCallback.Add<MeshFilter>("Probe13", hits.Add);
        var root = new GameObject("Lamp_Probe13", typeof(MeshFilter));
        var other = new GameObject("Other", typeof(MeshFilter));
        var inner = new GameObject("Probe13_B", typeof(MeshFilter));
        other.transform.SetParent(root.transform);
        inner.transform.SetParent(other.transform);
        // Matches root "Lamp_Probe13" and inner "Probe13_B" but not "Other", even though inner
        // sits under it; each match fires both registrations.
        AssetCatalogCallback.ExecuteOn(root);
        Assert.Equal(new[] { root, root, inner, inner }, hits.Select(f => f.gameObject));
        UnityEngine.Object.Destroy(root);

        var ais = new[] { AIManager.AIType.Pedestrian, AIManager.AIType.Vehicle }.Select(type =>
        {
            var go = new GameObject("AI13");
            // The objects stay inactive so the AI components do not run while registered.
            go.SetActive(false);
            var ai = go.AddComponent<AIBase>();
            ai.aiType = type;
            AIManager.RegisterAI(ai);
            return ai;
        }).ToArray();
        AIManager.DoAIAstarCheck();
        // The check turns the A* clamp on for the pedestrian and off for the vehicle.
        Assert.Equal(new[] { true, false }, ais.Select(ai => ai.runAStarClamp));
        foreach (var ai in ais) { AIManager.RegisteredAI[ai.aiType].Remove(ai); UnityEngine.Object.Destroy(ai.gameObject); }

        var stack = Play.Stack;
        int logged = Play.Logs.Count;
        CanvasController.self.GetComponentsInChildren<LoadingMenu>(true).Single().OnGameLoaded();
        Assert.True(Play.Until(() => Play.Logs.Skip(logged).Any(l => l.Contains("Opening Screen: MainMenu")), 300));
        // Running OnGameLoaded again logs the main menu opening and leaves the screen stack
        // unchanged.
        Assert.Equal(stack, Play.Stack);

        var chars = CharacterEventManager.eventData.Select(e => CharacterManager.FindCharacter(e.charID)).ToArray();
        // Keeps each event character's unlock fields so they can be restored after the deserialize
        // calls.
        var kept = chars.Select(c => (c.unlockState, c.unlockOdds, c.borrowOdds, c.purchaseOdds)).ToArray();
        var events = new GameObject("Events13").AddComponent<CharacterEventManager>();
        foreach (var c in chars) c.unlockOdds = 1;
        // Version 1 data leaves the odds as they were; version 2 sets each character to
        // NotAvailable with zero odds.
        events.DeserializeData(new Hashtable { { "version", 1 } });
        Assert.All(chars, c => Assert.Equal(1, c.unlockOdds));
        events.DeserializeData(new Hashtable { { "version", 2 } });
        Assert.All(chars, c => Assert.Equal(((int)CharacterInfo.UnlockState.NotAvailable, 0f), (c.unlockState, c.unlockOdds)));
        for (int i = 0; i < chars.Length; i++) (chars[i].unlockState, chars[i].unlockOdds, chars[i].borrowOdds, chars[i].purchaseOdds) = kept[i];
        UnityEngine.Object.Destroy(events.gameObject);

        // The base event builds no server-side data.
        Assert.Null(new ArenaEventManager.ArenaEvent().BuildServerSideData());
        var data = new ArenaEventManager.AreaWipeBombing { spawnPoints = new Transform[6] }.BuildServerSideData();
        int seed = data.Get<int>("pSeed"), offset = data.Get<int>("pSeedOffset");
        Assert.InRange(offset, 0, 5);
        // With six spawn points, (seed*i + offset) % 6 over i = 0..5 must hit all six indices, so
        // the order is a full permutation.
        Assert.Equal(6, Enumerable.Range(0, 6).Select(i => (seed * i + offset) % 6).Distinct().Count());
        // Five of the stagger values lie between 0 and 1.
        Assert.Equal(5, data.Get<List<float>>("staggers").Count(s => s >= 0 && s <= 1));

        // A morning time before 10:00 moves to 10:00 the same day, an afternoon time is kept, and
        // a late evening time moves to 10:00 the next day.
        Assert.Equal(new DateTime(2024, 5, 6, 10, 0, 0), NotificationManager.ClampTime(new DateTime(2024, 5, 6, 7, 45, 30)));
        Assert.Equal(new DateTime(2024, 5, 6, 13, 20, 0), NotificationManager.ClampTime(new DateTime(2024, 5, 6, 13, 20, 0)));
        Assert.Equal(new DateTime(2024, 5, 7, 10, 0, 0), NotificationManager.ClampTime(new DateTime(2024, 5, 6, 21, 15, 10)));
    }
}
