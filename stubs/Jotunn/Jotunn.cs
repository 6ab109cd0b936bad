// Stand-in for Jotunn: the logger (stdout), the mod GUID and the stage hooks the game stand-in's boot calls.
using System;
using Jotunn.Managers;

namespace Jotunn
{
    public static class Logger
    {
        public static void LogInfo(object data) => Write("Info", data);
        public static void LogWarning(object data) => Write("Warning", data);
        public static void LogError(object data) => Write("Error", data);
        private static void Write(string level, object data) => System.Console.WriteLine($"[{level,-7}:Jotunn] {data}");
    }

    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        // Vanilla prefabs exist: the plug-in clones and adds its own, which then go into ZNetScene.
        internal static void OnVanillaPrefabs()
        {
            PrefabManager.Fire();
            CreatureManager.Fire();
            PrefabManager.Instance.RegisterAll();
        }

        internal static void OnObjectDB() => ItemManager.Instance.RegisterAll();

        internal static void OnLocations()
        {
            ZoneManager.Fire();
            ZoneManager.Instance.RegisterAll();
        }

        internal static void OnGame()
        {
            SynchronizationManager.Fire(true);
            GUIManager.MakeFront();
        }

        // Each handler runs on its own, so one that throws does not stop the boot.
        internal static void Fire(Action handlers)
        {
            foreach (Action a in handlers?.GetInvocationList() ?? [])
                try { a(); }
                catch (Exception e) { Logger.LogError($"{a.Method.DeclaringType?.Name}.{a.Method.Name}: {e}"); }
        }
    }
}

namespace Jotunn.Extensions
{
    // The plug-in imports this namespace; it uses none of its extension methods.
    public static class ObjectExtensions { }
}
