// Stand-in for BepInEx: the plug-in base class and attributes, the plug-in and config folders and a chainloader that adds the plug-in to a GameObject.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Set by the chainloader just before AddComponent, so Info is there when Awake runs.
        internal static PluginInfo Pending;
        public ConfigFile Config { get; }
        public PluginInfo Info { get; } = Pending;

        // The plug-in's settings file is <GUID>.cfg in the config folder.
        protected BaseUnityPlugin()
        {
            string guid = GetType().GetCustomAttribute<BepInPlugin>()?.GUID ?? GetType().Name;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? "", guid + ".cfg"), false);
        }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID) : Attribute
    {
        public string DependencyGUID { get; } = DependencyGUID;
    }

    public static class Paths
    {
        public static string PluginPath { get; internal set; }
        public static string ConfigPath { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static BaseUnityPlugin LoadPlugin(string dllPath)
        {
            dllPath = Path.GetFullPath(dllPath);
            Type type = Assembly.LoadFrom(dllPath).GetTypes().First(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract
                && t.GetCustomAttribute<BepInPlugin>() != null);
            Paths.PluginPath = Path.GetDirectoryName(dllPath);
            // The config folder sits beside the plug-ins folder, as BepInEx/config beside BepInEx/plugins.
            Paths.ConfigPath = Path.Combine(Path.GetDirectoryName(Paths.PluginPath) ?? "", "config");
            BaseUnityPlugin.Pending = new PluginInfo { Location = dllPath };
            try { return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type); }
            finally { BaseUnityPlugin.Pending = null; }
        }
    }
}
