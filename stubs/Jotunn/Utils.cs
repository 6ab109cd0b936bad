// Stand-in for Jotunn: asset loading (bundles through the Unity stand-in, sprites blank) and the network-compatibility attribute.
using System;
using System.IO;
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        public static AssetBundle LoadAssetBundle(string bundlePath) => File.Exists(bundlePath) ? AssetBundle.LoadFromFile(bundlePath) : null;

        // The stand-in draws nothing, so a file's sprite is a blank one named after it.
        public static Sprite LoadSpriteFromFile(string spritePath) => File.Exists(spritePath) ? Blank(Path.GetFileNameWithoutExtension(spritePath)) : null;

        internal static Sprite Blank(string name)
        {
            Sprite s = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            s.name = name;
            return s;
        }
    }

    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        // One process is server and client, so there is nothing to enforce.
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}
