// Stand-in for BepInEx: not the real BepInEx; just enough for the plug-in to run here.
// The plug-in attribute, the plug-in base class, PluginInfo and the loader's list of plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Marks a class as a plug-in: its unique GUID and display name (the version is not kept here).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>A loaded plug-in: its metadata.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    /// <summary>
    /// The base of every plug-in. Logger, Config and Info are set up in the constructor, from the type's
    /// BepInPlugin attribute, so they are ready when Awake runs.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                       ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute.");
            Info = new PluginInfo { Metadata = meta };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            // The game folder is the working directory.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every loaded plug-in, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static GameObject _manager;

        /// <summary>
        /// Stand-in only (the real loader finds plug-ins in DLLs): adds plug-in T to the manager object
        /// "BepInEx_Manager" (made once; its Awake runs), registers its PluginInfo under its GUID and returns it.
        /// </summary>
        public static T LoadPlugin<T>() where T : BaseUnityPlugin
        {
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            var plugin = _manager.AddComponent<T>();
            PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            return plugin;
        }
    }
}
