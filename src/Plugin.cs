/*
 * Loads the mod under BepInEx, registers every player setting and then applies the Harmony
 * patches. ModConfig.Bind scans the existing config file twice before it binds anything. The first
 * scan looks for section names from the older layout, whose values Add copies into the matching
 * new entries as each one is bound. The second looks for keys that were later merged into other
 * settings, which ApplyFold converts once every entry exists. Both scans back up the file before
 * any value changes, and the file is written only once, at the end. BuildIgnoredSet combines the
 * built-in and player-given prefab names into one case-insensitive lookup.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

#nullable enable

namespace RealisticSmokeRework;

/// <summary>
/// BepInEx will not load this plugin while the plugin with the GUID named in the incompatibility
/// attribute is also installed.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInIncompatibility("smoke_collision")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves as both the BepInEx plugin id and the Harmony instance id, so UnpatchAll(PluginGuid)
    /// removes only the patches made under this id.
    /// </summary>
    public const string PluginGuid = "DallaNo.RealisticSmokeRework";
    public const string PluginName = "Orrin's Realistic Smoke Rework";
    public const string PluginVersion = "0.5.1";

    /// <summary>
    /// Static so ModConfig can log. It is null until Awake assigns it, and the code that uses it
    /// with ! relies on Awake having run.
    /// </summary>
    internal static ManualLogSource? Log;
    /// <summary>
    /// Kept so OnDestroy can remove the patches that this instance applied.
    /// </summary>
    private Harmony? _harmony;

    private void Awake()
    {
        // Assigned first because the migration steps inside Bind already log through Plugin.Log.
        Log = Logger;
        // Settings are bound before any patch is applied, so every ModConfig field is assigned by
        // the time a patched method can run.
        ModConfig.Bind(Config);
        _harmony = new Harmony(PluginGuid);
        // PatchAll finds the Harmony patch classes in this assembly and applies them.
        _harmony.PatchAll();
        // Logs each hooked method by declaring type and name, so the log shows which game methods
        // the mod changes.
        foreach (MethodBase patched in _harmony.GetPatchedMethods())
        {
            Log.LogInfo("Patched: " + patched.DeclaringType?.Name + "." + patched.Name);
        }
        Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
    }

    /// <summary>
    /// Removes every patch made under this plugin's Harmony id when the plugin object is destroyed.
    /// The null check covers destruction before Awake set the instance.
    /// </summary>
    private void OnDestroy() => _harmony?.UnpatchAll(PluginGuid);
}

/// <summary>
/// Holds every setting as a static ConfigEntry field. Each field stays null until Bind assigns it,
/// and the null! initialisers only silence the nullable checks.
/// </summary>
internal static class ModConfig
{
    // Prefab names that smoke ignores. Built-in first, then any extra ids from the config.
    internal static readonly string[] DefaultIgnoredObjectIds =
    {
        "darkwood_decowall",
        "iron_floor_1x1",
        "iron_floor_2x2",
        "iron_grate",
        "iron_wall_1x1",
        "iron_wall_2x2",
        "wood_stair",
        "wood_stepladder"
    };

    /// <summary>
    /// Comma-separated text that BuildIgnoredSet splits, trims and adds to the built-in names.
    /// </summary>
    internal static ConfigEntry<string> ExtraIgnoredObjectIds = null!;
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<bool> FlameEffects = null!;
    internal static ConfigEntry<float> LifetimeMultiplier = null!;
    internal static ConfigEntry<float> RecheckInterval = null!;
    internal static ConfigEntry<int> MaxAmount = null!;
    internal static ConfigEntry<float> SmokeSizeMultiplier = null!;
    internal static ConfigEntry<float> ColliderSizeMultiplier = null!;
    internal static ConfigEntry<float> RequiredSpace = null!;
    internal static ConfigEntry<float> ColdCapHeight = null!;
    internal static ConfigEntry<float> RainDecayBoost = null!;
    internal static ConfigEntry<float> RiseSpeed = null!;
    internal static ConfigEntry<float> WindTurbulence = null!;
    internal static ConfigEntry<float> SpawnTimingVariance = null!;
    internal static ConfigEntry<float> FireSizeEffect = null!;
    internal static ConfigEntry<float> SmokeExpansion = null!;
    internal static ConfigEntry<float> FluePuffSize = null!;
    internal static ConfigEntry<float> EmergeStartSize = null!;
    internal static ConfigEntry<float> EmergeTime = null!;
    internal static ConfigEntry<float> WeakFirePuffSize = null!;
    internal static ConfigEntry<float> WeakFireSpawnBoost = null!;
    internal static ConfigEntry<float> WeakFireRiseSpeed = null!;
    internal static ConfigEntry<bool> MenuFire = null!;
    internal static ConfigEntry<float> DetailedRange = null!;
    internal static ConfigEntry<float> PuffSizeVariance = null!;
    internal static ConfigEntry<float> WindDriftSpeed = null!;
    internal static ConfigEntry<float> EarlyWindEffect = null!;
    internal static ConfigEntry<float> RiseSpeedVariance = null!;
    internal static ConfigEntry<float> ChimneyPull = null!;
    internal static ConfigEntry<float> UpdraftStrength = null!;
    internal static ConfigEntry<float> UpdraftWindCut = null!;
    internal static ConfigEntry<float> AccelerationMultiplier = null!;
    internal static ConfigEntry<float> SpawnRateMultiplier = null!;
    internal static ConfigEntry<bool> FuelAddedParticles = null!;
    internal static ConfigEntry<float> FlameEffect = null!;
    internal static ConfigEntry<float> DwindleStart = null!;
    internal static ConfigEntry<float> DwindleEnd = null!;
    internal static ConfigEntry<float> WeakFlameSize = null!;
    internal static ConfigEntry<float> FullFlameBoost = null!;
    internal static ConfigEntry<float> WeakFlameLight = null!;
    internal static ConfigEntry<float> FullFlameLight = null!;
    /// <summary>
    /// Limited by Bind to exactly "Off" or "Visual only", so any code comparing it must use those
    /// exact texts.
    /// </summary>
    internal static ConfigEntry<string> BlowoutMode = null!;
    internal static ConfigEntry<float> RefuelFlare = null!;
    internal static ConfigEntry<float> RefuelFlareTime = null!;
    internal static ConfigEntry<float> WeakFireBlowoutWind = null!;
    internal static ConfigEntry<float> WindFlameShrink = null!;
    internal static ConfigEntry<bool> RainFlameShrink = null!;
    internal static ConfigEntry<float> RainDwindleTime = null!;
    internal static ConfigEntry<float> LowFuelFlicker = null!;
    internal static ConfigEntry<float> WindFlameStart = null!;

    // Sections, shown in alphabetical order in the Configuration Manager (GUI).
    private const string SGeneral = "1 General";
    /// <summary>
    /// The leading digit makes alphabetical order match the intended order. These exact strings are
    /// also part of the keys that ApplyFold looks up in the saved file, so renaming SFlames or
    /// SWeather changes what it finds.
    /// </summary>
    private const string SGlobal = "2 Global";
    private const string SFlames = "3 Flames";
    private const string SFlameWind = "4 Flames wind and rain";
    private const string SSmoke = "5 Smoke";
    private const string SVisuals = "6 Smoke visuals";
    private const string SWeather = "7 Smoke wind and weather";
    private const string SPerf = "8 Performance";

    // Old sections from 0.3.x, used to carry the player's settings over once.
    private static readonly string[] OldSections =
    {
        "General", "Fireplaces", "Flames", "Smoke", "Wind", "Weather", "Visuals", "Main Menu", "Performance", "Debug"
    };

    /// <summary>
    /// True only when both the master switch and the flame switch are on, so turning the master
    /// switch off disables flames whatever Flame effects says.
    /// </summary>
    internal static bool FlamesActive => Enabled.Value && FlameEffects.Value;

    // Counts down so settings keep the order in which they are bound.
    private static int _order = 1000;

    // Per-option order badge for the Configuration Manager (GUI).
    // Marked advanced options are hidden from the GUI until its "show advanced" setting is on, so the everyday
    // options stay short.
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// The Configuration Manager reads these fields by name. A field left null keeps that
        /// manager's default for the option.
        /// </summary>
        public int? Order;
        public bool? IsAdvanced;
    }

    /// <summary>
    /// Binds one setting with its GUI order and advanced flag. If the older layout holds a value
    /// under oldSection and oldKey, that value then replaces the bound one. Passing null for either
    /// old name means the setting has no older counterpart and is never carried over.
    /// </summary>
    private static ConfigEntry<T> Add<T>(ConfigFile config, string section, string key, T defaultValue,
        string description, AcceptableValueBase? range = null, bool advanced = false, string? oldSection = null, string? oldKey = null)
    {
        // _order-- gives each setting a lower number than the one bound before it. For example,
        // Enabled gets 1000 and Flame effects 999, so the GUI lists them in the order they are
        // bound.
        ConfigurationManagerAttributes attributes = new() { Order = _order-- };
        if (advanced)
        {
            attributes.IsAdvanced = true;
        }

        // Keep the setting where the player left it.
        ConfigEntry<T> entry = config.Bind(section, key, defaultValue,
            new ConfigDescription(description, range, attributes));
        // TryOld finds a value only while _old is set, which happens only when PrepareMigration
        // saw the older layout. Otherwise the loaded or default value stands.
        if (TryOld(oldSection, oldKey, out string? value))
        {
            try
            {
                // The raw text from the older file goes through the entry's own type conversion.
                // Any exception is caught below and logged, and the entry keeps its bound value.
                entry.SetSerializedValue(value!);
                // Counts carried values for the single summary line that Bind logs at the end.
                _carried++;
            }
            catch (Exception e)
            {
                Plugin.Log!.LogWarning($"Could not carry over '{oldKey}' ({value}): {e.Message}");
            }
        }

        return entry;
    }

    /// <summary>
    /// Shorthand for a float range. BepInEx clamps values set outside it into the range.
    /// </summary>
    private static AcceptableValueRange<float> F(float min, float max) => new(min, max);

    // Old config handling. Nothing is ever deleted or silently rewritten.
    private static Dictionary<string, string>? _old;
    /// <summary>
    /// Number of values copied from the older layout by Add.
    /// </summary>
    private static int _carried;

    /// <summary>
    /// Reads the current config file into a map keyed by section and key, and keeps the map in _old
    /// only when a section name matches the older layout. Any I/O failure leaves _old null, so
    /// every setting binds normally.
    /// </summary>
    private static void PrepareMigration(ConfigFile config)
    {
        try
        {
            string? path = config.ConfigFilePath;
            // On a first run there is no file yet, so there is nothing to carry over.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

            Dictionary<string, string> read = new();
            bool oldLayout = false;
            // Keys that appear before any section heading are stored under an empty section name.
            string section = "";
            // A minimal line reader: blank lines and # comments are skipped, bracketed lines
            // change the current section, and every other line is split at its first =.
            foreach (string raw in File.ReadAllLines(path))
            {
                // Trimmed first so that indented lines and spaces around brackets or values still
                // match.
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    // One older section name anywhere in the file is enough to treat the whole
                    // file as the older layout, unless it also holds the new one (see below).
                    if (Array.IndexOf(OldSections, section) >= 0) oldLayout = true;
                    continue;
                }

                // split > 0 skips lines with no = and lines that start with =, since neither has a
                // key.
                int split = line.IndexOf('=');
                // Section and key are joined with a newline, which a single read line cannot
                // contain. For example, [Smoke] followed by Rise speed = 1.2 maps "Smoke\nRise
                // speed" to "1.2". A repeated key overwrites the earlier value.
                if (split > 0) read[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }

            // A file with only new-layout sections needs no migration and gets no backup. One that
            // holds both was migrated before: the loader writes back the older sections, which
            // nothing binds, so carrying them again would undo the player's later changes.
            if (!oldLayout || read.ContainsKey(SGeneral + "\nEnabled")) return;

            string backup = path + ".pre-0.4.bak";
            // An existing backup is never overwritten, so it keeps the copy taken before the first
            // migration even if this step runs again.
            if (!File.Exists(backup)) File.Copy(path, backup);
            _old = read;
            Plugin.Log!.LogInfo("Old config layout found. Backed it up to '" + Path.GetFileName(backup) +
                                "' and carrying your settings over.");
        }
        catch (Exception e)
        {
            // _old is assigned only after the backup succeeds, so a failed read or copy always
            // means nothing is carried over.
            _old = null;
            Plugin.Log!.LogWarning("Could not back up or read the old config, using defaults: " + e.Message);
        }
    }

    // 0.5.1 merge: settings folded into a neighbour write an automatic backup first and turn
    // their values into the new setting.
    private static Dictionary<string, string>? _fold;

    /// <summary>
    /// Runs the same file scan as PrepareMigration, but keeps the map in _fold only when the file
    /// still holds one of the settings that were merged into others. The raw text is kept because
    /// ApplyFold needs the old values, and those keys have no entries of their own.
    /// </summary>
    private static void PrepareFold(ConfigFile config)
    {
        try
        {
            string? path = config.ConfigFilePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

            Dictionary<string, string> read = new();
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (split > 0) read[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }

            // These section and key strings must match the saved file exactly. None of them is
            // bound by any Add call, so the loader writes them back. Refuel flare time came with
            // the merge, so a file that holds it was converted before.
            bool folds = read.ContainsKey("3 Flames\nRefuel flare hold")
                || read.ContainsKey("3 Flames\nRefuel flare fade")
                || read.ContainsKey("4 Flames wind and rain\nWind flame shrink")
                || read.ContainsKey("7 Smoke wind and weather\nFreezing cap height")
                || read.ContainsKey("3 Flames\nFlame height curve");
            if (!folds || read.ContainsKey(SFlames + "\nRefuel flare time")) return;

            // Uses a different backup name from PrepareMigration, so a file that goes through both
            // steps keeps both copies.
            string backup = path + ".pre-0.5.1.bak";
            if (!File.Exists(backup)) File.Copy(path, backup);
            _fold = read;
            Plugin.Log!.LogInfo("Some settings were merged in 0.5.1. Backed up the config to '" + Path.GetFileName(backup) +
                                "' and converted your values.");
        }
        catch (Exception e)
        {
            // Resetting to null means a failed scan converts nothing, and the merged settings keep
            // their defaults.
            _fold = null;
            Plugin.Log!.LogWarning("Could not back up or read the config for the 0.5.1 merge, using defaults: " + e.Message);
        }
    }

    /// <summary>
    /// Parses a value from the fold map with the invariant culture, matching the dot decimals in
    /// the saved file. A missing key or text that does not parse returns false with value 0.
    /// </summary>
    private static bool FoldFloat(string section, string key, out float value)
    {
        value = 0f;
        return _fold != null && _fold.TryGetValue(section + "\n" + key, out string? raw) &&
               float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    // Converts the settings whose values should be kept when two sliders merge into one.
    private static void ApplyFold()
    {
        // ApplyFold runs after every Add because it writes into RefuelFlareTime, WindFlameShrink
        // and ColdCapHeight. Without a fold map it does nothing.
        if (_fold == null) return;

        bool hasHold = FoldFloat(SFlames, "Refuel flare hold", out float hold);
        bool hasFade = FoldFloat(SFlames, "Refuel flare fade", out float fade);
        // Hold and fade become a single time, and a missing half uses its default. For example,
        // hold 3 with no fade gives 3 + 1.5 = 4.5 seconds. If neither is present, the new setting
        // is left untouched.
        if (hasHold || hasFade) RefuelFlareTime.Value = (hasHold ? hold : 2.5f) +
                                                        (hasFade ? fade : 1.5f);

        // The older on/off setting matters only when it was off, which maps to 0 so flames ignore
        // wind until the blowout. If it was on, the bound amount stays.
        if (_fold.TryGetValue("4 Flames wind and rain\nWind flame shrink", out string? wind) &&
            wind.Equals("false", StringComparison.OrdinalIgnoreCase)) WindFlameShrink.Value = 0f;

        // Applied only while the cold cap is 0 or less, so a positive cold cap already in place
        // wins. The freezing cap is two thirds of the cold cap, so multiplying by 1.5 keeps the
        // old freezing height. For example, freezing 20 gives a cold cap of 30, whose two thirds
        // is 20 again.
        if (FoldFloat(SWeather, "Freezing cap height", out float freeze) && freeze > 0f && ColdCapHeight.Value <= 0f)
        {
            ColdCapHeight.Value = freeze * 1.5f;
        }

        // Cleared so the conversion happens only once per load.
        _fold = null;
    }

    private static bool TryOld(string? section, string? key, out string? value)
    {
        value = null;
        // Both names must be given. The lookup key has the same newline-joined form that
        // PrepareMigration builds.
        return _old != null && section != null && key != null && _old.TryGetValue(section + "\n" + key, out value);
    }

    /// <summary>
    /// Called once at startup with the plugin's config file. Both scans run before the first Add,
    /// so the file is read as the player left it.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        PrepareMigration(config);
        PrepareFold(config);
        // Write the config once, not after every binding.
        bool autoSave = config.SaveOnConfigSet;
        // The player's own SaveOnConfigSet value is remembered here and restored after the final
        // Save, not forced on.
        config.SaveOnConfigSet = false;

        // Each Add passes the older layout's section and key as its last two arguments. Some older
        // keys differ from the new ones; for example, Flames/Flame fuel effect becomes Fuel flame
        // strength (Global).
        Enabled = Add(config, SGeneral, "Enabled", true,
            "Master switch for the whole mod. When off, smoke and flames behave exactly like the unmodded game (including the main menu fire).",
            null, false, "General", "Enabled");
        FlameEffects = Add(config, SGeneral, "Flame effects", true,
            "Master switch for every flame change: fuel size and light, refuel flare, wind and rain. Off = the game's own flames, smoke only. Visual only.");
        MenuFire = Add(config, SGeneral, "Affect main menu fire", true,
            "Also applies the mod to the fire on the main menu screen: spawn rate, lifetime, wind (never toward the camera), rise speed variance and uneven puffs. Takes effect when the menu loads.",
            null, false, "Main Menu", "Affect main menu fire");
        // Empty by default, in which case BuildIgnoredSet holds only the built-in names.
        ExtraIgnoredObjectIds = Add(config, SGeneral, "Extra ignored object ids", "",
            "Extra prefab names (separated by comma) that smoke passes straight through, added to the built-in list (grates, ladders, stairs and similar). Example: wood_gate,wood_door",
            null, true, "General", "Extra ignored object ids");

        FlameEffect = Add(config, SGlobal, "Fuel flame strength (Global)", 1f,
            "How strongly a fire's fuel level changes its flames: size, light and particles. 0 = every fire looks like the game's, 1 = full strength. To turn all flame changes off, use Flame effects in General. Visual only.",
            F(0f, 1f), false, "Flames", "Flame fuel effect");
        FireSizeEffect = Add(config, SGlobal, "Fuel smoke strength (Global)", 1f,
            "How much a fire's fuel level changes its smoke: puff size, rise speed and puff rate (the three Low fuel smoke settings). 0 = every fire's smoke looks the same, 1 = full strength.",
            F(0f, 1f), false, "Fireplaces", "Fire size effect");
        SmokeSizeMultiplier = Add(config, SGlobal, "Smoke size multiplier (Global)", 1f,
            "How big every puff of smoke looks.", F(0.1f, 4f), false, "Visuals", "Smoke size multiplier");
        LifetimeMultiplier = Add(config, SGlobal, "Lifetime multiplier (Global)", 2.5f,
            "How long all smoke lasts before it fades, relative to the game. Longer smoke travels farther and needs a higher Max amount.", F(0.1f, 5f), false, "Smoke", "Lifetime multiplier");
        SpawnRateMultiplier = Add(config, SGlobal, "Spawn rate multiplier (Global)", 2f,
            "How often all fires and chimneys release smoke, relative to the game. 2 = twice as often. More smoke costs performance.", F(0.1f, 10f), false, "Smoke", "Spawn rate multiplier");
        AccelerationMultiplier = Add(config, SGlobal, "Acceleration multiplier (Global)", 1.5f,
            "How quickly all smoke reaches its target speed, relative to the game. 2 = twice as snappy. Applies to new puffs.", F(0.1f, 10f), true, "Smoke", "Acceleration multiplier");
        // Default 1 keeps the game's own collider.
        ColliderSizeMultiplier = Add(config, SGlobal, "Collider size multiplier (Global)", 1f,
            "Scales how much room every puff needs to move, without changing how it looks. Lower it if smoke gets squeezed in tight flues. Applies to new puffs.", F(0.1f, 2f), false, "Smoke", "Collider size multiplier");
        // Flames
        FullFlameBoost = Add(config, SFlames, "Full fuel flame height", 1.75f,
            "How big flames get on a full fire, as a multiple of the game's. 1 = same as the game, higher makes full fires rage. Visual only.", F(1f, 2f), false, "Flames", "Full fire flame size");
        WeakFlameSize = Add(config, SFlames, "Low fuel flame height", 0.4f,
            "How small flames get on a nearly empty fire, as a fraction of the game's. Visual only.", F(0.1f, 1f), false, "Flames", "Weak flame size");
        DwindleStart = Add(config, SFlames, "Full flame fuel level", 1f,
            "Fuel level (0 to 1, as a fraction of the fire's maximum) where flames are at full height. 1 = only a completely full fire is at full height, and flames shrink steadily from there. Visual only.", F(0.05f, 1f), false, "Flames", "Dwindle starts at");
        DwindleEnd = Add(config, SFlames, "Low flame fuel level", 0.2f,
            "Fuel level where flames and light reach their lowest. Below it they stay there until the fuel runs out and the game puts the fire out. 0.2 = two logs on a campfire. Visual only.", F(0f, 0.9f), false, "Flames", "Dwindle ends at");
        FullFlameLight = Add(config, SFlames, "Full fuel light", 1f,
            "How bright the light from a full fire is, as a multiple of the game's. 1 = same as the game. Visual only.", F(1f, 2f), false, "Flames", "Full fire light");
        WeakFlameLight = Add(config, SFlames, "Low fuel light", 0.45f,
            "How bright the light is on a nearly empty fire, as a fraction of the game's. Light dims smoothly with the flames down to this. Visual only.", F(0.05f, 1f), false, "Flames", "Weak flame light");
        RefuelFlare = Add(config, SFlames, "Refuel flare", 0.4f,
            "When logs are added, flames and light briefly get this much bigger and brighter on top of what the fuel level gives (0.4 = 40% more), then settle back. 0 = off. Visual only.",
            F(0f, 1f), false, "Flames", "Refuel flare");
        // The 0.5.1 merge of hold and fade, converted from the old settings.
        RefuelFlareTime = Add(config, SFlames, "Refuel flare time", 4f,
            "Seconds the refuel flare lasts: about five eighths of it at full strength, then it fades back to normal. Visual only.", F(0.5f, 15f), false, null, null);
        LowFuelFlicker = Add(config, SFlames, "Low fuel flicker", 3f,
            "How unsteady the light is on a nearly empty fire, as a multiple of the game's flicker. 1 = same as the game. It builds up as the fuel drops, and also while a fire is blown down or soaked by rain. Does nothing if Reduce Flashing Lights is on in the game's settings. Visual only.", F(1f, 5f), false, null, null);
        FuelAddedParticles = Add(config, SFlames, "Fuel puff particles", false,
            "The extra puff of particles the game shows when you add fuel. Off = no puff (any sound is kept). On = the game's normal puff. Applies to fires that load after the change, so reload the area or restart. Visual only.",
            null, false, "Flames", "Fuel added particles");
        // Flames, wind and rain
        BlowoutMode = Add(config, SFlameWind, "Enhanced wind blowout", "Visual only",
            "How exposed fires react to strong wind. Low fuel gives in sooner, shelter protects. Off = game default. On (Visual only) = flames shrink or go dark but the fire stays lit, and nothing changes for other players or the server. Sealed lanterns ignore wind.",
            new AcceptableValueList<string>("Off", "Visual only"), false, "Flames", "Wind blowout");
        WeakFireBlowoutWind = Add(config, SFlameWind, "Low fuel wind blowout", 0.35f,
            "Wind strength (0 to 1) that blows out an exposed fire at its Low flame fuel level or less. A full fire holds until the game's own 0.8. Fires in between follow the same curve as their flame height.",
            F(0.1f, 0.8f), false, "Flames", "Weak fire blowout wind");
        // Its key differs from the older on/off Wind flame shrink in the same section, so both can
        // sit in the saved file. ApplyFold converts the older one.
        WindFlameShrink = Add(config, SFlameWind, "Wind flame shrink amount", 0.6f,
            "How far wind shrinks exposed flames before the blowout. 0 = flames ignore wind until the blowout, 1 = all the way down to the blown-down size just before it. Visual only.",
            F(0f, 1f), false, "Flames", "Wind flame shrink");
        WindFlameStart = Add(config, SFlameWind, "Wind flame start", 0.2f,
            "Wind strength (0 to 1) where exposed flames start to shrink. Fires with less fuel reach their blowout wind sooner, so they shrink faster. Visual only.",
            F(0f, 0.7f), false, "Flames", "Wind flame start");
        RainFlameShrink = Add(config, SFlameWind, "Rain flame shrink", true,
            "Exposed fires dwindle in rain until they look out, with thin smoke wisps. Cover brings them back. Sheltered fires and sealed lanterns are unaffected. Visual only: the fire still warms and cooks.",
            null, false, null, null);
        RainDwindleTime = Add(config, SFlameWind, "Rain dwindle time", 180f,
            "Seconds of steady rain it takes an exposed full fire to dwindle until it looks out. Wind and low fuel make it faster, so a weak fire in a storm goes much sooner. 180 = three minutes. Visual only.",
            F(20f, 1200f), false, null, null);
        // Default 0.5 is the new lenient requirement.
        RequiredSpace = Add(config, SSmoke, "Required space", 0.5f,
            "Clear space needed above a fireplace, in meters, before it will release smoke (the game uses about 0.75). 0 turns the check off. GAMEPLAY: this is the same check smelters, kilns and similar stations use to decide they are blocked, so on a server every player should use the same value.", F(0f, 2f), false, "Fireplaces", "Required space");
        WeakFirePuffSize = Add(config, SSmoke, "Low fuel smoke size", 0.42f,
            "How big the puffs of a nearly empty fire (one log or less) look, as a fraction of normal. A full fire is normal size, fires in between scale smoothly. Visual only. 1 = no change.",
            F(0.03f, 1f), false, "Fireplaces", "Weak fire puff size");
        WeakFireRiseSpeed = Add(config, SSmoke, "Low fuel smoke speed", 0.38f,
            "How fast the smoke of a nearly empty fire (one log or less) rises, as a fraction of normal. A full fire rises a little faster than normal. 1 = no change.",
            F(0.1f, 1f), false, "Fireplaces", "Weak fire rise speed");
        WeakFireSpawnBoost = Add(config, SSmoke, "Low fuel puff rate", 6f,
            "How many times more often a nearly empty fire (one log or less) releases puffs than a full fire, so its small slow puffs make a steady stream. 1 = no change. High values mean more smoke objects, so raise Max amount with it.",
            F(1f, 6f), false, "Fireplaces", "Weak fire spawn boost");
        SpawnTimingVariance = Add(config, SSmoke, "Spawn timing variance", 0.3f,
            "Random variation in the time between puffs (0.3 = plus or minus 30%) so smoke comes out in uneven pulses. The average rate stays the same. 0 = perfectly even.", F(0f, 0.9f), false, "Smoke", "Spawn timing variance");
        RiseSpeed = Add(config, SSmoke, "Rise speed", 1.5f,
            "Starting upward speed of fresh smoke in meters per second. It still slows as the smoke ages. The game uses 1.", F(0f, 10f), false, "Smoke", "Rise speed");
        RiseSpeedVariance = Add(config, SSmoke, "Rise speed variance", 0.2f,
            "Each new puff rises this fraction faster or slower (0.2 = plus or minus 20%), so some smoke overtakes other smoke. 0 = all the same.", F(0f, 0.5f), false, "Smoke", "Rise speed variance");
        ChimneyPull = Add(config, SSmoke, "Chimney pull", 0.5f,
            "Extra upward speed (meters per second) for smoke inside narrow spaces like flues, so it is drawn out of the tube. A little stronger in wind. 0 = off.", F(0f, 5f), false, "Smoke", "Chimney pull");
        UpdraftStrength = Add(config, SSmoke, "Updraft strength", 0.5f,
            "Extra upward speed (meters per second) for smoke under a roof or ceiling that has a way out: a smoke hole or chimney top above it, or an opening nearby. The smoke is drawn up and out instead of lingering. Smoke with no way out is not affected. 0 = off (also turns off the wind cut below).", F(0f, 5f), false, "Smoke", "Updraft strength");
        UpdraftWindCut = Add(config, SSmoke, "Updraft wind cut", 0.9f,
            "How much of the wind is removed from smoke that is in an updraft (see Updraft strength). 0.9 = it feels only a tenth of the wind until it is out. 0 = the wind pushes it as usual. Smoke with no way out keeps its usual weak draft drift.", F(0f, 1f), false, "Smoke", "Updraft wind cut");
        // Visuals
        SmokeExpansion = Add(config, SVisuals, "Smoke expansion", 1.6f,
            "How many times bigger the smoke looks by the end of its life. Growth starts after a quarter of its life, and after leaving any flue. It grows fastest at first and slows down as the smoke ages. 1 = no growth.", F(1f, 4f), false, "Visuals", "Smoke expansion");
        PuffSizeVariance = Add(config, SVisuals, "Puff size variance", 0.2f,
            "Each new puff looks bigger or smaller by up to this fraction (0.2 = plus or minus 20%). 0 = all the same.", F(0f, 0.6f), false, "Visuals", "Puff size variance");
        FluePuffSize = Add(config, SVisuals, "Flue puff size", 0.5f,
            "Smallest size a puff shrinks to (look and hitbox, as a fraction of normal) when it is stuck in a flue or other cramped space. It gets a little smaller each check until it escapes, then grows back to full size over a few seconds. 1 = no shrinking.", F(0.2f, 1f), false, "Visuals", "Flue puff size");
        // Visual only: how new puffs widen as they leave the fire.
        EmergeStartSize = Add(config, SVisuals, "Emerge start size", 0.35f,
            "How big a new puff looks the moment it leaves the fire, as a fraction of normal. It widens to full size over Emerge time, so smoke starts narrow and fans out as it rises. Weaker fires start closer to full size. Visual only. 1 = no emerging.",
            F(0.1f, 1f), false, null, null);
        EmergeTime = Add(config, SVisuals, "Emerge time", 1.5f,
            "Seconds a new puff takes to widen from its start size to full size. It grows fastest at first, then eases off. Visual only.", F(0.2f, 5f), false, null, null);
        // Wind and weather
        WindDriftSpeed = Add(config, SWeather, "Wind drift speed", 2.5f,
            "Sideways speed (meters per second) of cooled smoke in full wind. Higher bends the smoke more. 0 = wind has no effect (also on the main menu).",
            F(0f, 5f), false, "Wind", "Wind drift speed");
        // Advanced: hot smoke keeps rising while wind bends the lazy column.
        EarlyWindEffect = Add(config, SWeather, "Early wind effect", 0.5f,
            "How much of the wind fresh, hot smoke feels (0 to 1). Higher makes the smoke bend sooner instead of rising as a straight column.", F(0f, 1f), true, "Wind", "Early wind effect");
        WindTurbulence = Add(config, SWeather, "Wind turbulence", 0.3f,
            "Gusts and swirls: smoke wavers around the wind direction and strength instead of following it smoothly. 0 = off, 1 = strong.", F(0f, 1f), false, "Wind", "Wind turbulence");
        // ApplyFold may overwrite this after binding when it is 0 or less and an older freezing
        // cap height is found.
        ColdCapHeight = Add(config, SWeather, "Cold cap height", 30f,
            "In cold weather smoke stops rising about this many meters above its source and spreads out sideways. In freezing weather the cap is two thirds of this. 0 = no cap.", F(0f, 200f), false, "Weather", "Cold cap height");
        RainDecayBoost = Add(config, SWeather, "Rain decay boost", 0.25f,
            "While it is wet, smoke fades this much faster (0.25 = 25% faster). 0 = rain has no effect.", F(0f, 2f), false, "Weather", "Rain decay boost");
        // Performance
        MaxAmount = Add(config, SPerf, "Max amount", 200,
            "Maximum number of smoke objects in the world at once (the game uses 100). When it is reached the oldest smoke fades early. Raise it with Spawn rate multiplier, Lifetime multiplier or Low fuel puff rate.",
            new AcceptableValueRange<int>(20, 1000), false, "Performance", "Max amount");
        DetailedRange = Add(config, SPerf, "Detailed range", 40f,
            "Smoke farther than this many meters from you skips the wall and path checks and just rises and drifts in the wind. This is the biggest saver in bases with many fires. 0 = detailed checks everywhere.", F(0f, 64f), false, "Performance", "Detailed range");
        RecheckInterval = Add(config, SPerf, "Recheck interval", 1.5f,
            "Seconds between environment checks for each nearby puff. Higher is cheaper but makes smoke slower to react to walls and openings.", F(0.5f, 5f), true, "Performance", "Recheck interval");

        // Runs after all Adds because it assigns values to entries that must already exist.
        // Auto-save is still off, so these assignments are written by the Save below.
        ApplyFold();
        config.SaveOnConfigSet = autoSave;
        // A single write that holds every entry, including carried and converted values.
        config.Save();
        if (_carried > 0)
        {
            Plugin.Log!.LogInfo($"Carried over {_carried} saved settings from the old config. " +
                                "Please check them in the new layout.");
        }
        // Releases the older-layout map. Without this, a second Bind would carry the old values
        // over again and replace changes made since.
        _old = null;
    }

    // Built-in ignored objects plus any extra ids from the text setting.
    internal static HashSet<string> BuildIgnoredSet()
    {
        // Built fresh from the current text on each call, so edits to Extra ignored object ids
        // apply from the next call. Matching ignores case, so Iron_Grate and iron_grate count as
        // the same id.
        HashSet<string> set = new(DefaultIgnoredObjectIds, StringComparer.OrdinalIgnoreCase);
        // Empty pieces from stray commas or spaces are dropped. For example, "wood_gate,
        // ,wood_door," adds only wood_gate and wood_door, and names already in the set are not
        // added twice.
        foreach (string id in ExtraIgnoredObjectIds.Value
                     .Split(',')
                     .Select(s => s.Trim())
                     .Where(s => s.Length > 0))
        {
            set.Add(id);
        }
        return set;
    }
}
