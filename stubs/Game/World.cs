// Stand-in for the game: the world — a fixed seed, biomes in rings by distance from the centre, flat ground,
// 64 m zones with the location instances placed in them, global keys, environments with day and night, boats and their helm.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => x + "," + y;
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => x + "," + y;
}

namespace Splatform
{
    public struct PlatformUserID { public string m_userID; }
}

namespace SoftReferenceableAssets
{
    // Every asset is in memory already, so loading and releasing change nothing.
    public struct SoftReference<T> where T : Object
    {
        private T m_asset;
        public SoftReference(T asset) { m_asset = asset; }
        public T Asset => m_asset;
        public bool IsValid => m_asset;
        public void Load() { }
        public void Release() { }
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512,
    }
}

public class World
{
    public string m_name = "World";
    public string m_seedName = "stand-in";
    public int m_seed;
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    public World m_world;
    // Outer edge of each ring, from the centre out; past the last ring lie the far north and far south.
    private static readonly (float r, Heightmap.Biome b)[] Rings =
    {
        (1500f, Heightmap.Biome.Meadows), (2500f, Heightmap.Biome.BlackForest), (3500f, Heightmap.Biome.Swamp),
        (4500f, Heightmap.Biome.Mountain), (5500f, Heightmap.Biome.Plains), (6000f, Heightmap.Biome.Ocean),
        (7500f, Heightmap.Biome.Mistlands),
    };
    public const float WorldRadius = 10000f;
    // Land lies a little above the water, the sea a little below it.
    public const float LandHeight = 34f, SeaFloor = 20f;

    public WorldGenerator(World world) { m_world = world; instance = this; }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    /// <summary>
    /// oceanLevel and waterAlwaysOcean are ignored here, where the game weighs the ground's height
    /// against the water. For example, (0, 2000) gives BlackForest, 8000 m north gives DeepNorth,
    /// and any point past 10000 m gives Ocean.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        foreach (var (r, b) in Rings) if (d < r) return b;
        if (d > WorldRadius) return Heightmap.Biome.Ocean;
        return wy >= 0 ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
    }

    public float GetHeight(float wx, float wy) => GetBiome(wx, wy) == Heightmap.Biome.Ocean ? SeaFloor : LandHeight;

    // The ground's height range within radius of the centre.
    public void GetTerrainDelta(Vector3 center, float radius, out float delta, out Vector3 slopeDirection)
    {
        float lo = float.MaxValue, hi = float.MinValue;
        // Ten samples 36° apart ring the centre at the given radius, and slopeDirection stays
        // zero, while the game also reports the slope's direction. For example, a centre 5505 m
        // out with radius 10 samples both Plains (34) and Ocean (20), so the delta is 14.
        for (int i = 0; i < 10; i++)
        {
            Vector3 p = center + Quaternion.Euler(0f, i * 36f, 0f) * Vector3.forward * radius;
            float h = GetHeight(p.x, p.z);
            lo = Mathf.Min(lo, h); hi = Mathf.Max(hi, h);
        }
        delta = hi - lo;
        slopeDirection = Vector3.zero;
    }
}

public enum GlobalKeys
{
    PlayerDamage, EnemyDamage, WorldLevel, ResourceRate, DeathKeepEquip, DeathDeleteItems, NoBuildCost, NoCraftCost,
}

public class Location : MonoBehaviour
{
    private static List<Location> s_allLocations = new();
    public bool m_clearArea = true;
    public float m_exteriorRadius = 20f;
    public bool m_noBuild = true;
    public float m_noBuildRadiusOverride;
    public string m_discoverLabel = "";

    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);
    public float GetMaxRadius() => Mathf.Max(m_exteriorRadius, m_noBuildRadiusOverride);
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public int m_quantity;
        public bool m_prioritized, m_centerFirst;
        public string m_group = "";
        public float m_minDistance, m_maxDistance, m_minDistanceFromSimilar;
        public float m_maxTerrainDelta = 2f, m_exteriorRadius = 10f;
        public bool m_clearArea, m_randomRotation = true, m_iconPlaced, m_iconAlways;
        public int Hash => m_prefabName.GetStableHashCode();
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    // How many zones around the player's are generated.
    private const int ActiveArea = 2;
    public List<ZoneLocation> m_locations = new();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new();
    private HashSet<Vector2s> m_generatedZones = new();
    public float m_waterLevel = 30f;
    public bool LocationsGenerated { get; private set; }
    // The location icons the server last sent.
    public Dictionary<Vector3, string> m_locationIcons = new();
    private readonly Dictionary<string, string> m_globalKeys = new();

    private void Awake() => instance = this;

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    // Lava lies in one ash-land zone of every three.
    public static bool IsLavaPreHeightmap(Vector3 p, float lavaValue)
    {
        // lavaValue is ignored here: the game compares it with the terrain's lava value, while
        // this stub decides by biome and zone alone.
        if (WorldGenerator.instance?.GetBiome(p) != Heightmap.Biome.AshLands) return false;
        var z = GetZone(p);
        return ((z.x + z.y) % 3 + 3) % 3 == 0;
    }
    public bool IsLava(Vector3 p, bool defaultTrue = false) => IsLavaPreHeightmap(p, 0.6f);

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);
    /// <summary>
    /// Always true here, even where nothing is loaded; the game returns false when no heightmap
    /// covers the point.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height) { height = GetGroundHeight(p); return true; }
    /// <summary>
    /// This is the bare ground height here; the game's solid height also counts solid objects
    /// standing on the ground.
    /// </summary>
    public float GetSolidHeight(Vector3 p) => GetGroundHeight(p);
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) { height = GetSolidHeight(p); return true; }

    public bool ZoneHasLocation(Vector2s zone) => m_locationInstances.ContainsKey(zone);

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.MaxValue;
        foreach (var li in m_locationInstances.Values)
        {
            float d = Vector3.Distance(li.m_position, point);
            if (li.m_location.m_prefabName != name || d >= best) continue;
            best = d;
            closest = li;
        }
        return best < float.MaxValue;
    }

    private void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated) =>
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };

    // Places the enabled locations, prioritized ones first: each up to its quantity in free zones of its biome,
    // within its distance band and apart from its group. Seeded, so every boot places them alike.
    internal void GenerateLocations()
    {
        var rng = new System.Random(WorldGenerator.instance.m_world.m_seed);
        var wg = WorldGenerator.instance;
        foreach (var loc in m_locations.Where(l => l.m_enable && l.m_prefab.Asset).OrderByDescending(l => l.m_prioritized).ToList())
        {
            int placed = 0;
            float max = loc.m_maxDistance > 0f ? loc.m_maxDistance : WorldGenerator.WorldRadius;
            int maxZone = Mathf.CeilToInt(max / c_ZoneSize);
            for (int tries = 0; placed < loc.m_quantity && tries < loc.m_quantity * 200; tries++)
            {
                // Centre-first locations search a square that grows from the centre.
                int span = loc.m_centerFirst ? Mathf.Min(maxZone, 1 + tries / 8) : maxZone;
                var zone = new Vector2s(rng.Next(-span, span + 1), rng.Next(-span, span + 1));
                Vector3 p = GetZonePos(zone) + new Vector3((float)rng.NextDouble() * 40f - 20f, 0f, (float)rng.NextDouble() * 40f - 20f);
                float d = new Vector2(p.x, p.z).magnitude;
                if (d < loc.m_minDistance || d > max || ZoneHasLocation(zone) || (wg.GetBiome(p) & loc.m_biome) == 0) continue;
                if (loc.m_minDistanceFromSimilar > 0f && m_locationInstances.Values.Any(o =>
                        (o.m_location.m_prefabName == loc.m_prefabName || !string.IsNullOrEmpty(loc.m_group) && o.m_location.m_group == loc.m_group)
                        && Vector3.Distance(o.m_position, p) < loc.m_minDistanceFromSimilar)) continue;
                wg.GetTerrainDelta(p, loc.m_exteriorRadius, out float delta, out _);
                if (delta > loc.m_maxTerrainDelta) continue;
                p.y = GetGroundHeight(p);
                int before = m_locationInstances.Count;
                RegisterLocation(loc, p, false);
                if (m_locationInstances.Count > before) placed++;
            }
        }
        LocationsGenerated = true;
    }

    // The zones around the local player generate: the location registered there is built.
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (!player || !LocationsGenerated) return;
        var center = GetZone(player.transform.position);
        for (int dy = -ActiveArea; dy <= ActiveArea; dy++)
        for (int dx = -ActiveArea; dx <= ActiveArea; dx++)
        {
            var zone = new Vector2s(center.x + dx, center.y + dy);
            if (m_generatedZones.Add(zone)) SpawnLocation(zone);
        }
    }

    private void SpawnLocation(Vector2s zone)
    {
        if (!m_locationInstances.TryGetValue(zone, out var li) || li.m_placed) return;
        li.m_placed = true;
        m_locationInstances[zone] = li;
        var prefab = li.m_location.m_prefab.Asset;
        if (!prefab) return;
        float yaw = li.m_location.m_randomRotation ? (zone.x * 73 + zone.y * 37) % 360 : 0f;
        Instantiate(prefab, li.m_position, Quaternion.Euler(0f, yaw, 0f));
    }

    public bool InsideClearArea(Vector3 point) => m_locationInstances.Values.Any(li =>
        li.m_location.m_clearArea && Utils.DistanceXZ(li.m_position, point) < li.m_location.m_exteriorRadius);

    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        foreach (var li in m_locationInstances.Values)
            if (li.m_location.m_iconAlways || li.m_location.m_iconPlaced && li.m_placed) icons[li.m_position] = li.m_location.m_prefabName;
    }

    // The server's icons reach the one peer at once.
    private void SendLocationIcons(long peer)
    {
        // peer is ignored: the icons go only into this instance's own m_locationIcons, where the
        // game sends them to that peer by remote call.
        m_locationIcons.Clear();
        GetLocationIcons(m_locationIcons);
    }

    // Global keys: "name" or "name value", names kept lower-case.
    public void SetGlobalKey(string keyStr)
    {
        var parts = keyStr.Trim().Split(' ', 2);
        m_globalKeys[parts[0].ToLowerInvariant()] = parts.Length > 1 ? parts[1] : "";
    }
    public void SetGlobalKey(GlobalKeys key, float value) => SetGlobalKey(key + " " + value);
    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
    public bool GetGlobalKey(string name) => m_globalKeys.ContainsKey(name.Split(' ')[0].ToLowerInvariant());
    public bool GetGlobalKey(string name, out string value) => m_globalKeys.TryGetValue(name.ToLowerInvariant(), out value);
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public bool GetGlobalKey(GlobalKeys key, out string value) => GetGlobalKey(key.ToString(), out value);
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.Split(' ')[0].ToLowerInvariant());
    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(key.ToString());
    // The world's rates are Game's statics at their defaults; no key changes them here.
    public void UpdateWorldRates() { }
}

public class EnvSetup
{
    public string m_name = "";
}

public class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
}

public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new();
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new();
    public List<BiomeEnvSetup> m_biomes = new();
    public long m_dayLengthSec = 1800;
    // Each biome's weather changes this often, in its list's order.
    public float m_environmentDuration = 120f;
    private string m_forceEnv = "";
    private EnvSetup m_currentEnv;

    // The weathers of each biome; the bosses' skies stand on their own.
    private static readonly (Heightmap.Biome b, string[] envs)[] Table =
    {
        (Heightmap.Biome.Meadows, new[] { "Clear", "Rain", "LightRain", "Misty", "ThunderStorm" }),
        (Heightmap.Biome.BlackForest, new[] { "DeepForest_Mist", "Rain", "Misty", "ThunderStorm" }),
        (Heightmap.Biome.Swamp, new[] { "SwampRain" }),
        (Heightmap.Biome.Mountain, new[] { "Snow", "SnowStorm", "Twilight_Snow" }),
        (Heightmap.Biome.Plains, new[] { "Heath_clear", "Misty", "LightRain" }),
        (Heightmap.Biome.Ocean, new[] { "Clear", "Rain", "ThunderStorm" }),
        (Heightmap.Biome.Mistlands, new[] { "Mistlands_clear", "Mistlands_rain", "Mistlands_thunder", "Darklands_dark" }),
        (Heightmap.Biome.AshLands, new[] { "Ashlands_ashrain", "Ashrain", "Ashlands_CinderRain", "Ashlands_storm" }),
        (Heightmap.Biome.DeepNorth, new[] { "Twilight_SnowStorm", "SnowStorm" }),
    };
    private static readonly string[] Bosses = { "Eikthyr", "GDKing", "Bonemass", "Moder", "GoblinKing", "Queen", "Fader" };

    private void Awake()
    {
        instance = this;
        foreach (var name in Table.SelectMany(t => t.envs).Concat(Bosses).Distinct())
            m_environments.Add(new EnvSetup { m_name = name });
        foreach (var (b, envs) in Table)
            m_biomes.Add(new BiomeEnvSetup { m_name = b.ToString(), m_biome = b,
                m_environments = envs.Select(e => new EnvEntry { m_environment = e, m_env = GetEnv(e) }).ToList() });
        m_currentEnv = GetEnv("Clear");
    }

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public void SetForceEnvironment(string env) { m_forceEnv = env ?? ""; Pick(); }

    private void FixedUpdate() => Pick();

    // The forced weather if any, else the player's biome's weather of this stretch of time.
    private void Pick()
    {
        EnvSetup env = m_forceEnv != "" ? GetEnv(m_forceEnv) : null;
        if (env == null)
        {
            var player = Player.m_localPlayer;
            var biome = player && WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(player.transform.position) : Heightmap.Biome.Meadows;
            var list = m_biomes.Find(b => b.m_biome == biome)?.m_environments;
            // Unlike the game, which draws a weighted random weather, entries cycle in order. For
            // example, at 250 s with 120 s steps, Meadows is on entry 2, LightRain.
            if (list is { Count: > 0 })
                env = list[(int)(ZNet.instance.GetTimeSeconds() / m_environmentDuration) % list.Count].m_env;
        }
        m_currentEnv = env ?? m_currentEnv;
    }

    // The world starts in the morning: the day fraction is 0.3 at time 0; day runs from 0.25 to 0.75.
    public float GetDayFraction() => (float)((ZNet.instance.GetTimeSeconds() / m_dayLengthSec + 0.3) % 1.0);
    public static bool IsDay() { float f = instance.GetDayFraction(); return f >= 0.25f && f < 0.75f; }
    public static bool IsNight() => !IsDay();
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }

    public List<SpawnSystemList> m_spawnLists = new();

    // Takes up the world's spawn lists; nothing spawns from them in the stand-in.
    public void Awake() => m_spawnLists.AddRange(FindObjectsByType<SpawnSystemList>(FindObjectsSortMode.None));
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new();
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    private void Awake() => instance = this;
    // No event is forced unless a console command or a patch says so.
    private string GetForcedEvent() => null;
}

public class Vegvisir : MonoBehaviour { }

public class RuneStone : MonoBehaviour { }

// A boat floats where it is (no sailing): the hull's middle rides the water surface, or rests on higher ground.
public class Ship : MonoBehaviour
{
    internal static readonly List<Ship> s_currentShips = new();

    private void Awake() => s_currentShips.Add(this);
    private void OnDestroy() => s_currentShips.Remove(this);

    private void FixedUpdate()
    {
        var p = transform.position;
        float y = Mathf.Max(Character.GroundHeight(p), ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : float.MinValue);
        if (p.y != y) transform.position = new Vector3(p.x, y, p.z);
    }

    // Aboard: standing on its deck or at its helm.
    public bool IsPlayerInBoat(Player player) => player && (player.GetStandingOnShip() == this || player.GetControlledShip() == this);

    // The ship the local player is aboard.
    public static Ship GetLocalShip() => Player.m_localPlayer ? s_currentShips.Find(s => s && s.IsPlayerInBoat(Player.m_localPlayer)) : null;
}

// The helm: interacting takes it (the player stands at its attach point) or lets it go.
public class ShipControlls : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "Rudder";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    private Ship m_ship;

    private void Awake() => m_ship = GetComponentInParent<Ship>();

    public Ship GetShip() => m_ship;
    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, m_attachPoint.position) < m_maxUseRange;

    public string GetHoverText() => m_hoverText;
    public string GetHoverName() => m_hoverText;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character is not Player player || !InUseDistance(player)) return false;
        if (player.GetControlledShip() == m_ship) player.StopShipControl();
        else player.StartShipControl(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
