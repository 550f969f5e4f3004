/*
 * BepInEx entry point: Awake binds the settings before Harmony applies every patch in the assembly
 * and logs each patched method, and OnDestroy removes those patches again.
 */
using BepInEx;
using HarmonyLib;

namespace RealisticSmokeRework
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInIncompatibility("smoke_collision")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "DallaNo.RealisticSmokeRework";
        public const string PluginName = "Ashfall's Realistic Smoke Rework";
        public const string PluginVersion = "0.5.0";

        Harmony _harmony;

        void Awake()
        {
            // Set first, because ModConfig.Bind logs through this field.
            Log = Logger;
            ModConfig.Bind(Config);
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();

            foreach (var m in _harmony.GetPatchedMethods())
                Log.LogInfo("Patched: " + m.DeclaringType?.Name + "." + m.Name);
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        void OnDestroy()
        {
            // Null-conditional in case Awake stopped before creating the instance.
            _harmony?.UnpatchSelf();
        }

        internal static BepInEx.Logging.ManualLogSource Log;
    }
}
