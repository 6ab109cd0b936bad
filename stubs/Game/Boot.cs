// Stand-in for the game: the boot the example and the tests share — world and vanilla prefabs, the plug-in, the main
// menu, Jotunn's events, the game scene, zones and locations, the local player, then a few frames.
using UnityEngine;

public static class Boot
{
    public const string SeedName = "standin";
    private static bool s_started;

    public static void Start(string pluginDll)
    {
        if (s_started) return;
        s_started = true;

        // The world and the objects that hold the prefabs.
        var world = new World { m_seedName = SeedName, m_seed = SeedName.GetStableHashCode() };
        new WorldGenerator(world);
        new ZDOMan();
        new ZRoutedRpc();
        var terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        terrain.AddComponent<Heightmap>();
        terrain.AddComponent<TerrainCollider>();
        Physics.GroundHeight = (x, z) => WorldGenerator.instance.GetHeight(x, z);
        var main = new GameObject("_NetSceneRoot");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>();
        main.AddComponent<RandEventSystem>();
        new GameObject("Console").AddComponent<Console>();
        VanillaPrefabs.Build();

        // The plug-in, then the main menu with it loaded.
        BepInEx.Bootstrap.Chainloader.LoadPlugin(pluginDll);
        var menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();
        Frames.Step();

        Jotunn.Main.OnVanillaPrefabs();
        Jotunn.Main.OnObjectDB();
        Jotunn.Main.OnLocations();
        Object.Destroy(menu.gameObject);

        // The game scene: Game.Start and the HUDs' Start run on the next frame.
        var game = new GameObject("_GameMain");
        game.AddComponent<Game>();
        var hud = new GameObject("_GameMain_Hud", typeof(RectTransform));
        hud.AddComponent<Hud>();
        hud.AddComponent<MessageHud>();
        hud.AddComponent<Chat>();
        hud.AddComponent<InventoryGui>();
        hud.AddComponent<EnemyHud>();
        hud.AddComponent<Minimap>();
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        Jotunn.Main.OnGame();
        Frames.Step();

        // Zones and locations, then the zone's spawn system with the world's spawn lists.
        ZoneSystem.instance.GenerateLocations();
        main.AddComponent<SpawnSystemList>();
        main.AddComponent<SpawnSystem>();

        // The local player at the start point.
        Vector3 start = ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out var temple) ? temple.m_position : Vector3.zero;
        start.y = ZoneSystem.instance.GetGroundHeight(start);
        var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), start, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        player.OnSpawned();
        for (int i = 0; i < 10; i++) Frames.Step();
    }
}
