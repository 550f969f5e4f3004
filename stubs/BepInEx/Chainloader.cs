// Stand-in for BepInEx's loader: a small working replacement. It makes each BepInPlugin class of an
// assembly, skips one whose BepInIncompatibility names a loaded plug-in, and adds it to a
// GameObject so that its Awake runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly List<BaseUnityPlugin> s_loaded = new List<BaseUnityPlugin>();

        // Where each plug-in keeps its <GUID>.cfg.
        public static string ConfigFolder = Path.Combine("BepInEx", "config");

        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly, GameObject host)
        {
            var made = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var info = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                if (info == null) continue;
                s_loaded.RemoveAll(p => p == null);
                BaseUnityPlugin clash = s_loaded.FirstOrDefault(p => type.GetCustomAttributes<BepInIncompatibility>()
                    .Any(i => i.IncompatibilityGUID == p.Info.GUID));
                if (clash != null)
                {
                    Console.WriteLine($"[Warning:BepInEx] Skipping {info.Name}: it is incompatible with {clash.Info.Name}.");
                    continue;
                }
                var plugin = (BaseUnityPlugin)host.AddComponent(type);
                s_loaded.Add(plugin);
                made.Add(plugin);
            }
            return made;
        }
    }
}
