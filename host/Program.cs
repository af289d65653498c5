// The start: Unity's part only. Points the engine stand-in at src/Resources and src/Scenes and at a
// data folder (setting GAME_DATA, default ./data) for PlayerPrefs and persistentDataPath, loads scene
// "Splash", runs frames at 30 a second, and reads typed commands from standard input:
//   wait SECONDS | screen | click NAME|PATH | touch X Y | drag X Y | release | find NAME | quit
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Host
{
    public const float FrameTime = 1f / 30f;

    public static string FindSource()
    {
        for (var dir = new DirectoryInfo(Directory.GetCurrentDirectory()); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "src", "Game.csproj"))) return Path.Combine(dir.FullName, "src");
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "src", "Game.csproj"))) return Path.Combine(dir.FullName, "src");
        throw new DirectoryNotFoundException("src/Game.csproj not found above the working directory");
    }

    // Sets the stand-in's folders and asks for the first scene; the next frame loads it.
    public static void Boot(string dataFolder, string scene = "Splash")
    {
        var src = FindSource();
        // Descriptions name the game's and the plug-ins' component types: have both assemblies loaded.
        _ = typeof(CanvasController).Assembly; _ = typeof(AstarPath).Assembly;
        Resources.Root = Path.Combine(src, "Resources");
        SceneManager.Root = Path.Combine(src, "Scenes");
        // The A* grid reads walkability and height from the city's blocks, as the studio's grid graph did.
        AstarPath.WalkableProvider = p => Generator.active == null || Generator.active.getNode(p).walkable;
        AstarPath.HeightProvider = p => Generator.active == null ? 0f : Generator.active.getHeight(p);
        Application.persistentDataPath = Path.GetFullPath(dataFolder);
        Directory.CreateDirectory(Application.persistentDataPath);
        SceneManager.LoadScene(scene);
    }

    public static void Frame()
    {
        try { Engine.Step(FrameTime); }
        catch (Exception e) { Debug.LogException(e); }
    }

    public static void Main(string[] args)
    {
        Boot(Environment.GetEnvironmentVariable("GAME_DATA") ?? "data");
        var lines = new BlockingCollection<string>();
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        double next = 0;
        float waitUntil = 0;
        while (!Application.Quitting)
        {
            next += FrameTime;
            Frame();
            var sleep = next - clock.Elapsed.TotalSeconds;
            if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
            while (Time.unscaledTime >= waitUntil && lines.TryTake(out var line))
            {
                Console.WriteLine("> " + line);
                // A game script that throws under a click is logged, as Unity does, and the game goes on.
                try { waitUntil = Commands.Run(line); }
                catch (Exception e) { Debug.LogException(e); }
                if (Application.Quitting) break;
            }
            if (lines.IsCompleted && Time.unscaledTime >= waitUntil) Application.Quit();
        }
        PlayerPrefs.Save();
        // As Unity does on quit, every object is destroyed, so the game's OnDestroy stops its worker threads.
        Engine.Reset();
    }
}
