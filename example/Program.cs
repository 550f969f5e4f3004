// Starts the plug-in the way the game does and plays the player's commands from standard input,
// one a line. Its settings file is BepInEx/config/DallaNo.RealisticSmokeRework.cfg under the
// current directory.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using RealisticSmokeRework;
using UnityEngine;

// The effect flags are printed after the constructor has loaded the plug-in and built the fire, so
// they show the state the fire has once loading is done.
var world = new World(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
foreach (EffectList.EffectData effect in world.FuelEffects)
    Console.WriteLine($"Fuel-added effect {effect.m_prefab.name}: {(effect.m_enabled ? "enabled" : "disabled")}");

// Numbers are read with the invariant culture, so "0.5" means one half whatever the machine's
// locale. Text that is not a number throws FormatException, which the catch below reports.
float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

string line;
// ReadLine gives null at the end of input, which ends the loop like quit, so the unload steps
// after it still run.
while ((line = Console.ReadLine()) != null)
{
    // Repeated spaces give no empty words, and a blank line gives none at all, which the next line
    // skips.
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    if (w[0] == "quit") break;
    try
    {
        switch (w[0])
        {
            // A missing argument makes w[1] throw IndexOutOfRangeException. For example, "run 2.5"
            // plays two whole seconds with two status lines, then 0.5 s more without one.
            case "run": world.Run(F(w[1]), Console.WriteLine); break;
            case "fuel": world.Fuel(F(w[1])); break;
            case "wind": world.Wind(F(w[1])); break;
            case "rain": world.Rain(w[1] == "on"); break;
            case "weather": world.Weather(w[1]); break;
            // Seven numbers follow the name: the centre, then the size. For example, "piece roof 0
            // 3 0 4 0.2 4" places a thin 4 m square 3 m above the fire.
            case "piece": world.Piece(w[1], new Vector3(F(w[2]), F(w[3]), F(w[4])), new Vector3(F(w[5]), F(w[6]), F(w[7]))); break;
            case "menu": world.Menu(F(w[1]), F(w[2]), F(w[3]), F(w[4]), Console.WriteLine); break;
            default: Console.WriteLine("Commands: run SECONDS, fuel N, wind INTENSITY, rain on|off, weather warm|cold|freezing, piece NAME X Y Z SX SY SZ, menu SECONDS WINDX WINDZ INTENSITY, quit"); break;
        }
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
    {
        // Only bad numbers and missing words are caught, so the loop goes on to the next line; any
        // other exception ends the program.
        Console.WriteLine($"Could not read '{line}': {e.Message}");
    }
}

// Destroying the loader runs the plug-in's OnDestroy before the patches are counted.
world.Quit();
// Counts every patched method whose Harmony patch info lists the plug-in's GUID among its owners.
int left = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid));
Console.WriteLine($"Plug-in unloaded; Harmony patches left under {Plugin.PluginGuid}: {left}");
