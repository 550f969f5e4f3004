/*
 * Harmony patches that connect the vanilla Fireplace and LightFlicker to the mod's FireVisual
 * component. On Awake, the prefix strips particle-only fuel-added effects before vanilla reads
 * them, and the postfix attaches one FireVisual. CheckWet and UpdateState then read that
 * component's Blown and LooksOut state back into vanilla, so the vanilla wet flag and emitters
 * agree with what the mod shows. Lights registered in FireVisual.LightOwners get their intensity
 * scaled, and their flicker widened, after every LightFlicker update.
 */
using HarmonyLib;
using UnityEngine;

namespace RealisticSmokeRework;

/// <summary>
/// Gives every fireplace its FireVisual, after first switching off the
/// fuel-added effects that would only add particles.
/// </summary>
[HarmonyPatch(typeof(Fireplace), "Awake")]
internal static class Fireplace_Awake_FlamePatch
{
    // Before the vanilla Awake reads m_fuelAddedEffects to build the pool.
    private static void Prefix(Fireplace __instance) { FuelEffects.Apply(__instance); }

    private static void Postfix(Fireplace __instance)
    {
        // Of checks the weak table first and then GetComponent, so a fireplace that already
        // carries a FireVisual never gets a second one.
        if (FireVisual.Of(__instance) == null)
        {
            __instance.gameObject.AddComponent<FireVisual>();
        }
    }
}

[HarmonyPatch(typeof(Fireplace), "CheckWet")]
internal static class Fireplace_CheckWet_FlamePatch
{
    // CheckWet sets m_wet from the rain and the cover. With the mod's rain
    // handling on, the rain no longer puts a fire out by itself; the mod
    // soaks the flame instead. A fire that is made to look out, or is blown
    // out by the mod, is reported wet so vanilla shows it as out too.
    private static void Postfix(Fireplace __instance, ref bool ___m_wet)
    {
        // With the flame features inactive, vanilla's wet value stands untouched.
        if (!ModConfig.FlamesActive) return;
        FireVisual fv = FireVisual.Of(__instance);
        if (fv == null) return;

        // A flame that looks out stays out for vanilla as well.
        if (fv.LooksOut && !__instance.m_canTurnOff) { ___m_wet = true; return; }

        // Example: a wind of 0.6 under cover of 0.3 clears wet, because the wind is below 0.8. A
        // wind of 0.9 under cover of 0.5 keeps it. A wind of 0.9 under cover of 0.8 clears it
        // again.
        if (ModConfig.RainFlameShrink.Value && !__instance.m_canTurnOff && ___m_wet && !fv.Blown)
        {
            EnvMan env = EnvMan.instance;
            // Reuses the cover FireVisual last measured, which is refreshed only every 15 to 20
            // seconds, rather than querying it on every CheckWet.
            float cov = fv.CachedCover(__instance);

            // Wet only stands while a storm is blowing on an exposed fire.
            if (!(env != null && env.GetWindIntensity() >= FireVisual.VanillaBlowoutWind && cov < FireVisual.ExposedCover))
                ___m_wet = false;
        }

        // Off: leave what vanilla does to it alone.
        if (ModConfig.BlowoutMode.Value == "Off") return;

        // A fire that can be turned off is left to vanilla.
        if (__instance.m_canTurnOff) return;

        // Blown already carries Evaluate's hold time, so the wet flag reported here flips no
        // faster than that.
        if (fv.Blown) ___m_wet = true;
    }
}

/// <summary>
/// Refresh the put-out look whenever vanilla re-evaluates the fire.
///
/// UpdateState re-enables the emitters on its own; rather than re-hide them
/// elsewhere, simply re-apply - cheap, and the flame stays hidden however
/// often vanilla refreshes it.
/// </summary>
[HarmonyPatch(typeof(Fireplace), "UpdateState")]
internal static class Fireplace_UpdateState_FlamePatch
{
    private static void Postfix(Fireplace __instance)
    {
        if (!ModConfig.FlamesActive) return;
        FireVisual fv = FireVisual.Of(__instance);
        // Only a flame that looks out is re-hidden. ApplyOutLook scans renderers only once per out
        // period, so calling it on every UpdateState is cheap.
        if (fv != null && fv.LooksOut) fv.ApplyOutLook();
    }
}

/// <summary>
/// Strengthens a weak flame's flicker and applies the flame's light factor
/// to lights driven by LightFlicker.
/// </summary>
[HarmonyPatch(typeof(LightFlicker), "CustomUpdate")]
internal static class LightFlicker_CustomUpdate_FlamePatch
{
    private static void Postfix(LightFlicker __instance, Light ___m_light, float ___m_baseIntensity, float ___m_smoothedIntensity, float ___m_multiplier, float ___m_time, bool ___m_reducedFlashing, bool ___m_smoothFlicker)
    {
        if (___m_light == null || !___m_light.enabled) return;
        FireVisual fv;
        // Only LightFlickers found under a fireplace's enabled objects are registered, so every
        // other light passes through untouched.
        if (!FireVisual.LightOwners.TryGetValue(__instance, out fv) || fv == null) return;

        // FlickerAmp eases towards its target at 1 per second, and is 1 for a full, dry, unblown
        // flame.
        float flicker = fv.FlickerAmp;
        // Only once vanilla's fades are finished, and not with reduced
        // flashing or smooth flicker.
        if (flicker > 1.01f && !___m_reducedFlashing && !___m_smoothFlicker
            && __instance.m_ttl <= 0f
            && (__instance.m_fadeInDuration <= 0f || ___m_time >= __instance.m_fadeInDuration))
        {
            // The swing of the smoothed intensity around 1 is widened by the
            // factor, computed from the vanilla base.
            float boosted = 1f + (___m_smoothedIntensity - 1f) * flicker;
            // Example: a smoothed intensity of 1.1 with flicker 2 gives 1.2, and 0.9 gives 0.8.
            // The 0.05 floor stops a wide swing from going negative, and LightOut is 0 for a flame
            // that looks out.
            ___m_light.intensity = ___m_baseIntensity * Mathf.Max(0.05f, boosted) * ___m_multiplier * fv.LightOut;
            // Returning here keeps LightOut from being applied a second time below.
            return;
        }

        // Scales whatever vanilla left.
        ___m_light.intensity *= fv.LightOut;
    }
}
