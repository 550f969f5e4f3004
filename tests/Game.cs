// Starts the plug-in as the game does, in a world built by the example's host, with its settings
// file in a folder of its own, and keeps what it logs.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using RealisticSmokeRework;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Game : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new StringWriter();
    public readonly string Folder = Directory.CreateTempSubdirectory("smoke").FullName;
    public World World;

    // settings: the settings file's text before the start, if any.
    public Game(string settings = null)
    {
        if (settings != null) File.WriteAllText(ConfigPath, settings);
        Console.SetOut(_log);
        World = new World(Folder);
    }

    public string ConfigPath => Path.Combine(Folder, Plugin.PluginGuid + ".cfg");
    public string Config => File.ReadAllText(ConfigPath);
    public string Log => _log.ToString();

    public static int OwnPatches => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid));

    public void Restart()
    {
        World.Quit();
        World = new World(Folder);
    }

    public void Dispose()
    {
        Engine.Clear();
        Console.SetOut(_console);
        Directory.Delete(Folder, true);
    }
}
