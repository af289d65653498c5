// Drives the real game from scene "Splash" the way the host does, once per test run (the engine and
// the game keep static state), and remembers what the boot showed on the way. The stand-in server
// (stubs/Server) answers the game's web services on a free loopback port from before the boot.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Play
{
    public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly List<string> Logs = new List<string>();
    public static List<string> StackAtLoading, StackAtMainMenu;
    public static StandInServer.WebServices Server;
    public static bool CityAndAIReadyAtMainMenu;
    static bool booted, inMain;

    public static string Top => CanvasController.self && CanvasController.self.screenStack.Count > 0 ? CanvasController.self.screenStack.Last().name : null;
    public static List<string> Stack => CanvasController.self.screenStack.Select(t => t.name).ToList();

    public static bool Until(Func<bool> done, int frames = 3000)
    {
        for (int i = 0; i < frames && !done(); i++) Host.Frame();
        return done();
    }

    public static void Frames(int n) { for (int i = 0; i < n; i++) Host.Frame(); }

    // Boots to the Loading screen of scene Splash (the end of J1).
    public static void BootToLoading()
    {
        if (booted) return;
        booted = true;
        Server = new StandInServer.WebServices(new StandInServer.Leaderboards(null));
        Server.Start(0);
        Hosts.Server = "127.0.0.1:" + Server.Port;
        Application.logMessageReceived += (text, stack, type) => { lock (Logs) Logs.Add(type + ": " + text); };
        Host.Boot(DataFolder);
        Assert.True(Until(() => SceneManager.GetActiveScene().name == "Splash" && Top == "Loading(Clone)"), "boot did not reach Loading");
        StackAtLoading = Stack;
    }

    // Goes on by itself from Loading over scene Main to the main menu (J2), noting what was ready then.
    public static void BootToMainMenu()
    {
        BootToLoading();
        if (inMain) return;
        inMain = true;
        Assert.True(Until(() => SceneManager.GetActiveScene().name == "Main" && Top == "MainMenu(Clone)"), "Main did not reach MainMenu: " + SceneManager.GetActiveScene().name + " " + Top + " " + string.Join("\n", Logs.Where(l => l.StartsWith("Exception") || l.Contains("Screen")).Take(20)));
        StackAtMainMenu = Stack;
        CityAndAIReadyAtMainMenu = Generator.active.Loaders == 0 && !AsyncLoader.IsLoading && AIManager.instance.Initalized;
    }
}
