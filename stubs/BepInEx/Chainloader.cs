// Stand-in for BepInEx's Chainloader. LoadPlugins is the host-facing call that no caller in src/
// names: it loads the [BepInPlugin] types of one assembly the way BepInEx does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        static GameObject manager;
        internal static PluginInfo loadingInfo;
        internal static ConfigFile loadingConfig;

        /// <summary>
        /// The loaded plugins by GUID. A host may Clear() it between tests.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads the assembly (or takes the copy already loaded under the same name), then adds each
        /// top-level [BepInPlugin] type to the manager object so its Awake runs with Info and Config set.
        /// A GUID whose plugin is still alive is skipped, as BepInEx skips duplicates.
        /// </summary>
        public static void LoadPlugins(string assemblyPath)
        {
            string fullPath = Path.GetFullPath(assemblyPath);
            string assemblyName = AssemblyName.GetAssemblyName(fullPath).Name;
            Assembly assembly = null;
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (loaded.GetName().Name == assemblyName)
                {
                    assembly = loaded;
                    break;
                }
            }
            if (assembly == null)
            {
                assembly = Assembly.LoadFrom(fullPath);
            }

            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (type.IsNested || type.IsAbstract || metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    continue;
                }
                PluginInfo existing;
                if (PluginInfos.TryGetValue(metadata.GUID, out existing) && existing.Instance != null)
                {
                    log.LogWarning("Skipping [" + metadata.Name + " " + metadata.Version + "], a plugin with GUID " + metadata.GUID + " is already loaded");
                    continue;
                }
                log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                PluginInfo info = new PluginInfo { Metadata = metadata, Location = assembly.Location };
                if (manager == null)
                {
                    manager = new GameObject("BepInEx_Manager");
                }
                loadingInfo = info;
                loadingConfig = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
                try
                {
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
                }
                finally
                {
                    loadingInfo = null;
                    loadingConfig = null;
                }
                PluginInfos[metadata.GUID] = info;
            }
        }
    }
}
