/*
 * Harmony patches that reshape the game's smoke. Before each spawner's CustomUpdate, its interval
 * is set from per-spawner data kept by SpawnerInfo. Around each Spawn, the spawner's strength is
 * published in SmokeBrain.PendingStrength and a fresh jitter is rolled for the next gap. A
 * transpiler sends every read of the renderer's ball size through SmokeBrain.VisualSize together
 * with the current smoke. On the main menu, about four unscaled seconds after FejdStartup starts,
 * the campfire particle system's lifetime, rate, wind force and rise speed are adjusted once, and
 * a MenuFireModulator may be attached to keep varying its emission rate.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RealisticSmokeRework
{
    /// <summary>Smoke spawner interval: stretch it by how strong the puff is, scaled by the
    /// spawn-rate config and the current timing jitter.</summary>
    [HarmonyPatch(typeof(SmokeSpawner), "CustomUpdate")]
    internal static class SmokeSpawner_CustomUpdate_Patch
    {
        private static void Prefix(SmokeSpawner __instance)
        {
            // When the mod is off, the spawner is handed to SpawnerInfo.Restore and the prefix
            // stops, so none of the interval math below is written.
            if (!ModConfig.Enabled.Value)
            {
                SpawnerInfo.Restore(__instance);
                return;
            }
            SpawnerInfo.Info s = SpawnerInfo.Get(__instance);
            // strength and the spawn-rate config together set how long the gap is
            float rate = Mathf.Max(0.1f, ModConfig.SpawnRateMultiplier.Value)
                         * SmokeBrain.SpawnFactor(s.Strength);
            // Interval and Jitter come from the per-spawner record, and the 0.05 floor keeps the
            // division bounded. Example: Interval 2, rate 4 and Jitter 1.1 give 2 / 4 * 1.1 =
            // 0.55.
            __instance.m_interval = s.Interval / Mathf.Max(0.05f, rate) * s.Jitter;
        }
    }

    /// <summary>Captures the pre-spawn strength and rolls a new random timing jitter for
    /// the next gap.</summary>
    [HarmonyPatch(typeof(SmokeSpawner), "Spawn")]
    internal static class SmokeSpawner_Spawn_Patch
    {
        private static void Prefix(SmokeSpawner __instance)
        {
            if (!ModConfig.Enabled.Value) return;
            SpawnerInfo.Info s = SpawnerInfo.Get(__instance);
            // Strength is refreshed right before this spawn so the published value belongs to this
            // puff; PendingStrength stays set only while Spawn runs.
            SpawnerInfo.RefreshStrength(__instance, s);
            SmokeBrain.PendingStrength = s.Strength;
        }

        private static void Postfix(SmokeSpawner __instance)
        {
            // Cleared before the Enabled check, so the -1 marker comes back even if the mod was
            // switched off between prefix and postfix, and no strength outlives this Spawn call.
            SmokeBrain.PendingStrength = -1f;
            if (!ModConfig.Enabled.Value) return;
            // The clamp keeps Jitter between 0.1 and 1.9, so the interval never reaches zero or
            // flips sign. With a variance of 0.3 the next gap is scaled by a factor between 0.7
            // and 1.3, which the CustomUpdate prefix multiplies into m_interval.
            float v = Mathf.Clamp(ModConfig.SpawnTimingVariance.Value, 0f, 0.9f);
            SpawnerInfo.Get(__instance).Jitter = 1f + UnityEngine.Random.Range(-v, v);
        }
    }

    /// <summary>Lets each puff choose its own visual size.</summary>
    [HarmonyPatch(typeof(SmokeRenderer), "LateUpdate")]
    internal static class SmokeRenderer_LateUpdate_Patch
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            FieldInfo smokeBallSize = AccessTools.Field(typeof(SmokeRenderer), "m_smokeBallSize");
            MethodInfo getParticleValues =
                AccessTools.Method(typeof(Smoke), nameof(Smoke.GetParticleValues));
            MethodInfo visualSize = AccessTools.Method(typeof(SmokeBrain),
                nameof(SmokeBrain.VisualSize));

            // Find the local variable that holds the current smoke.
            CodeInstruction loadSmoke = null;
            // Starts at 1 because each match looks at the instruction before it. The first
            // load-local directly before a GetParticleValues call is taken as the smoke variable.
            for (int i = 1; i < code.Count; i++)
            {
                if (code[i].Calls(getParticleValues) && code[i - 1].IsLdloc())
                {
                    loadSmoke = code[i - 1];
                    break;
                }
            }
            if (loadSmoke == null)
            {
                Plugin.Log.LogWarning("Smoke renderer patch: could not find the smoke variable. "
                    + "Visual size changes are off.");
                // Returning the unmodified list leaves the renderer with its own behaviour.
                return code;
            }

            bool replaced = false;
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].LoadsField(smokeBallSize))
                {
                    // A new instruction copying only opcode and operand is pushed, so labels and
                    // exception blocks on the found instruction are not duplicated. After the
                    // field load the stack holds the size and then the smoke; the call takes both,
                    // and its result takes the place of the field value.
                    code.Insert(i + 1, new CodeInstruction(loadSmoke.opcode, loadSmoke.operand));
                    code.Insert(i + 2,
                        new CodeInstruction(OpCodes.Call, visualSize));
                    // Skips the two inserted instructions. Every load of the field is rewritten,
                    // not just the first.
                    i += 2;
                    replaced = true;
                }
            }
            if (!replaced)
            {
                Plugin.Log.LogWarning("Smoke renderer patch: could not find the size field. "
                    + "Visual size changes are off.");
            }
            else
            {
                Plugin.Log.LogInfo("Smoke renderer patch applied (visual size per puff).");
            }
            return code;
        }
    }

    /// <summary>Tunes the main-menu campfire smoke: lifetime, spawn rate, wind drift,
    /// rise speed and spawn timing.</summary>
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    internal static class MenuFire_Reset_Patch
    {
        /// <summary>
        /// Each start of the start screen re-arms the one-shot menu patch.
        /// </summary>
        private static void Postfix() { MenuFire_Patch.Reset(); }
    }

    [HarmonyPatch(typeof(FejdStartup), "Update")]
    internal static class MenuFire_Patch
    {
        /// <summary>
        /// Makes Run happen at most once per Reset.
        /// </summary>
        private static bool _done;
        /// <summary>
        /// Unscaled seconds counted since the last Reset.
        /// </summary>
        private static float _t;

        internal static void Reset() { _done = false; _t = 0f; }

        private static void Postfix()
        {
            if (_done) return;
            // Unscaled time keeps the countdown running whatever Time.timeScale is.
            _t += Time.unscaledDeltaTime;
            if (_t < 4f) return; // wait for the menu world + particles to be live
            // Set before Run, so a Run that throws is logged once and not retried every frame.
            _done = true;
            try { Run(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[menu] menu fire patch failed: " + e.Message);
            }
        }

        private static ParticleSystem.MinMaxCurve Spread(ParticleSystem.MinMaxCurve c, float v)
        {
            // A single constant is treated as min = max. Example: constant 2 with v 0.25 becomes a
            // random range of 1.5 to 2.5.
            float min = c.mode == ParticleSystemCurveMode.TwoConstants
                ? c.constantMin : c.constant;
            float max = c.mode == ParticleSystemCurveMode.TwoConstants
                ? c.constantMax : c.constant;
            // spread around the middle, so the average rise speed stays the same
            return new ParticleSystem.MinMaxCurve(min * (1f - v), max * (1f + v));
        }

        // Same idea, but moves the value up or down instead of scaling it. Used to add the
        // wind force.
        private static ParticleSystem.MinMaxCurve AddForce(
            ParticleSystem.MinMaxCurve c, float add)
        {
            // Example: a range of 0.5 to 1 plus 0.2 becomes 0.7 to 1.2, and a single constant
            // stays a single constant.
            if (c.mode == ParticleSystemCurveMode.TwoConstants)
                return new ParticleSystem.MinMaxCurve(c.constantMin + add, c.constantMax + add);
            return new ParticleSystem.MinMaxCurve(c.constant + add);
        }

        private static void Run()
        {
            if (!ModConfig.Enabled.Value || !ModConfig.MenuFire.Value) return;

            // The smoke is a particle system named "smoke..." two levels below the
            // MenuFire object.
            ParticleSystem smoke = null;
            // The search is unsorted, so if several systems match, whichever is reported first is
            // used.
            foreach (ParticleSystem s in UnityEngine.Object.FindObjectsByType<ParticleSystem>(
                FindObjectsSortMode.None))
            {
                if (s.name.StartsWith("smoke")
                    && s.transform.parent != null
                    && s.transform.parent.parent != null
                    && s.transform.parent.parent.name == "MenuFire")
                {
                    smoke = s;
                    break;
                }
            }
            if (smoke == null)
            {
                Plugin.Log.LogInfo("[menu] main menu fire smoke not found, nothing changed.");
                return;
            }

            // Unity's module structs write through to the particle system, so setting properties
            // on these copies changes the live smoke.
            ParticleSystem.MainModule main = smoke.main;
            ParticleSystem.EmissionModule emission = smoke.emission;

            main.startLifetimeMultiplier *=
                Mathf.Max(0.1f, ModConfig.LifetimeMultiplier.Value);
            // A curve-driven rate is left alone; only a constant rate is scaled.
            if (emission.rateOverTime.mode == ParticleSystemCurveMode.Constant)
            {
                emission.rateOverTime = emission.rateOverTime.constant
                    * Mathf.Max(0.1f, ModConfig.SpawnRateMultiplier.Value);
            }
            Plugin.Log.LogInfo(string.Format(
                "[menu] menu fire smoke '{0}': lifetime now {1:F1}, rate now {2:F1}",
                smoke.name, main.startLifetimeMultiplier, emission.rateOverTime.constant));

            MenuScene scene = UnityEngine.Object.FindFirstObjectByType<MenuScene>();
            float drift = ModConfig.WindDriftSpeed.Value; // 0 = wind fully off
            ParticleSystem.ForceOverLifetimeModule forLife = smoke.forceOverLifetime;
            // Both curve modes are ruled out because AddForce and Spread read only the constant
            // fields. The same check also gates the rise spread below.
            bool canWind = forLife.enabled
                && forLife.x.mode is ParticleSystemCurveMode.Constant or ParticleSystemCurveMode.TwoConstants
                && forLife.y.mode is ParticleSystemCurveMode.Constant or ParticleSystemCurveMode.TwoConstants
                && forLife.z.mode is ParticleSystemCurveMode.Constant or ParticleSystemCurveMode.TwoConstants;
            if (canWind && scene != null && drift > 0f)
            {
                Vector3 toward = scene.m_windDir; // flat direction the wind blows
                toward.y = 0f;
                // A wind direction that is vertical or zero has no flat part, so no force is
                // added.
                if (toward.sqrMagnitude > 1e-6f)
                {
                    toward.Normalize();

                    // Drop the part of the wind that points toward the camera; keep the
                    // sideways part.
                    Camera cam = Camera.main;
                    // Falls back to the first listed camera when none is tagged main.
                    if (cam == null && Camera.allCamerasCount > 0) cam = Camera.allCameras[0];
                    if (cam != null)
                    {
                        Vector3 viewer = cam.transform.position - smoke.transform.position;
                        viewer.y = 0f;
                        if (viewer.sqrMagnitude > 1e-6f)
                        {
                            viewer.Normalize();
                            float along = Vector3.Dot(toward, viewer);
                            // Only the part pointing toward the viewer is removed, and the result
                            // is not renormalized, so the force gets weaker. Example: toward
                            // (1,0,0) and viewer (0.6,0,0.8) give along 0.6, and toward becomes
                            // (0.64, 0, -0.48).
                            if (along > 0f) toward -= viewer * along;
                            Plugin.Log.LogInfo(string.Format(
                                "[menu] wind toward camera was {0:F2}; removed that part",
                                along));
                        }
                    }
                    // Wind force scales with the wind intensity and `drift`, damped by the
                    // lifetime multiplier so longer-lived puffs don't drift too far.
                    float windAcc = scene.m_windIntensity * drift
                        / Mathf.Max(1f, main.startLifetimeMultiplier);
                    // Force is added only on the flat axes. With intensity 0.5, drift 2 and a
                    // lifetime multiplier of 4, windAcc is 0.25; a multiplier below 1 never raises
                    // it.
                    forLife.x = AddForce(forLife.x, toward.x * windAcc);
                    forLife.z = AddForce(forLife.z, toward.z * windAcc);
                    Plugin.Log.LogInfo(string.Format(
                        "[menu] added wind force {0:F3}, {1:F3}",
                        toward.x * windAcc, toward.z * windAcc));
                }
            }

            // Spread out how fast each puff rises and how long the gap is between spawns, so
            // the smoke doesn't rise in an even beat.
            float degree = Mathf.Clamp(ModConfig.RiseSpeedVariance.Value, 0f, 0.5f);
            // Shares the canWind gate because Spread reads only the constant fields of the y
            // curve.
            if (canWind && degree > 0f)
            {
                forLife.y = Spread(forLife.y, degree);
            }

            float varyDegree = Mathf.Clamp(ModConfig.SpawnTimingVariance.Value, 0f, 0.9f);
            if (varyDegree > 0f)
            {
                // The base rate handed over is the one already scaled by the spawn-rate setting,
                // so the variation wraps around the configured rate.
                if (emission.rateOverTime.mode == ParticleSystemCurveMode.Constant)
                    smoke.gameObject.AddComponent<MenuFireModulator>()
                        .Init(smoke, emission.rateOverTime.constant, varyDegree);
            }

            // Everything from here on only logs the particle system's settings; none of it changes
            // them.
            ParticleSystem.VelocityOverLifetimeModule vel = smoke.velocityOverLifetime;
            ParticleSystem.SizeOverLifetimeModule size = smoke.sizeOverLifetime;
            ParticleSystem.NoiseModule noise = smoke.noise;
            ParticleSystem.LimitVelocityOverLifetimeModule limit = smoke.limitVelocityOverLifetime;
            ParticleSystem.ShapeModule shape = smoke.shape;
            if (scene != null)
                Plugin.Log.LogInfo($"[menu] menu wind: dir={scene.m_windDir} intensity={scene.m_windIntensity:F2}");

            Plugin.Log.LogInfo(string.Format(
                "[menu] main: startSize mode={0} startSpeed mode={1} simSpeed={2} loop={3} "
                + "duration={4:F1} maxParticles={5}",
                main.startSize.mode, main.startSpeed.mode, main.simulationSpeed, main.loop,
                main.duration, main.maxParticles));
            Plugin.Log.LogInfo(string.Format(
                "[menu] velocityOverLifetime: enabled={0} space={1} x={2}/{3:F2}/{4:F2} "
                + "y={5}/{6:F2}/{7:F2} z={8}/{9:F2}/{10:F2}",
                vel.enabled, vel.space,
                vel.x.mode, vel.x.constantMax, vel.x.curveMultiplier,
                vel.y.mode, vel.y.constantMax, vel.y.curveMultiplier,
                vel.z.mode, vel.z.constantMax, vel.z.curveMultiplier));
            Plugin.Log.LogInfo(string.Format(
                "[menu] forceOverLifetime: enabled={0} space={1} x={2}/{3:F2} y={4}/{5:F2} z={6}/{7:F2}",
                forLife.enabled, forLife.space,
                forLife.x.mode, forLife.x.constantMax,
                forLife.y.mode, forLife.y.constantMax,
                forLife.z.mode, forLife.z.constantMax));
            Plugin.Log.LogInfo(string.Format(
                "[menu] sizeOverLifetime: enabled={0} mode={1} multiplier={2:F2}",
                size.enabled, size.size.mode, size.size.curveMultiplier));
            Plugin.Log.LogInfo(string.Format(
                "[menu] noise: enabled={0} strength={1:F2} frequency={2:F2}; "
                + "limitVelocity: enabled={3}; shape: enabled={4} type={5} radius={6:F2}; "
                + "colorOverLifetime={7} rotationOverLifetime={8}",
                noise.enabled, noise.strength.constantMax, noise.frequency, limit.enabled,
                shape.enabled, shape.shapeType, shape.radius,
                smoke.colorOverLifetime.enabled, smoke.rotationOverLifetime.enabled));
        }
    }

    /// <summary>Varies a constant emission rate over time with slow Perlin noise, scaled
    /// by the configured timing variance.</summary>
    internal class MenuFireModulator : MonoBehaviour
    {
        /// <summary>
        /// The particle system whose emission rate this component rewrites every frame.
        /// </summary>
        private ParticleSystem _ps;
        /// <summary>
        /// The constant rate the noise factor multiplies, fixed at Init.
        /// </summary>
        private float _baseRate;
        /// <summary>
        /// The timing variance, passed in already clamped to 0 to 0.9.
        /// </summary>
        private float _variance;
        /// <summary>
        /// The fixed second Perlin coordinate, chosen once per instance.
        /// </summary>
        private float _seed;

        internal void Init(ParticleSystem ps, float baseRate, float variance)
        {
            _ps = ps;
            _baseRate = baseRate;
            _variance = variance;
            _seed = UnityEngine.Random.Range(0f, 100f); // own phase so it isn't in step
        }

        private void Update()
        {
            // Does nothing before Init or once the particle system has been destroyed.
            if (_ps == null) return;
            // slow wander
            float n = Mathf.PerlinNoise(Time.unscaledTime * 0.6f, _seed) - 0.5f;
            ParticleSystem.EmissionModule em = _ps.emission;
            // The rate is recomputed from _baseRate every frame, so changes never build up.
            // PerlinNoise gives about 0 to 1, so n is about -0.5 to 0.5; with variance 0.3 the
            // factor runs from about 0.4 to 1.6, and with 0.9 the low end would go negative and is
            // held at the 0.1 floor.
            em.rateOverTime = _baseRate * Mathf.Max(0.1f, 1f + n * 4f * _variance);
        }
    }
}
