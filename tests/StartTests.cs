/*
 * These tests cover the plug-in's start and stop. They check the patches and version it logs, the
 * eight settings sections and 50 settings it writes, and that edited values persist and are
 * clamped. They also check the carry-over of older layouts with backups, the removal of every
 * patch on quit, and the loader refusing it next to an incompatible plug-in. Settings text is
 * written before the start through Game, and Restart starts the plug-in again on the same folder.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using RealisticSmokeRework;
using UnityEngine;
using Xunit;

// A plug-in that the loader must not load beside this one.
[BepInPlugin("smoke_collision", "Smoke Collision", "1.0.0")]
public class SmokeCollisionPlugin : BaseUnityPlugin { }

public class StartTests
{
    [Fact]
    public void StartPatchesThirteenMethodsAndWritesEverySettingAtItsDefault()
    {
        using var game = new Game();
        // The names logged after "Patched: " are sorted, so the order of patching does not matter.
        string[] patched = Regex.Matches(game.Log, @"Patched: (\S+)").Select(m => m.Groups[1].Value).OrderBy(s => s).ToArray();
        Assert.Equal(new[]
        {
            "FejdStartup.Start", "FejdStartup.Update", "Fireplace.Awake", "Fireplace.CheckWet", "Fireplace.UpdateState",
            "LightFlicker.CustomUpdate", "Smoke.Awake", "Smoke.CustomUpdate", "Smoke.GetTotalSmoke", "SmokeRenderer.LateUpdate",
            "SmokeSpawner.CustomUpdate", "SmokeSpawner.Spawn", "SmokeSpawner.TestBlocked"
        }, patched);
        Assert.Contains("Orrin's Realistic Smoke Rework 0.5.1 loaded.", game.Log);
        Assert.Equal(new[]
        {
            "[1 General]", "[2 Global]", "[3 Flames]", "[4 Flames wind and rain]", "[5 Smoke]", "[6 Smoke visuals]",
            "[7 Smoke wind and weather]", "[8 Performance]"
        }, game.Config.Split('\n').Where(l => l.StartsWith("[")));
        // Lines not starting with # that contain " = " are the setting lines, so this counts
        // settings.
        Assert.Equal(50, Regex.Matches(game.Config, "^[^#\n].* = ", RegexOptions.Multiline).Count);
        Assert.Contains("Rise speed = 1.5\n", game.Config);
        Assert.Contains("Enhanced wind blowout = Visual only\n", game.Config);
    }

    [Fact]
    public void EditedSettingStaysAndIsUsedAndOutOfRangeIsClamped()
    {
        using var game = new Game("[5 Smoke]\nRise speed = 3\nRise speed variance = 0\n[2 Global]\nFuel smoke strength (Global) = 0\n[8 Performance]\nMax amount = 5000\n");
        // The restart shows that the edit survives a second start. Max amount 5000 has been
        // clamped and written back as 1000.
        game.Restart();
        Assert.Contains("Rise speed = 3\n", game.Config);
        Assert.Contains("Max amount = 1000\n", game.Config);
        game.World.Run(3);
        Assert.NotEmpty(game.World.Puffs);
        // Rise speed variance 0 and fuel strength 0 make every puff rise at exactly the edited 3.
        Assert.All(game.World.Puffs, p => Assert.Equal(3f, p.m_vel.y, 3));
    }

    [Fact]
    public void OldLayoutIsBackedUpAndCarriedOver()
    {
        const string old = "[Smoke]\nRise speed = 2.5\n\n[Flames]\nWeak flame size = 0.3\n";
        using var game = new Game(old);
        // The backup holds the old text byte for byte.
        Assert.Equal(old, File.ReadAllText(game.ConfigPath + ".pre-0.4.bak"));
        Assert.Matches(@"\[5 Smoke\][^\[]*\nRise speed = 2.5\n", game.Config);
        // Weak flame size is carried over under its new name, Low fuel flame height.
        Assert.Matches(@"\[3 Flames\][^\[]*\nLow fuel flame height = 0.3\n", game.Config);
        Assert.DoesNotContain("[Smoke]", game.Config);
        Assert.Contains("Carried over 2 saved settings", game.Log);

        // The real loader writes the old sections back; a later change in the new layout stays.
        File.WriteAllText(game.ConfigPath, game.Config.Replace("\nRise speed = 2.5\n", "\nRise speed = 4\n") + old);
        game.Restart();
        // The value 4 in the new layout wins over the 2.5 left in the appended old section.
        Assert.Contains("\nRise speed = 4\n", game.Config);
    }

    [Fact]
    public void SettingsMergedIn051AreBackedUpAndConverted()
    {
        using var game = new Game("[3 Flames]\nRefuel flare hold = 3\n[4 Flames wind and rain]\nWind flame shrink = false\n" +
                                  "[7 Smoke wind and weather]\nFreezing cap height = 20\nCold cap height = 0\n");
        Assert.True(File.Exists(game.ConfigPath + ".pre-0.5.1.bak"));
        // The hold of 3 becomes a flare time of 4.5, the switched-off shrink becomes amount 0, and
        // a cold cap of 0 becomes 30.
        Assert.Contains("Refuel flare time = 4.5\n", game.Config);
        Assert.Contains("Wind flame shrink amount = 0\n", game.Config);
        Assert.Contains("Cold cap height = 30\n", game.Config);
        Assert.DoesNotContain("Refuel flare hold", game.Config);

        // The real loader writes the merged keys back; a later change to the new setting stays.
        File.WriteAllText(game.ConfigPath, game.Config.Replace("Refuel flare time = 4.5", "Refuel flare time = 9") +
                                           "[3 Flames]\nRefuel flare hold = 3\n");
        game.Restart();
        Assert.Contains("Refuel flare time = 9\n", game.Config);
    }

    [Fact]
    public void QuitRemovesEveryPatchOfThePlugin()
    {
        using var game = new Game();
        // Thirteen matches the thirteen patched methods listed in the first test.
        Assert.Equal(13, Game.OwnPatches);
        game.World.Quit();
        Assert.Equal(0, Game.OwnPatches);
    }

    [Fact]
    public void LoaderSkipsThePluginBesideAnIncompatibleOne()
    {
        using var game = new Game();
        // Quitting first removes this test's patches, so any patch counted afterwards would come
        // from the loader.
        game.World.Quit();
        var host = new GameObject("BepInEx_Manager");
        Chainloader.LoadPlugins(typeof(SmokeCollisionPlugin).Assembly, host);
        // With smoke_collision loaded into the same host, loading this plug-in's assembly returns
        // no plug-ins and adds no patches.
        Assert.Empty(Chainloader.LoadPlugins(typeof(Plugin).Assembly, host));
        Assert.Equal(0, Game.OwnPatches);
    }
}
