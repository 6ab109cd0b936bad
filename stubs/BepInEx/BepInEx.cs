// Stand-in for BepInEx: the plug-in base class and attributes, the plug-in folder and a chainloader that adds the plug-in to a GameObject.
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
        public ConfigFile Config { get; } = new ConfigFile();
        public PluginInfo Info { get; } = Pending;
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
            BaseUnityPlugin.Pending = new PluginInfo { Location = dllPath };
            try { return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type); }
            finally { BaseUnityPlugin.Pending = null; }
        }
    }
}
