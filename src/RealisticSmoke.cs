/*
 * Harmony patches change how the game's smoke puffs and smoke spawners behave, and every patch
 * returns early, leaving the game's code alone, when Enabled is off. On Awake a puff's lifetime,
 * collider radius, upward speed and force are scaled. Each CustomUpdate can age the puff faster in
 * wet weather, then passes it to SmokeBrain.Tick for steering. GetTotalSmoke is rescaled against
 * MaxAmount, and spawner blocking becomes a single sphere test. SpawnerInfo keeps per-spawner
 * data, such as the original interval and a fire-strength reading, in a weak table.
 */
using HarmonyLib;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RealisticSmokeRework
{
    [HarmonyPatch(typeof(Smoke), "Awake")]
    internal static class Smoke_Awake_Patch
    {
        private static void Prefix(Smoke __instance)
        {
            if (!ModConfig.Enabled.Value) return;
            // The 0.1 floor keeps a zero or negative multiplier from leaving a puff with no
            // lifetime; at 0 the puff keeps a tenth of it.
            __instance.m_ttl *= Mathf.Max(0.1f, ModConfig.LifetimeMultiplier.Value);
            float collider = ModConfig.ColliderSizeMultiplier.Value;
            if (!Mathf.Approximately(collider, 1f))
            {
                var sphere = __instance.GetComponent<SphereCollider>();
                if (sphere != null) sphere.radius *= collider;
            }
        }

        private static void Postfix(Smoke __instance)
        {
            if (!ModConfig.Enabled.Value) return;
            Vector3 vel = __instance.m_vel;
            // InitialRise creates the puff's steering state at this point, so its speed variance
            // and fire-strength factor are fixed at birth; only the vertical speed is replaced.
            __instance.m_vel = new Vector3(vel.x, SmokeBrain.InitialRise(__instance), vel.z);
            __instance.m_force *= Mathf.Max(0.1f, ModConfig.AccelerationMultiplier.Value);
        }
    }

    [HarmonyPatch(typeof(Smoke), "CustomUpdate")]
    internal static class Smoke_CustomUpdate_Patch
    {
        private static void Prefix(Smoke __instance, float deltaTime, ref float ___m_time)
        {
            if (!ModConfig.Enabled.Value) return;
            float boost = ModConfig.RainDecayBoost.Value;
            // The field is passed by ref, so this adds deltaTime times boost to the puff's age;
            // with boost 1 the prefix adds one extra deltaTime each update, and Tick sees the
            // boosted age.
            if (boost > 0f && EnvMan.IsWet()) ___m_time += deltaTime * boost;
            SmokeBrain.Tick(__instance, ___m_time);
        }
    }

    [HarmonyPatch(typeof(Smoke), "GetTotalSmoke")]
    internal static class Smoke_GetTotalSmoke_Patch
    {
        private static void Postfix(ref int __result)
        {
            if (!ModConfig.Enabled.Value) return;
            int max = ModConfig.MaxAmount.Value;
            // Example: with max 50, a count of 20 becomes 20*100/50 = 40; max 0 or 100 leaves the
            // count as it is.
            if (max > 0 && max != 100)
                __result = Mathf.RoundToInt(__result * 100f / max);
        }
    }

    [HarmonyPatch(typeof(SmokeSpawner), "TestBlocked")]
    internal static class SmokeSpawner_TestBlocked_Patch {
        // Blocked when anything is within RequiredSpace of the spawn point; 0 = never blocked.
        private static bool Prefix(SmokeSpawner __instance, ref bool __result) {
            if (!ModConfig.Enabled.Value) return true;
            float radius = ModConfig.RequiredSpace.Value;
            // Returning false skips the game's own TestBlocked, so __result is the only answer.
            if (radius <= 0f) { __result = false; return false; }
            __result = Physics.CheckSphere(__instance.transform.position, radius, __instance.m_testMask.value);
            return false;
        }
    }

    internal static class SpawnerInfo {
        internal static void Restore(SmokeSpawner s) {
            // A spawner that never went through Get has no entry and keeps its interval.
            if (Table.TryGetValue(s, out Info info)) s.m_interval = info.Interval;
        }

        internal static Info Get(SmokeSpawner s) {
            if (Table.TryGetValue(s, out Info info)) return info;
            // The first Get stores the spawner's interval at that moment as the value Restore puts
            // back.
            info = new Info { Interval = s.m_interval };
            Table.Add(s, info);
            return info;
        }

        // Per-spawner fire read: the fire is searched for at most every 5 s,
        // strength is fuel over max fuel.
        internal static void RefreshStrength(SmokeSpawner s, Info info) {
            if (info.Fire == null && Time.time >= info.NextSearch) {
                // The next search time is set before searching, so a failed search waits 5 s
                // before the scene-wide scan runs again.
                info.NextSearch = Time.time + 5f;
                info.Fire = s.GetComponentInParent<Fireplace>();
                if (info.Fire == null)
                    foreach (Fireplace f in Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
                        if (f != null && f.m_smokeSpawner == s) { info.Fire = f; break; }
            }

            Fireplace fire = info.Fire;
            if (fire == null) { info.Strength = 0.8f; return; }
            if (fire.m_infiniteFuel) { info.Strength = 0.9f; return; }
            // The private m_nview field is read by reflection; if it can't be found, the 0.8
            // default is used.
            ZNetView nv = NviewField != null ? NviewField.GetValue(fire) as ZNetView : null;
            if (nv == null || !nv.IsValid()) { info.Strength = 0.8f; return; }
            float fuel = nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            // Example: fuel 5 with m_maxFuel 10 gives 0.5; the Max(1) guards against a zero
            // maximum.
            info.Strength = Mathf.Clamp01(fuel / Mathf.Max(1f, fire.m_maxFuel));
            // A fire that looks out barely smokes.
            FireVisual visual = fire.GetComponent<FireVisual>();
            if (visual != null && visual.LooksOut) info.Strength = Mathf.Min(info.Strength, 0.05f);
        }

        /// <summary>
        /// Weak keys let an entry go away with its spawner.
        /// </summary>
        private static readonly ConditionalWeakTable<SmokeSpawner, Info> Table = new ConditionalWeakTable<SmokeSpawner, Info>();
        private static readonly FieldInfo NviewField = AccessTools.Field(typeof(Fireplace), "m_nview");

        internal class Info {
            public float Interval;
            public Fireplace Fire;
            public float NextSearch;
            public float Jitter = 1f;
            public float Strength = 0.8f;
        }
    }
}
