// Stand-in for BepInEx's plug-in base class and attributes: a small working replacement. The
// plug-in's settings file is <Chainloader.ConfigFolder>/<GUID>.cfg.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    // The plug-in is not loaded while the plug-in with this GUID is.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;

        public string IncompatibilityGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = info;
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Chainloader.ConfigFolder, info.GUID + ".cfg"));
        }

        public BepInPlugin Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
