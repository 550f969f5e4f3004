/*
 * Declares every setting of the mod as a BepInEx config entry, grouped into numbered sections, and
 * carries values over from an older flat-section config file. Bind must run once before any entry
 * is read. It first scans the existing file in PrepareMigration, filling a shared section-and-key
 * map. Each Add call then binds an entry and, when given an old section and key, copies the
 * matching old value into it. Saving is paused during the binds and done once at the end, after
 * which the map is dropped. BuildIgnoredSet merges the built-in ids and the user-supplied ids that
 * smoke passes through.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace RealisticSmokeRework
{
    internal static class ModConfig
    {
        /// <summary>
        /// User list of extra ids, read only by BuildIgnoredSet, which splits it on commas; Bind
        /// places it in the General section with an empty default.
        /// </summary>
        internal static ConfigEntry<string> ExtraIgnoredObjectIds;

        /// <summary>
        /// Handed to every entry as the tag of its ConfigDescription, for a configuration manager
        /// UI to read. Its fields are nullable, so a missing value leaves that setting unset
        /// instead of forcing false or zero.
        /// </summary>
        internal sealed class ConfigurationManagerAttributes
        {
            /// <summary>
            /// Filled from the descending _order counter, so each entry gets a lower number than
            /// the one bound before it.
            /// </summary>
            public int? Order;
            /// <summary>
            /// Add sets this to true for advanced entries and to null otherwise, never to false.
            /// </summary>
            public bool? IsAdvanced;
        }

        /// <summary>
        /// Like the other entry fields below, this stays null until Bind assigns it, so reading any
        /// of them before Bind has run throws.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> FlameEffects;
        internal static ConfigEntry<float> LifetimeMultiplier;
        internal static ConfigEntry<float> RecheckInterval;
        internal static ConfigEntry<int> MaxAmount;
        internal static ConfigEntry<float> SmokeSizeMultiplier;
        internal static ConfigEntry<float> ColliderSizeMultiplier;
        internal static ConfigEntry<float> RequiredSpace;
        internal static ConfigEntry<float> FreezingCapHeight;
        internal static ConfigEntry<float> ColdCapHeight;
        internal static ConfigEntry<float> RainDecayBoost;
        internal static ConfigEntry<float> RiseSpeed;
        internal static ConfigEntry<float> WindTurbulence;
        internal static ConfigEntry<float> SpawnTimingVariance;
        internal static ConfigEntry<float> FireSizeEffect;
        internal static ConfigEntry<float> SmokeExpansion;
        internal static ConfigEntry<float> FluePuffSize;
        internal static ConfigEntry<float> EmergeStartSize;
        internal static ConfigEntry<float> EmergeTime;
        internal static ConfigEntry<float> WeakFirePuffSize;
        internal static ConfigEntry<float> WeakFireSpawnBoost;
        internal static ConfigEntry<float> WeakFireRiseSpeed;
        internal static ConfigEntry<bool> MenuFire;
        internal static ConfigEntry<float> DetailedRange;
        internal static ConfigEntry<float> PuffSizeVariance;
        internal static ConfigEntry<float> WindDriftSpeed;
        internal static ConfigEntry<float> EarlyWindEffect;
        internal static ConfigEntry<float> RiseSpeedVariance;
        internal static ConfigEntry<float> ChimneyPull;
        internal static ConfigEntry<float> AccelerationMultiplier;
        internal static ConfigEntry<float> SpawnRateMultiplier;
        internal static ConfigEntry<bool> FuelAddedParticles;
        internal static ConfigEntry<float> FlameEffect;
        internal static ConfigEntry<float> DwindleStart;
        internal static ConfigEntry<float> DwindleEnd;
        internal static ConfigEntry<float> DwindleCurve;
        internal static ConfigEntry<float> WeakFlameSize;
        internal static ConfigEntry<float> FullFlameBoost;
        internal static ConfigEntry<float> WeakFlameLight;
        internal static ConfigEntry<float> FullFlameLight;
        /// <summary>
        /// Only the two strings listed in Bind are accepted values, and the default is the second
        /// one, not Off.
        /// </summary>
        internal static ConfigEntry<string> BlowoutMode;
        internal static ConfigEntry<float> RefuelFlare;
        internal static ConfigEntry<float> RefuelFlareHold;
        internal static ConfigEntry<float> RefuelFlareFade;
        internal static ConfigEntry<float> WeakFireBlowoutWind;
        internal static ConfigEntry<float> WindFlameShrink;
        internal static ConfigEntry<bool> WindFlameShrinkOn;
        internal static ConfigEntry<bool> RainFlameShrink;
        internal static ConfigEntry<float> RainDwindleTime;
        internal static ConfigEntry<float> LowFuelFlicker;
        internal static ConfigEntry<float> WindFlameStart;

        /// <summary>
        /// True only when both switches are on; turning off Enabled alone makes it false whatever
        /// FlameEffects holds.
        /// </summary>
        internal static bool FlamesActive { get { return Enabled.Value && FlameEffects.Value; } }

        /// <summary>
        /// These names are written as section headers in the config file, and the number prefix
        /// keeps them in order. SGeneral also anchors the check in PrepareMigration that spots an
        /// already converted file.
        /// </summary>
        const string SGeneral = "1 General";
        const string SGlobal = "2 Global";
        const string SFlames = "3 Flames";
        const string SFlameWind = "4 Flames wind and rain";
        const string SSmoke = "5 Smoke";
        const string SVisuals = "6 Smoke visuals";
        const string SWeather = "7 Smoke wind and weather";
        const string SPerf = "8 Performance";

        /// <summary>
        /// Binds one entry and can copy an old value into it. The range goes into the description
        /// so its limits travel with the entry. oldSection and oldKey must both be given for a
        /// carry-over to be tried, because TryOld returns false when either is null.
        /// </summary>
        static ConfigEntry<T> Add<T>(ConfigFile config, string section, string key, T defaultValue,
            string description, AcceptableValueBase range = null, bool advanced = false,
            string oldSection = null, string oldKey = null)
        {
            // The post-decrement hands out 1000, 999, 998 and so on in call order, so entries
            // listed first in Bind get the highest Order.
            var entry = config.Bind(section, key, defaultValue,
                new ConfigDescription(description, range,
                    new ConfigurationManagerAttributes { Order = _order--, IsAdvanced = advanced ? (bool?)true : null }));
            string oldValue;
            // With no migration map, TryOld misses and the entry keeps what config.Bind gave it:
            // the value already in the file under the new section and key, or the default.
            if (TryOld(oldSection, oldKey, out oldValue))
            {
                // The old text is parsed as the entry's own type, for example the string 0.6 for a
                // float entry. _carried counts only calls that returned; anything thrown is logged
                // with the old key and value, and binding carries on.
                try { entry.SetSerializedValue(oldValue); _carried++; }
                catch (Exception ex) { Plugin.Log.LogWarning("Could not carry over '" + oldKey + "' (" + oldValue + "): " + ex.Message); }
            }
            return entry;
        }

        /// <summary>
        /// Shorthand for a float range, so each float entry's limits fit on one line.
        /// </summary>
        static AcceptableValueRange<float> F(float min, float max)
        {
            return new AcceptableValueRange<float>(min, max);
        }

        ///<summary>
        /// Built-in ids that smoke passes straight through.
        /// Add more with the extra ignored object ids setting instead of editing this.
        /// </summary>
        internal static readonly string[] DefaultIgnoredObjectIds =
        {
            "darkwood_decowall", "iron_floor_1x1", "iron_floor_2x2", "iron_grate",
            "iron_wall_1x1", "iron_wall_2x2", "wood_stair", "wood_stepladder"
        };
        /// <summary>
        /// Drops by one on every Add call, giving later entries lower Order values.
        /// </summary>
        static int _order = 1000;

        // Where every setting used to live in a single flat section, kept here so an existing
        // config file keeps working when the sections get reshuffled.
        static readonly string[] OldSections =
        {
            "General", "Fireplaces", "Flames", "Smoke", "Wind", "Weather", "Visuals", "Main Menu", "Performance", "Debug"
        };

        /// <summary>
        /// Old values keyed by the section name, a newline character, then the key, for example
        /// Flames, newline, Refuel flare. The map is null whenever no migration applies, which
        /// turns every TryOld call into a miss.
        /// </summary>
        static Dictionary<string, string> _old;
        /// <summary>
        /// Number of entries whose old value was applied, reported once at the end of Bind.
        /// </summary>
        static int _carried;

        // Do this before anything else binds. The old file is backed up, the whole config comes
        // up on its defaults, and whatever can still be parsed afterwards is carried over by name,
        // asking nothing of the user.
        static void PrepareMigration(ConfigFile config)
        {
            // Any failure, from reading the file to copying the backup, falls to the catch and
            // leaves migration off.
            try
            {
                var path = config.ConfigFilePath;
                // No file yet means a first run, so there is nothing to carry.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

                // Holds every key=value line from every section, old or new, so the check after
                // the loop can also see whether new-layout keys already exist.
                var sections = new Dictionary<string, string>();
                bool old = false;
                // Starts empty, so key lines above the first header are stored under an empty
                // section name.
                string current = "";
                // Reads the file as simple INI text: blank and comment lines are skipped, bracket
                // lines set the current section, and key=value lines are stored under it.
                foreach (var raw in File.ReadAllLines(path))
                {
                    var t = raw.Trim();
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    if (t.StartsWith("[") && t.EndsWith("]"))
                    {
                        // Strips the brackets, so the header line [Flames] gives the section
                        // Flames.
                        current = t.Substring(1, t.Length - 2);
                        // One old section name anywhere marks the whole file as old, unless it
                        // also has the new numbered sections. A file that only has those is left
                        // alone.
                        if (Array.IndexOf(OldSections, current) >= 0) old = true;
                    }
                    else
                    {
                        // The test eq > 0 skips lines without an equals sign and lines that begin
                        // with one, which would have an empty key. Key and value are both trimmed,
                        // and a repeated key keeps the last value read.
                        var eq = t.IndexOf('=');
                        if (eq > 0) sections[current + "\n" + t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim();
                    }
                }

                // The loader writes back the old sections, which nothing binds, so a file that
                // also has the new layout was carried over before and is not carried again.
                if (!old || sections.ContainsKey(SGeneral + "\nEnabled")) return;

                // An existing backup is never overwritten, so the copy made on the first
                // converting run is the one kept.
                var backup = path + ".pre-0.4.bak";
                if (!File.Exists(backup)) File.Copy(path, backup);
                // Set only after the backup step succeeds; from here on every Add with an old key
                // can find its value.
                _old = sections;
                Plugin.Log.LogInfo("Old config layout found. Backed it up to '" + Path.GetFileName(backup) + "' and carrying your settings over.");
            }
            catch (Exception ex)
            {
                // Clears any partial state, so a failure leaves each entry on its default or its
                // value already in the new sections, with nothing carried.
                _old = null;
                Plugin.Log.LogWarning("Could not back up or read the old config, using defaults: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks up an old value by section and key. It returns false when there is no map, when
        /// either name is null, or when the file had no such line, and value is null on every false
        /// result.
        /// </summary>
        static bool TryOld(string section, string key, out string value)
        {
            value = null;
            return _old != null && section != null && key != null
                && _old.TryGetValue(section + "\n" + key, out value);
        }

        /// <summary>
        /// Must run before any entry field is read. The order inside matters: PrepareMigration has
        /// to fill the map before the first Add, and the map is cleared only after the last one.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            PrepareMigration(config);

            // Each Add() would rewrite and save the file on its own. Pause that, then save once
            // after every entry exists.
            bool wasSaving = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;

            // ---------------- 1 General ----------------

            Enabled = Add(config, SGeneral, "Enabled", true,
                "Master switch for the whole mod. When off, smoke and flames behave exactly like the unmodded game (including the main menu fire).",
                oldSection: "General", oldKey: "Enabled");

            // No old section or key is passed, so on a converted file this switch starts on its
            // default.
            FlameEffects = Add(config, SGeneral, "Flame effects", true,
                "Master switch for every flame change: fuel size and light, refuel flare, wind and rain. Off = the game's own flames, smoke only. Visual only.");

            // Carried from the Main Menu section, one of the names listed in OldSections.
            MenuFire = Add(config, SGeneral, "Affect main menu fire", true,
                "Also applies the mod to the fire on the main menu screen: spawn rate, lifetime, wind (never toward the camera), rise speed variance and uneven puffs. Takes effect when the menu loads.",
                oldSection: "Main Menu", oldKey: "Affect main menu fire");

            // Passing advanced: true tags this entry through IsAdvanced in its attributes.
            ExtraIgnoredObjectIds = Add(config, SGeneral, "Extra ignored object ids", "",
                "Extra prefab names (separated by comma) that smoke passes straight through, added to the built-in list (grates, ladders, stairs and similar). Example: wood_gate,wood_door",
                advanced: true,
                oldSection: "General", oldKey: "Extra ignored object ids");

            // ---------------- 2 Global ----------------

            FlameEffect = Add(config, SGlobal, "Fuel flame strength (Global)", 1f,
                "How strongly a fire's fuel level changes its flames: size, light and particles. 0 = every fire looks like the game's, 1 = full strength. To turn all flame changes off, use Flame effects in General. Visual only.",
                F(0f, 1f),
                oldSection: "Flames", oldKey: "Flame fuel effect");

            FireSizeEffect = Add(config, SGlobal, "Fuel smoke strength (Global)", 1f,
                "How much a fire's fuel level changes its smoke: puff size, rise speed and puff rate (the three Low fuel smoke settings). 0 = every fire's smoke looks the same, 1 = full strength.",
                F(0f, 1f),
                oldSection: "Fireplaces", oldKey: "Fire size effect");

            SmokeSizeMultiplier = Add(config, SGlobal, "Smoke size multiplier (Global)", 1f,
                "How big every puff of smoke looks.",
                F(0.1f, 4f),
                oldSection: "Visuals", oldKey: "Smoke size multiplier");

            LifetimeMultiplier = Add(config, SGlobal, "Lifetime multiplier (Global)", 2.5f,
                "How long all smoke lasts before it fades, relative to the game. Longer smoke travels farther and needs a higher Max amount.",
                F(0.1f, 5f),
                oldSection: "Smoke", oldKey: "Lifetime multiplier");

            SpawnRateMultiplier = Add(config, SGlobal, "Spawn rate multiplier (Global)", 2f,
                "How often all fires and chimneys release smoke, relative to the game. 2 = twice as often. More smoke costs performance.",
                F(0.1f, 10f),
                oldSection: "Smoke", oldKey: "Spawn rate multiplier");

            AccelerationMultiplier = Add(config, SGlobal, "Acceleration multiplier (Global)", 1.5f,
                "How quickly all smoke reaches its target speed, relative to the game. 2 = twice as snappy. Applies to new puffs.",
                F(0.1f, 10f),
                advanced: true,
                oldSection: "Smoke", oldKey: "Acceleration multiplier");

            ColliderSizeMultiplier = Add(config, SGlobal, "Collider size multiplier (Global)", 1f,
                "Scales how much room every puff needs to move, without changing how it looks. Lower it if smoke gets squeezed in tight flues. Applies to new puffs.",
                F(0.1f, 2f),
                oldSection: "Smoke", oldKey: "Collider size multiplier");

            // ---------------- 3 Flames ----------------

            FullFlameBoost = Add(config, SFlames, "Full fuel flame height", 1.75f,
                "How big flames get on a full fire, as a multiple of the game's. 1 = same as the game, higher makes full fires rage. Visual only.",
                F(1f, 2f),
                oldSection: "Flames", oldKey: "Full fire flame size");

            WeakFlameSize = Add(config, SFlames, "Low fuel flame height", 0.4f,
                "How small flames get on a nearly empty fire, as a fraction of the game's. Visual only.",
                F(0.1f, 1f),
                oldSection: "Flames", oldKey: "Weak flame size");

            DwindleStart = Add(config, SFlames, "Full flame fuel level", 1f,
                "Fuel level (0 to 1, as a fraction of the fire's maximum) where flames are at full height. 1 = only a completely full fire is at full height, and flames shrink steadily from there. Visual only.",
                F(0.05f, 1f),
                oldSection: "Flames", oldKey: "Dwindle starts at");

            DwindleEnd = Add(config, SFlames, "Low flame fuel level", 0.2f,
                "Fuel level where flames and light reach their lowest. Below it they stay there until the fuel runs out and the game puts the fire out. 0.2 = two logs on a campfire. Visual only.",
                F(0f, 0.9f),
                oldSection: "Flames", oldKey: "Dwindle ends at");

            DwindleCurve = Add(config, SFlames, "Flame height curve", 1f,
                "Shape of the shrink between the two fuel levels above. 1 = steady, the same amount per log. Higher keeps flames bigger for longer and drops them faster near the end. Lower does the opposite. Visual only.",
                F(0.3f, 3f),
                oldSection: "Flames", oldKey: "Dwindle curve");

            FullFlameLight = Add(config, SFlames, "Full fuel light", 1f,
                "How bright the light from a full fire is, as a multiple of the game's. 1 = same as the game. Visual only.",
                F(1f, 2f),
                oldSection: "Flames", oldKey: "Full fire light");

            WeakFlameLight = Add(config, SFlames, "Low fuel light", 0.45f,
                "How bright the light is on a nearly empty fire, as a fraction of the game's. Light dims smoothly with the flames down to this. Visual only.",
                F(0.05f, 1f),
                oldSection: "Flames", oldKey: "Weak flame light");

            RefuelFlare = Add(config, SFlames, "Refuel flare", 0.4f,
                "When logs are added, flames and light briefly get this much bigger and brighter on top of what the fuel level gives (0.4 = 40% more), then settle back. 0 = off. Visual only.",
                F(0f, 1f),
                oldSection: "Flames", oldKey: "Refuel flare");

            RefuelFlareHold = Add(config, SFlames, "Refuel flare hold", 2.5f,
                "Seconds the refuel flare stays at full strength. Visual only.",
                F(0f, 10f),
                oldSection: "Flames", oldKey: "Refuel flare hold");

            RefuelFlareFade = Add(config, SFlames, "Refuel flare fade", 1.5f,
                "Seconds the refuel flare takes to fade back to normal after the hold. Visual only.",
                F(0.1f, 5f),
                oldSection: "Flames", oldKey: "Refuel flare fade");

            // No old section or key is passed, so this value is never carried over and starts at
            // its default.
            LowFuelFlicker = Add(config, SFlames, "Low fuel flicker", 3f,
                "How unsteady the light is on a nearly empty fire, as a multiple of the game's flicker. 1 = same as the game. It builds up as the fuel drops, and also while a fire is blown down or soaked by rain. Does nothing if Reduce Flashing Lights is on in the game's settings. Visual only.",
                F(1f, 5f));

            FuelAddedParticles = Add(config, SFlames, "Fuel puff particles", false,
                "The extra puff of particles the game shows when you add fuel. Off = no puff (any sound is kept). On = the game's normal puff. Applies to fires that load after the change, so reload the area or restart. Visual only.",
                oldSection: "Flames", oldKey: "Fuel added particles");

            // ---------------- 4 Flames wind and rain ----------------

            BlowoutMode = Add(config, SFlameWind, "Enhanced wind blowout", "Visual only",
                "How exposed fires react to strong wind. Low fuel gives in sooner, shelter protects. Off = game default. On (Visual only) = flames shrink or go dark but the fire stays lit, and nothing changes for other players or the server. Sealed lanterns ignore wind.",
                new AcceptableValueList<string>(new[] { "Off", "Visual only" }),
                oldSection: "Flames", oldKey: "Wind blowout");

            // The range tops out at 0.8, the full-fire figure named in the description.
            WeakFireBlowoutWind = Add(config, SFlameWind, "Low fuel wind blowout", 0.35f,
                "Wind strength (0 to 1) that blows out an exposed fire at its Low flame fuel level or less. A full fire holds until the game's own 0.8. Fires in between follow the same curve as their flame height.",
                F(0.1f, 0.8f),
                oldSection: "Flames", oldKey: "Weak fire blowout wind");

            WindFlameShrinkOn = Add(config, SFlameWind, "Wind flame shrink", true,
                "Flames of an exposed fire shrink steadily as the wind rises, before any blowout. Off = flames ignore wind until the blowout. Sheltered fires are never affected. Visual only.");

            WindFlameShrink = Add(config, SFlameWind, "Wind flame shrink amount", 0.6f,
                "How far wind shrinks exposed flames before the blowout. 0 = not at all, 1 = all the way down to the blown-down size just before it. Visual only.",
                F(0f, 1f),
                oldSection: "Flames", oldKey: "Wind flame shrink");

            // The old layout had this as a number only, so a value of 0 there turns the switch off.
            string oldShrink;
            float oldShrinkAmount;
            // Runs after WindFlameShrink was bound, and that call already carried the same old
            // number into the amount. An old 0.6 fails the <= 0 test and leaves the switch on.
            // Text that does not parse as an invariant-culture float, such as 0,6, also leaves it
            // on. Setting Value here writes nothing to disk yet, since saving is paused.
            if (TryOld("Flames", "Wind flame shrink", out oldShrink)
                && float.TryParse(oldShrink, NumberStyles.Float, CultureInfo.InvariantCulture, out oldShrinkAmount)
                && oldShrinkAmount <= 0f)
                WindFlameShrinkOn.Value = false;

            WindFlameStart = Add(config, SFlameWind, "Wind flame start", 0.2f,
                "Wind strength (0 to 1) where exposed flames start to shrink. Fires with less fuel reach their blowout wind sooner, so they shrink faster. Visual only.",
                F(0f, 0.7f),
                oldSection: "Flames", oldKey: "Wind flame start");

            RainFlameShrink = Add(config, SFlameWind, "Rain flame shrink", true,
                "Exposed fires dwindle in rain until they look out, with thin smoke wisps. Cover brings them back. Sheltered fires and sealed lanterns are unaffected. Visual only: the fire still warms and cooks.");

            RainDwindleTime = Add(config, SFlameWind, "Rain dwindle time", 180f,
                "Seconds of steady rain it takes an exposed full fire to dwindle until it looks out. Wind and low fuel make it faster, so a weak fire in a storm goes much sooner. 180 = three minutes. Visual only.",
                F(20f, 1200f));

            // ---------------- 5 Smoke ----------------

            RequiredSpace = Add(config, SSmoke, "Required space", 0.5f,
                "Clear space needed above a fireplace, in meters, before it will release smoke (the game uses about 0.75). 0 turns the check off. GAMEPLAY: this is the same check smelters, kilns and similar stations use to decide they are blocked, so on a server every player should use the same value.",
                F(0f, 2f),
                oldSection: "Fireplaces", oldKey: "Required space");

            WeakFirePuffSize = Add(config, SSmoke, "Low fuel smoke size", 0.42f,
                "How big the puffs of a nearly empty fire (one log or less) look, as a fraction of normal. A full fire is normal size, fires in between scale smoothly. Visual only. 1 = no change.",
                F(0.03f, 1f),
                oldSection: "Fireplaces", oldKey: "Weak fire puff size");

            WeakFireRiseSpeed = Add(config, SSmoke, "Low fuel smoke speed", 0.38f,
                "How fast the smoke of a nearly empty fire (one log or less) rises, as a fraction of normal. A full fire rises a little faster than normal. 1 = no change.",
                F(0.1f, 1f),
                oldSection: "Fireplaces", oldKey: "Weak fire rise speed");

            WeakFireSpawnBoost = Add(config, SSmoke, "Low fuel puff rate", 6f,
                "How many times more often a nearly empty fire (one log or less) releases puffs than a full fire, so its small slow puffs make a steady stream. 1 = no change. High values mean more smoke objects, so raise Max amount with it.",
                F(1f, 6f),
                oldSection: "Fireplaces", oldKey: "Weak fire spawn boost");

            SpawnTimingVariance = Add(config, SSmoke, "Spawn timing variance", 0.3f,
                "Random variation in the time between puffs (0.3 = plus or minus 30%) so smoke comes out in uneven pulses. The average rate stays the same. 0 = perfectly even.",
                F(0f, 0.9f),
                oldSection: "Smoke", oldKey: "Spawn timing variance");

            RiseSpeed = Add(config, SSmoke, "Rise speed", 1.5f,
                "Starting upward speed of fresh smoke in meters per second. It still slows as the smoke ages. The game uses 1.",
                F(0f, 10f),
                oldSection: "Smoke", oldKey: "Rise speed");

            RiseSpeedVariance = Add(config, SSmoke, "Rise speed variance", 0.2f,
                "Each new puff rises this fraction faster or slower (0.2 = plus or minus 20%), so some smoke overtakes other smoke. 0 = all the same.",
                F(0f, 0.5f),
                oldSection: "Smoke", oldKey: "Rise speed variance");

            ChimneyPull = Add(config, SSmoke, "Chimney pull", 0.5f,
                "Extra upward speed (meters per second) for smoke inside narrow spaces like flues, so it is drawn out of the tube. A little stronger in wind. 0 = off.",
                F(0f, 5f),
                oldSection: "Smoke", oldKey: "Chimney pull");

            // ---------------- 6 Smoke visuals ----------------

            SmokeExpansion = Add(config, SVisuals, "Smoke expansion", 1.6f,
                "How many times bigger the smoke looks by the end of its life. Growth starts after a quarter of its life, and after leaving any flue. It grows fastest at first and slows down as the smoke ages. 1 = no growth.",
                F(1f, 4f),
                oldSection: "Visuals", oldKey: "Smoke expansion");

            PuffSizeVariance = Add(config, SVisuals, "Puff size variance", 0.2f,
                "Each new puff looks bigger or smaller by up to this fraction (0.2 = plus or minus 20%). 0 = all the same.",
                F(0f, 0.6f),
                oldSection: "Visuals", oldKey: "Puff size variance");

            FluePuffSize = Add(config, SVisuals, "Flue puff size", 0.5f,
                "Smallest size a puff shrinks to (look and hitbox, as a fraction of normal) when it is stuck in a flue or other cramped space. It gets a little smaller each check until it escapes, then grows back to full size over a few seconds. 1 = no shrinking.",
                F(0.2f, 1f),
                oldSection: "Visuals", oldKey: "Flue puff size");

            EmergeStartSize = Add(config, SVisuals, "Emerge start size", 0.35f,
                "How big a new puff looks the moment it leaves the fire, as a fraction of normal. It widens to full size over Emerge time, so smoke starts narrow and fans out as it rises. Weaker fires start closer to full size. Visual only. 1 = no emerging.",
                F(0.1f, 1f));

            EmergeTime = Add(config, SVisuals, "Emerge time", 1.5f,
                "Seconds a new puff takes to widen from its start size to full size. It grows fastest at first, then eases off. Visual only.",
                F(0.2f, 5f));

            // ---------------- 7 Smoke wind and weather ----------------

            WindDriftSpeed = Add(config, SWeather, "Wind drift speed", 2.5f,
                "Sideways speed (meters per second) of cooled smoke in full wind. Higher bends the smoke more. 0 = wind has no effect (also on the main menu).",
                F(0f, 5f),
                oldSection: "Wind", oldKey: "Wind drift speed");

            EarlyWindEffect = Add(config, SWeather, "Early wind effect", 0.5f,
                "How much of the wind fresh, hot smoke feels (0 to 1). Higher makes the smoke bend sooner instead of rising as a straight column.",
                F(0f, 1f),
                advanced: true,
                oldSection: "Wind", oldKey: "Early wind effect");

            WindTurbulence = Add(config, SWeather, "Wind turbulence", 0.3f,
                "Gusts and swirls: smoke wavers around the wind direction and strength instead of following it smoothly. 0 = off, 1 = strong.",
                F(0f, 1f),
                oldSection: "Wind", oldKey: "Wind turbulence");

            FreezingCapHeight = Add(config, SWeather, "Freezing cap height", 20f,
                "In freezing weather smoke stops rising about this many meters above its source and spreads out sideways. 0 = no cap.",
                F(0f, 200f),
                oldSection: "Weather", oldKey: "Freezing cap height");

            ColdCapHeight = Add(config, SWeather, "Cold cap height", 30f,
                "Same as the freezing cap, for cold weather. 0 = no cap.",
                F(0f, 200f),
                oldSection: "Weather", oldKey: "Cold cap height");

            RainDecayBoost = Add(config, SWeather, "Rain decay boost", 0.25f,
                "While it is wet, smoke fades this much faster (0.25 = 25% faster). 0 = rain has no effect.",
                F(0f, 2f),
                oldSection: "Weather", oldKey: "Rain decay boost");

            // ---------------- 8 Performance ----------------

            MaxAmount = Add(config, SPerf, "Max amount", 200,
                "Maximum number of smoke objects in the world at once (the game uses 100). When it is reached the oldest smoke fades early. Raise it with Spawn rate multiplier, Lifetime multiplier or Low fuel puff rate.",
                new AcceptableValueRange<int>(20, 1000),
                oldSection: "Performance", oldKey: "Max amount");

            DetailedRange = Add(config, SPerf, "Detailed range", 40f,
                "Smoke farther than this many meters from you skips the wall and path checks and just rises and drifts in the wind. This is the biggest saver in bases with many fires. 0 = detailed checks everywhere.",
                F(0f, 64f),
                oldSection: "Performance", oldKey: "Detailed range");

            RecheckInterval = Add(config, SPerf, "Recheck interval", 1.5f,
                "Seconds between environment checks for each nearby puff. Higher is cheaper but makes smoke slower to react to walls and openings.",
                F(0.5f, 5f),
                advanced: true,
                oldSection: "Performance", oldKey: "Recheck interval");

            // Written once.
            config.SaveOnConfigSet = wasSaving;
            // One save writes the new layout with its sections, which the old sections do not
            // match. After this the file is no longer carried over, even with the old sections
            // still in it.
            config.Save();
            // Logs only when at least one value was applied; a fresh install or a file already in
            // the new layout logs nothing here.
            if (_carried > 0) Plugin.Log.LogInfo("Carried over " + _carried + " saved settings from the old config. Please check them in the new layout.");
            // Dropping the map makes any later TryOld call miss, so nothing is carried outside
            // Bind.
            _old = null;
        }

        /// <summary>
        /// Builds a fresh set on each call from the built-in ids plus the current extra setting,
        /// compared without regard to case. Example: the text wood_gate, Iron_Grate ,, trims to
        /// wood_gate and Iron_Grate and skips the empty pieces. Iron_Grate adds nothing, because
        /// iron_grate is already present.
        /// </summary>
        internal static HashSet<string> BuildIgnoredSet()
        {
            var set = new HashSet<string>(DefaultIgnoredObjectIds, StringComparer.OrdinalIgnoreCase);
            foreach (var p in ExtraIgnoredObjectIds.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
                set.Add(p);
            return set;
        }
    }
}
