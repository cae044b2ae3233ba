// Stand-in for BepInEx's plugin base class, plugin attributes, PluginInfo, Paths and log source.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Info and Config come from the plugin the chainloader is loading, so they are ready in Awake.
        /// </summary>
        protected BaseUnityPlugin()
        {
            Info = Chainloader.loadingInfo;
            Config = Chainloader.loadingConfig;
            Logger = new ManualLogSource(Info != null ? Info.Metadata.Name : GetType().Name);
        }

        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// The folder of the plugins' .cfg files; a host may point it elsewhere before loading.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + SourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + SourceName + "] " + data);
        }

        public void LogError(object data)
        {
            Console.WriteLine("[Error  :" + SourceName + "] " + data);
        }
    }
}
