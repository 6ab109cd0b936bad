using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Pokeheim;

/// <summary>
/// World-generated legendary summoning altars, one location per altar group, cloned from the
/// vanilla moder altar (Dragonqueen, or a Dragon location holding a bowl that summons Dragon) and
/// stripped of its vanilla interactables, with our own summon stone on the bowl's spot. Register()
/// hooks the build onto Jotunn's vanilla-locations event. Placement runs host-side once the world's
/// locations are generated: in the group's biome, at least MinFromCenter from the world centre and
/// MinApart from the group's other altars, flat within MaxDelta, in an ungenerated zone with no
/// other location; the altar spawns when someone comes near.
/// </summary>
internal static class Altars
{
    /// <summary>
    /// Location name prefix of every altar location.
    /// </summary>
    public const string Prefix = "PH_Altar_";
    /// <summary>
    /// Zone location of the vanilla moder altar, tried first.
    /// </summary>
    private const string ArenaName = "Dragonqueen";
    private const string ArenaBoss = "Dragon";
    private const float Radius = 12f;
    private const float ClearMargin = 8f;
    // Largest terrain height difference over the altar's radius a spot may have.
    private const float MaxDelta = 4f;
    // From the world centre.
    private const float MinFromCenter = 1000f;
    // Between two altars of the same group.
    private const float MinApart = 1500f;
    // The session placement last ran for, so it runs once per session.
    private static ZNet _placedFor;
    /// <summary>
    /// Client asks the server for a group's nearest spawned altar.
    /// </summary>
    private const string AskRpc = "PH_AltarAsk";
    /// <summary>
    /// Server answers with the found position (or none).
    /// </summary>
    private const string ReplyRpc = "PH_Altar";
    /// <summary>
    /// Minimap pin type of altar pins.
    /// </summary>
    private const Minimap.PinType PinType = (Minimap.PinType)9;
    /// <summary>
    /// Group id a pin toggle was pressed for while its position wasn't known yet;
    /// resolved by the server's reply.
    /// </summary>
    private static string _pendingToggle;

    /// <summary>
    /// Invoked when an altar pin is added or removed, or a known altar position changes.
    /// </summary>
    public static System.Action PinsChanged;
    /// <summary>
    /// One per altar group, straight from items.json.
    /// </summary>
    public static List<AltarDef> All => GameData.Items.altars;

    /// <summary>
    /// Null when no group has that id.
    /// </summary>
    public static AltarDef Get(string group) => All.Find(a => a.id == group);

    /// <summary>
    /// Location name of one altar group, eg PH_Altar_drake.
    /// </summary>
    public static string LocationName(AltarDef a) => Prefix + a.id;

    /// <summary>
    /// The group a PH_Altar_ location is, eg PH_Altar_drake(Clone) -> drake; null otherwise.
    /// </summary>
    public static AltarDef FromLocationName(string name)
    {
        // Names that are null, empty or without the prefix give null; the text after the prefix is
        // cut at the first '(' so instance names like PH_Altar_drake(Clone) map to their group.
        if (string.IsNullOrEmpty(name) || !name.StartsWith(Prefix)) return null;
        string rest = name.Substring(Prefix.Length);
        int cut = rest.IndexOf('(');
        return Get((cut >= 0 ? rest.Substring(0, cut) : rest).Trim());
    }

    /// <summary>
    /// Hooks the altar build onto Jotunn's vanilla-locations event.
    /// </summary>
    public static void Register()
    {
        ZoneManager.OnVanillaLocationsAvailable += Add;
    }

    /// <summary>
    /// Runs once: unsubscribes and builds; a failure is logged rather than thrown.
    /// </summary>
    private static void Add()
    {
        // Unsubscribing first means the build never runs twice, even when it throws.
        ZoneManager.OnVanillaLocationsAvailable -= Add;
        try { Build(); } catch (System.Exception e) { Logger.LogError("[Pokeheim] altar build failed: " + e); }
    }

    /// <summary>
    /// Builds every group's location from the vanilla arena.
    /// </summary>
    private static void Build()
    {
        if (All.Count == 0)
        {
            Logger.LogInfo("[Pokeheim] altars: no altar groups in items.json, no altar");
            return;
        }
        ZoneSystem.ZoneLocation src = Arena();
        if (src == null)
        {
            Logger.LogWarning("[Pokeheim] altars: no vanilla Moder altar location found (Dragonqueen, or a Dragon location with a bowl for Dragon): no altars");
            return;
        }
        foreach (AltarDef def in All)
        {
            // Each group is built on its own, so one bad entry in items.json does not stop the
            // others.
            try { BuildGroup(def, src); }
            catch (System.Exception e) { Logger.LogError("[Pokeheim] " + LocationName(def) + ": build failed: " + e); }
        }
    }

    /// <summary>
    /// One group's location: cloned from the vanilla moder altar, stripped, with its own
    /// summon stone, light and levelled ground.
    /// </summary>
    private static void BuildGroup(AltarDef def, ZoneSystem.ZoneLocation src)
    {
        string locName = LocationName(def);
        // A group only gets an altar when every member's species is loaded.
        if (def.members.Count == 0 || !def.members.All(m => GameData.Species.ContainsKey(m.species ?? "")))
        {
            Logger.LogInfo("[Pokeheim] " + locName + ": " + def.title + " not all loaded, no altar");
            return;
        }
        if (!System.Enum.TryParse<Heightmap.Biome>(def.biome, out Heightmap.Biome biome))
        {
            Logger.LogWarning("[Pokeheim] " + locName + ": unknown biome '" + def.biome + "', no altar");
            return;
        }
        GameObject prefab = src.m_prefab.Asset;
        var srcLoc = prefab.GetComponent<Location>();
        GameObject container = ZoneManager.Instance.CreateLocationContainer(prefab);
        container.name = locName;
        OfferingBowl bowl = container.GetComponentsInChildren<OfferingBowl>(true).FirstOrDefault();
        // The bowl's spot is stored in container space before Strip may destroy it, so the stone
        // and light can still go there.
        Vector3 bowlLocal = bowl ? container.transform.InverseTransformPoint(bowl.transform.position) : Vector3.zero;
        string bowlName = bowl ? bowl.name : "";
        // Kept as a GameObject so that after Strip a destroyed bowl object reads as false, which
        // tells whether the bowl survived.
        GameObject bowlObj = bowl ? bowl.gameObject : null;
        List<string> removed = Strip(container, locName);
        // The summon stone sits on the bowl's object when that survived the strip, else on a new
        // object with its own collider at the bowl's spot.
        GameObject summonObj = bowlObj;
        // Taken before any new object is made, so it records whether the stone went onto the
        // vanilla bowl.
        bool vanillaBowl = summonObj;
        if (!summonObj)
        {
            summonObj = new GameObject("PH_altar_summon");
            summonObj.transform.SetParent(container.transform, false);
            summonObj.transform.localPosition = bowlLocal;
            summonObj.layer = LayerMask.NameToLayer("static_solid");
            var col = summonObj.AddComponent<CapsuleCollider>();
            col.radius = 0.6f;
            col.height = 1.6f;
            col.center = new Vector3(0f, 0.8f, 0f);
        }
        AltarPedestal altar = summonObj.AddComponent<AltarPedestal>();
        altar.m_group = def.id;
        // A light in the group's colour above the stone.
        if (!ColorUtility.TryParseHtmlString(def.color ?? "", out Color lightColor)) lightColor = Color.white;
        Light(container.transform, bowlLocal + Vector3.up * 2f, lightColor, 9f, 1.5f);
        // Levels the ground around the stone and blends it into its surroundings; snow biomes
        // keep their snow, anywhere else the ground is painted.
        var flat = new GameObject("PH_altar_flatten").AddComponent<TerrainModifier>();
        flat.transform.SetParent(container.transform, false);
        flat.m_level = true;
        flat.m_levelRadius = 9.5f;
        flat.m_square = false;
        flat.m_smooth = true;
        flat.m_smoothRadius = Radius + 1f;
        flat.m_smoothPower = 3f;
        // Mountain and DeepNorth skip the clear paint so the snow ground stays.
        bool snow = biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth;
        flat.m_paintCleared = !snow;
        flat.m_paintType = TerrainModifier.PaintType.Dirt;
        flat.m_paintRadius = Radius;
        // The clone's own terrain modifiers, for the log.
        var vanillaModifiers = string.Join(", ", container.GetComponentsInChildren<TerrainModifier>(true).Where(t => t != flat).Select(t => t.name + " level " + (t.m_level ? t.m_levelRadius : 0f).ToString("F1") + "/smooth " + (t.m_smooth ? t.m_smoothRadius : 0f).ToString("F1")));
        var loc = container.GetComponent<Location>();
        if (!loc) loc = container.AddComponent<Location>();
        loc.m_exteriorRadius = Radius;
        loc.m_clearArea = true;
        loc.m_noBuild = false;
        loc.m_discoverLabel = "";
        ZoneManager.Instance.AddCustomLocation(new CustomLocation(container, false,
            new LocationConfig { Biome = biome, Quantity = def.perWorld, Priotized = true,
                ExteriorRadius = Radius, MaxTerrainDelta = MaxDelta,
                MinDistance = MinFromCenter, MinDistanceFromSimilar = MinApart, Group = locName,
                ClearArea = true, RandomRotation = true, IconPlaced = false }));
        Logger.LogInfo("[Pokeheim] " + locName + ": cloned from " + src.m_prefabName
            + ", removed " + (removed.Count > 0 ? string.Join(", ", removed) : "nothing") + ", "
            + "bounds " + Bounds(container.transform) + " (vanilla radius " + (srcLoc ? srcLoc.m_exteriorRadius : -1f).ToString("F1") + ", ours " + Radius + "); "
            + "summon stone at " + bowlLocal.ToString("F1") + " (" + (bowlName == "" ? "no bowl found, plain spot" : (vanillaBowl ? "on the bowl's object " : "plain spot, the bowl was networked: ") + bowlName) + "); "
            + "vanilla terrain modifiers: " + (vanillaModifiers.Length > 0 ? vanillaModifiers : "none"));
        Logger.LogInfo("[Pokeheim] " + locName + ": location added (" + def.title + ", " + biome + ", " + def.perWorld
            + " per world, flat within " + MaxDelta + " m over " + Radius + " m, "
            + (snow ? "snow kept" : "ground painted clear of grass over " + Radius + " m") + ", "
            + MinFromCenter + " m+ from the centre, " + MinApart + " m apart)");
    }

    /// <summary>
    /// The vanilla moder altar to clone: the Dragonqueen location, or any location whose name
    /// contains Dragon and that holds an OfferingBowl summoning Dragon; a candidate without one
    /// has its prefab released again.
    /// </summary>
    private static ZoneSystem.ZoneLocation Arena()
    {
        ZoneSystem.ZoneLocation alt = ZoneManager.Instance.GetZoneLocation(ArenaName);
        // Loads returns false for a null entry, so a world without Dragonqueen falls through to
        // the name search.
        if (Loads(alt)) return alt;
        foreach (ZoneSystem.ZoneLocation l in ZoneSystem.instance.m_locations)
        {
            if (!(l.m_prefabName ?? "").Contains(ArenaBoss) || !Loads(l)) continue;
            if (l.m_prefab.Asset.GetComponentsInChildren<OfferingBowl>(true)
                .Any(b => b.m_bossPrefab && b.m_bossPrefab.name == ArenaBoss)) return l;
            // A candidate loaded only for the check has its prefab released, so rejected locations
            // do not stay loaded.
            l.m_prefab.Release();
        }
        return null;
    }

    /// <summary>
    /// Loads a location's prefab; false when there is none or it fails to load (logged).
    /// </summary>
    internal static bool Loads(ZoneSystem.ZoneLocation l)
    {
        if (l == null) return false;
        try
        {
            l.m_prefab.Load();
            // Returns whether the asset exists after loading; a null asset gives false without
            // throwing.
            return l.m_prefab.Asset;
        }
        catch (System.Exception e)
        {
            Logger.LogWarning("[Pokeheim] altars: could not load location '" + l.m_prefabName + "' (" + e.GetType().Name + ")");
            return false;
        }
    }

    private static readonly AccessTools.FieldRef<ZoneSystem, HashSet<Vector2s>> Generated =
        HarmonyLib.AccessTools.FieldRefAccess<ZoneSystem, HashSet<Vector2s>>("m_generatedZones");

    private static List<string> Strip(GameObject root, string name)
    {
        var removed = new List<string>();
        // Networked children go whole; a ZNetView on the root only loses the component.
        foreach (var v in root.GetComponentsInChildren<ZNetView>(true))
        {
            if (!v) continue;
            // Only the root's ZNetView is destroyed, not the root itself, which is the location
            // container being built.
            if (v.gameObject == root) { removed.Add("root ZNetView"); Object.DestroyImmediate(v); }
            else { removed.Add(v.name); Object.DestroyImmediate(v.gameObject); }
        }
        // Then the vanilla interactables.
        foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true).ToList())
        {
            // Components already destroyed with a networked child are not found here, so nothing
            // is removed twice.
            if (!(mb is OfferingBowl or ItemStand or RuneStone or Vegvisir)) continue;
            removed.Add(mb.name + " (" + mb.GetType().Name + ")");
            Object.DestroyImmediate(mb);
        }
        foreach (var r in removed) Logger.LogInfo("[Pokeheim] " + name + ": removed " + r);
        return removed;
    }

    private static string Bounds(Transform root)
    {
        Bounds? b = null;
        foreach (var f in root.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh m = f.sharedMesh;
            if (!m) continue;
            // Mesh bounds are in the mesh's own space, so corners go through the filter's world
            // matrix and then into the root's space, giving the size relative to the location
            // prefab.
            Matrix4x4 toRoot = root.worldToLocalMatrix * f.transform.localToWorldMatrix;
            for (int i = 0; i < 8; i++)
            {
                // Each bit of i picks one sign per axis: bit 1 gives -1 or +1 for x, bit 2 gives
                // -1 or +1 for y, and bit 4 gives -1 or +1 for z, so i = 0..7 walks all eight box
                // corners.
                Vector3 corner = m.bounds.center + Vector3.Scale(m.bounds.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1));
                Vector3 local = toRoot.MultiplyPoint3x4(corner);
                if (b == null) b = new Bounds(local, Vector3.zero);
                else { Bounds bb = b.Value; bb.Encapsulate(local); b = bb; }
            }
        }
        return b == null ? "? (no meshes)" : b.Value.size.x.ToString("F1") + " x " + b.Value.size.y.ToString("F1") + " x " + b.Value.size.z.ToString("F1") + " m (centre " + b.Value.center.ToString("F1") + ")";
    }

    private static void Light(Transform parent, Vector3 local, Color color, float range, float intensity)
    {
        var gobj = new GameObject("PH_altar_light");
        gobj.transform.SetParent(parent, false);
        gobj.transform.localPosition = local;
        var light = gobj.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = range;
        light.intensity = intensity;
        light.shadows = LightShadows.None;
    }

    /// <summary>
    /// Places the altars once per server session, when the world's locations are generated.
    /// </summary>
    public static void Tick()
    {
        ZoneSystem sys = ZoneSystem.instance;
        // Placement needs the server, generated locations and a world generator; _placedFor is set
        // only after these pass, so a client or an early tick leaves it for a later call.
        if (!(ZNet.instance && _placedFor != ZNet.instance && ZNet.instance.IsServer() && sys && sys.LocationsGenerated)
            || WorldGenerator.instance == null)
            return;
        // Keyed on the ZNet object, so a new session, which has a new ZNet, runs placement again.
        _placedFor = ZNet.instance;
        foreach (AltarDef def in All)
        {
            try { Place(def); }
            catch (System.Exception e) { Logger.LogError("[Pokeheim] placing " + LocationName(def) + " failed: " + e); }
        }
    }

    /// <summary>
    /// Random spots keep the world's count up to def.perWorld, each at least MinApart from the
    /// group's other altars; they spawn when someone comes near.
    /// </summary>
    private static void Place(AltarDef def)
    {
        ZoneSystem sys = ZoneSystem.instance;
        string locName = LocationName(def);
        ZoneSystem.ZoneLocation loc = ZoneManager.Instance.GetZoneLocation(locName);
        if (loc == null)
        {
            Logger.LogWarning("[Pokeheim] altars: " + locName + " is not a location (members not loaded, or no arena), none placed");
            return;
        }
        if (!System.Enum.TryParse<Heightmap.Biome>(def.biome, out Heightmap.Biome biome)) return;
        var placedHere = new List<Vector3>();
        foreach (ZoneSystem.LocationInstance li in sys.m_locationInstances.Values)
        {
            // Counts instances already in the world, including ones loaded from a save, so
            // reopening a world tops up to perWorld instead of adding perWorld more.
            if (li.m_location?.m_prefabName == loc.m_prefabName) placedHere.Add(li.m_position);
        }
        // perWorld of zero or less means nothing is placed.
        if (placedHere.Count >= def.perWorld)
        {
            Logger.LogInfo("[Pokeheim] altars: this world has " + placedHere.Count + " " + locName + " (" + string.Join(", ", placedHere.Select(p => p.ToString("F0"))) + ")");
            return;
        }
        const int maxTries = 100000;
        int tries = 0;
        int added = 0;
        while (tries < maxTries && placedHere.Count < def.perWorld)
        {
            tries++;
            // Zone indices span -156..156 on both axes; with 64 m zones that covers roughly ±10
            // km, so most draws land outside the group's distance band and are rejected by Fits,
            // which is why the try budget is large.
            var zone = new Vector2s(Random.Range(-156, 157), Random.Range(-156, 157));
            Vector3 p = RandomSpot(zone);
            // Distance is measured on the ground plane only, so altars at different heights still
            // count as close when their x/z lie within MinApart.
            if (placedHere.Any(h => new Vector2(h.x - p.x, h.z - p.z).magnitude < MinApart)) continue;
            // Fits takes p by ref and fills in its terrain height, so only a spot that passed is
            // registered and remembered with its real y.
            if (!Fits(def, biome, zone, ref p, out float delta)) continue;
            Register(loc, p);
            placedHere.Add(p);
            added++;
            Logger.LogInfo("[Pokeheim] altars: " + locName + " placed at " + p.ToString("F0") + " (ground range "
                + delta.ToString("F1") + " m, " + new Vector2(p.x, p.z).magnitude.ToString("F0")
                + " m from the centre; appears when someone comes near)");
        }
        if (placedHere.Count < def.perWorld)
            Logger.LogWarning("[Pokeheim] altars: only " + placedHere.Count + "/" + def.perWorld + " " + locName + " for group '" + def.id + "' (no more flat unexplored " + biome + " spots found; if this stays short, set its biome to Mountain in items.json)");
        else
            Logger.LogInfo("[Pokeheim] altars: " + added + " " + locName + " added to this world, " + placedHere.Count + " in all");
    }

    /// <summary>
    /// Places one altar of the group as close to `from` as it fits, searching the zones in
    /// rings outward; true with its position when one was placed.
    /// </summary>
    public static bool PlaceNear(AltarDef a, Vector3 from, out Vector3 pos)
    {
        pos = default;
        ZoneSystem sys = ZoneSystem.instance;
        ZoneSystem.ZoneLocation loc = a == null ? null : ZoneManager.Instance.GetZoneLocation(LocationName(a));
        if (loc == null || !sys || WorldGenerator.instance == null
            || !System.Enum.TryParse<Heightmap.Biome>(a.biome, out Heightmap.Biome biome))
            return false;
        Vector2s center = ZoneSystem.GetZone(from);
        // 312 rings from any start zone reach past both edges of the -156..156 zone range, so
        // every zone of the world is visited before giving up.
        for (int ring = 0; ring <= 312; ring++)
        {
            foreach ((int dx, int dy) in Ring(ring))
            {
                var zone = new Vector2s(center.x + dx, center.y + dy);
                // Ring offsets can run off the world; those zones are skipped rather than clamped,
                // so an edge start only searches inward.
                if (Mathf.Abs(zone.x) > 156 || Mathf.Abs(zone.y) > 156) continue;
                // Four random spots per zone before moving outward, so a zone that is mostly
                // unsuitable still gets a few chances.
                for (int i = 0; i < 4; i++)
                {
                    Vector3 p = RandomSpot(zone);
                    if (!Fits(a, biome, zone, ref p, out float delta)) continue;
                    Register(loc, p);
                    pos = p;
                    Logger.LogInfo("[Pokeheim] altars: " + LocationName(a) + " placed near " + from.ToString("F0") + " at " + p.ToString("F0")
                        + " (ground range " + delta.ToString("F1") + " m, " + new Vector2(p.x, p.z).magnitude.ToString("F0") + " m from the centre)");
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The zone offsets on the square ring at distance d.
    /// </summary>
    private static IEnumerable<(int, int)> Ring(int d)
    {
        if (d == 0)
        {
            yield return (0, 0);
            yield break;
        }
        for (int i = -d; i <= d; i++)
        {
            yield return (i, -d);
            yield return (i, d);
        }
        // The corners already came from the top and bottom rows, so the side columns run from -d+1
        // to d-1; ring d therefore yields 8d offsets with no duplicates, eg ring 1 gives 8 and
        // ring 2 gives 16.
        for (int i = -d + 1; i < d; i++)
        {
            yield return (-d, i);
            yield return (d, i);
        }
    }

    private static Vector3 RandomSpot(Vector2s zone) =>
        ZoneSystem.GetZonePos(zone) + new Vector3(Random.Range(-20f, 20f), 0f, Random.Range(-20f, 20f));

    /// <summary>
    /// Whether an altar of the group fits at p (its height filled in): within the group's
    /// distance band, in an ungenerated zone with no location, all of the biome, off lava,
    /// above the water, flat within MaxDelta and with room around it.
    /// </summary>
    private static bool Fits(AltarDef a, Heightmap.Biome biome, Vector2s zone, ref Vector3 p, out float delta)
    {
        ZoneSystem sys = ZoneSystem.instance;
        WorldGenerator wg = WorldGenerator.instance;
        delta = 0f;
        float dist = new Vector2(p.x, p.z).magnitude;
        // A zone already generated would never spawn the location, and a zone holding another
        // location would clash with it, so both are refused.
        if (dist < MinFromCenter || dist > a.maxDistance || Generated(sys).Contains(zone) || sys.ZoneHasLocation(zone)) return false;
        if (!AllOf(wg, p, biome)) return false;
        if (biome == Heightmap.Biome.AshLands && OnLava(p)) return false;
        p.y = wg.GetHeight(p.x, p.z);
        // Two metres above the water level keeps the altar off shorelines that flood.
        if (p.y < sys.m_waterLevel + 2f) return false;
        // Delta is the terrain height range over the altar's radius; MaxDelta 4 means at most 4 m
        // between lowest and highest ground in 12 m.
        wg.GetTerrainDelta(p, Radius, out delta, out Vector3 _);
        return delta <= MaxDelta && RoomAround(wg, p);
    }

    /// <summary>
    /// No steep drop or rise within 20 m, and no lava on the outer ring.
    /// </summary>
    private static bool RoomAround(WorldGenerator wg, Vector3 p)
    {
        float h = wg.GetHeight(p.x, p.z);
        for (int ring = 1; ring <= 3; ring++)
        {
            for (int i = 0; i < 8; i++)
            {
                // Three rings at about 6.7, 13.3 and 20 m, eight points each, turned 15° per ring
                // so the rings do not sample along the same spokes.
                Vector3 q = p + Quaternion.Euler(0f, i * 45f + ring * 15f, 0f) * Vector3.forward * (20f * ring / 3f);
                if (Mathf.Abs(wg.GetHeight(q.x, q.z) - h) > 6f) return false;
                if (ring == 3 && ZoneSystem.IsLavaPreHeightmap(q, 0.6f)) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// RegisterLocation is reached by reflection with the prefab and position; the last argument
    /// false is passed as shown.
    /// </summary>
    private static void Register(ZoneSystem.ZoneLocation loc, Vector3 p) =>
        HarmonyLib.AccessTools.Method(typeof(ZoneSystem), "RegisterLocation").Invoke(ZoneSystem.instance, new object[] { loc, p, false });

    /// <summary>
    /// The centre and eight points at Radius around it all lie in the biome.
    /// </summary>
    private static bool AllOf(WorldGenerator wg, Vector3 p, Heightmap.Biome biome)
    {
        if (wg.GetBiome(p) != biome) return false;
        for (int i = 0; i < 8; i++)
        {
            if (wg.GetBiome(p + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * Radius) != biome) return false;
        }
        return true;
    }

    /// <summary>
    /// Lava at the centre or at any of eight points at Radius around it.
    /// </summary>
    internal static bool OnLava(Vector3 p)
    {
        if (ZoneSystem.IsLavaPreHeightmap(p, 0.6f)) return true;
        for (int i = 0; i < 8; i++)
        {
            if (ZoneSystem.IsLavaPreHeightmap(p + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * Radius, 0.6f)) return true;
        }
        return false;
    }

    /// <summary>
    /// The spawned altar of the group nearest `from`, if any.
    /// </summary>
    public static bool Nearest(AltarDef a, Vector3 from, out Vector3 pos)
    {
        pos = default;
        if (a == null || !ZoneSystem.instance || !ZoneSystem.instance.FindClosestLocation(LocationName(a), from, out ZoneSystem.LocationInstance li)) return false;
        pos = li.m_position;
        return true;
    }

    /// <summary>
    /// True when its tier's global key is set and every group listed before it has a claimed member.
    /// </summary>
    public static bool Unlocked(AltarDef a)
    {
        var world = ZoneSystem.instance;
        LegendaryTierDef tier = a == null ? null : Legendary.Tier(a.tier);
        // A null def, a missing tier or no world all give false; the tier key is checked before
        // the order of groups.
        return world && tier != null && world.GetGlobalKey(tier.key) && a.after.All(g =>
        {
            AltarDef before = Get(g);
            // A group listed in after that is not in items.json keeps this one locked.
            return before != null && before.members.Any(m => Legendary.Claimed(m.species));
        });
    }

    /// <summary>
    /// Asks the server for every unlocked group's nearest spawned altar; each reply
    /// updates its known position.
    /// </summary>
    public static void AskForPins()
    {
        if (!Player.m_localPlayer) return;
        foreach (AltarDef a in All.Where(Unlocked))
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(AskRpc, a.id, Player.m_localPlayer.transform.position);
        }
    }

    public static void RegisterRpcs()
    {
        // Register<T1, T2>: the RPC carries a string and a Vector3; the sender arrives as the leading long.
        ZRoutedRpc.instance.Register<string, Vector3>(AskRpc, OnAsk);
        ZRoutedRpc.instance.Register<string, bool, Vector3>(ReplyRpc, OnReply);
        AltarPedestal.RegisterClaimRpcs();
        Legendary.RegisterRpcs();
    }

    private static void OnAsk(long sender, string group, Vector3 from)
    {
        // Only the server looks up locations; a client receiving the ask ignores it.
        if (!ZNet.instance.IsServer()) return;
        bool found = Nearest(Get(group), from, out Vector3 pos);
        // The reply goes back only to the asker, with found false and a zero position when the
        // group has no spawned altar.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, group, found, pos);
    }

    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
        HarmonyLib.AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
    private static readonly Dictionary<string, Vector3> _spot = new();

    /// <summary>The pin for this altar at its position, or null.</summary>
    private static Minimap.PinData FindPin(AltarDef a, Vector3 pos) =>
        Pins(Minimap.instance).FirstOrDefault(p => p.m_type == PinType && p.m_name == a.title && (p.m_pos - pos).sqrMagnitude < 4f);

    public static bool IsPinned(AltarDef a)
    {
        // Without a known position there is no pin to find, so it reads as not pinned.
        return Minimap.instance && _spot.TryGetValue(a.id, out Vector3 pos) && FindPin(a, pos) != null;
    }

    /// <summary>
    /// Pins or unpins the group's altar; with its position not yet known, asks the server
    /// and toggles on the reply.
    /// </summary>
    public static void TogglePin(AltarDef a)
    {
        if (!Minimap.instance || !Unlocked(a)) return;
        if (!_spot.TryGetValue(a.id, out Vector3 pos))
        {
            // Only one pending toggle is kept; a second press for another group before the reply
            // replaces the first.
            _pendingToggle = a.id;
            if (Player.m_localPlayer)
                ZRoutedRpc.instance?.InvokeRoutedRPC(AskRpc, a.id, Player.m_localPlayer.transform.position);
        }
        else Toggle(a, pos);
    }

    private static void Toggle(AltarDef a, Vector3 pos)
    {
        Minimap.PinData pin = FindPin(a, pos);
        if (pin != null)
        {
            Minimap.instance.RemovePin(pin);
            Logger.LogInfo("[Pokeheim] altar pin removed: " + a.title);
        }
        else
        {
            // The pin is added as saved and not checked.
            Minimap.instance.AddPin(pos, PinType, a.title, true, false, 0L, default(Splatform.PlatformUserID));
            Logger.LogInfo("[Pokeheim] altar pinned: " + a.title + " at " + pos.ToString("F0"));
        }
        PinsChanged?.Invoke();
    }

    private static void OnReply(long sender, string group, bool found, Vector3 pos)
    {
        AltarDef a = Get(group);
        // Unknown groups and not-found replies are dropped, and a pending toggle for them stays
        // set.
        if (!Minimap.instance || !found || a == null) return;
        // Checked before the position is stored, so listeners hear only of a new or moved altar.
        bool changed = !_spot.TryGetValue(group, out Vector3 old) || old != pos;
        _spot[group] = pos;
        // A pending toggle acts on the fresh position and raises PinsChanged through Toggle, so
        // the event fires once.
        if (_pendingToggle == group)
        {
            _pendingToggle = null;
            Toggle(a, pos);
        }
        else if (changed) PinsChanged?.Invoke();
    }
}

    // The summon stone: players offer spirits to wake the altar's group. The server
    // hands out one claim per stone so two players cannot wake it at once.
    internal class AltarPedestal : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Creatures of the group alive within this many metres of the stone keep it busy.
        /// </summary>
        const float FightRadius = 60f;
        public string m_group;
        const float SummonDelay = 7f; // when the prespawn effect has no length of its own
        /// <summary>
        /// Shared by every stone on this client, so one pending summon makes all local stones
        /// report busy.
        /// </summary>
        static float _summonUntil;
        bool _alive;
        /// <summary>
        /// Starts far in the past so the first Busy read rescans at once.
        /// </summary>
        float _aliveAt = -10f;
        const string ClaimRpc = "PH_AltarClaim";
        const string ClaimReplyRpc = "PH_AltarClaimReply";
        const string ReleaseRpc = "PH_AltarRelease";
        /// <summary>
        /// Seconds the stone stays busy while the claim request is in flight.
        /// </summary>
        const float ClaimWait = 4f;
        const float MinDelay = 3f;
        const float MaxDelay = 15f;
        /// <summary>
        /// Cached after the first successful lookup in Fx; either list may be null.
        /// </summary>
        static (EffectList start, EffectList done) _fx;
        static bool _fxLooked;
        /// <summary>
        /// Keyed by ClaimKey: a second ask for the same stone before the reply overwrites the first
        /// callback.
        /// </summary>
        static readonly Dictionary<string, System.Action<bool>> _pending = new Dictionary<string, System.Action<bool>>();
        /// <summary>
        /// Server only: stone key to the time its claim lapses.
        /// </summary>
        static readonly Dictionary<string, float> _claims = new Dictionary<string, float>();
        static readonly string[] StartNames = { "vfx_prespawn", "sfx_prespawn" };
        static readonly string[] DoneNames = { "vfx_spawn", "sfx_spawn" };

        /// <summary>
        /// Falls back to the enclosing location's name when m_group matches no altar.
        /// </summary>
        AltarDef Group => Altars.Get(m_group)
            ?? Altars.FromLocationName((GetComponentInParent<Location>() ? GetComponentInParent<Location>().transform : transform.root).name);

        /// <summary>
        /// With no spirit for the tier's biome, or no tier at all, the text reads "Wild Spirits".
        /// </summary>
        static string Spirit(LegendaryTierDef t) => GameData.Items.spirits.Find((SpiritDef s) => s.biome == t?.biome)?.name ?? "Wild Spirits";

        Vector3 Center => (GetComponentInParent<Location>() ? GetComponentInParent<Location>().transform : transform.root).position;

        // A summon is pending, or the group is still alive around the stone (checked twice a second).
        bool Busy
        {
            get
            {
                // While a summon is pending the scan for live creatures is skipped entirely.
                if (Time.time < _summonUntil) return true;
                // The creature scan is throttled to once every half second and cached in _alive.
                if (Time.time - _aliveAt > 0.5f)
                {
                    _aliveAt = Time.time;
                    _alive = Legendary.Alive(Center, FightRadius).Length != 0;
                }
                return _alive;
            }
        }

        public string GetHoverText()
        {
            AltarDef g = Group;
            LegendaryTierDef t = Legendary.Tier(g?.tier);
            string state = g != null && !g.enabled ? "This stone is silent for now"
                : t == null || !Altars.Unlocked(g) ? "The stone sleeps"
                : Busy ? "The fight is under way"
                : string.Format("[<color=yellow><b>$KEY_Use</b></color>] Offer {0} {1}", t?.offering, Spirit(t));
            return Localization.instance.Localize(g?.title + "\n" + state);
        }

        public string GetHoverName() => Group?.title ?? "";

        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || alt) return false;
            Player player = user as Player;
            if (!player || player != Player.m_localPlayer) return false;
            AltarDef g = Group;
            LegendaryTierDef t = Legendary.Tier(g?.tier);
            if (g != null && !g.enabled)
            {
                Jotunn.Logger.LogInfo("[Pokeheim] altar " + g.id + ": disabled in items.json, cannot be summoned");
                player.Message(MessageHud.MessageType.Center, "This stone is silent for now");
                return true;
            }
            // A missing tier is treated as a sleeping stone, so later code can rely on t being
            // set.
            if (t == null || !Altars.Unlocked(g))
            {
                player.Message(MessageHud.MessageType.Center, "The stone sleeps");
                return true;
            }
            if (Busy)
            {
                player.Message(MessageHud.MessageType.Center, "The fight is under way");
                return true;
            }
            ItemDrop spirit = ObjectDB.instance.GetItemPrefab(GameData.SpiritId(t.biome))?.GetComponent<ItemDrop>();
            string spiritName = spirit?.m_itemData.m_shared.m_name;
            // An unknown spirit prefab counts as none held, so the offering check fails.
            int held = spirit ? player.GetInventory().CountItems(spiritName, -1, true) : 0;
            if (held < t.offering)
            {
                player.Message(MessageHud.MessageType.Center, string.Format("You need {0} {1} ({2} held)", t.offering, Spirit(t), held));
                return true;
            }
            // Ask the server for the stone; the offering is taken only once it says yes.
            _summonUntil = Time.time + ClaimWait;
            string key = ClaimKey(Center);
            _pending[key] = (bool granted) => OnClaim(granted, g, t, spiritName);
            ZRoutedRpc.instance.InvokeRoutedRPC(ClaimRpc, key, player.GetPlayerName());
            return true;
        }

        /// <summary>
        /// Position rounded to whole metres on x and z, e.g. (102.4, 30, -57.6) gives "102,-58", so
        /// every client derives the same key for one stone.
        /// </summary>
        static string ClaimKey(Vector3 c) => string.Format("{0},{1}", Mathf.RoundToInt(c.x), Mathf.RoundToInt(c.z));

        public static void RegisterClaimRpcs()
        {
            ZRoutedRpc.instance.Register<string, string>(ClaimRpc, OnClaimAsk);
            ZRoutedRpc.instance.Register<string, bool>(ClaimReplyRpc, OnClaimReply);
            ZRoutedRpc.instance.Register<string>(ReleaseRpc, OnRelease);
        }

        static void OnClaimAsk(long sender, string key, string who)
        {
            // Only the server holds _claims; other peers ignore the ask.
            if (!ZNet.instance.IsServer()) return;
            // A claim is free when none exists or its deadline has passed, so a release that never
            // arrives only blocks the stone for MaxDelay + 5 = 20 s.
            bool granted = !_claims.TryGetValue(key, out float until) || Time.time >= until;
            if (granted) _claims[key] = Time.time + MaxDelay + 5f;
            Jotunn.Logger.LogInfo("[Pokeheim] altar claim " + (granted ? "granted" : "refused") + ": " + who + " at " + key);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ClaimReplyRpc, key, granted);
        }

        static void OnClaimReply(long sender, string key, bool granted)
        {
            // Replies for a key this client never asked about, or already answered, are dropped.
            if (!_pending.TryGetValue(key, out System.Action<bool> reply)) return;
            _pending.Remove(key);
            reply(granted);
        }

        static void OnRelease(long sender, string key)
        {
            if (ZNet.instance.IsServer()) _claims.Remove(key);
        }

        void OnClaim(bool granted, AltarDef g, LegendaryTierDef t, string spiritName)
        {
            Player player = Player.m_localPlayer;
            if (!granted)
            {
                _summonUntil = 0f;
                // Compares raw references so the message goes out even when Unity reports the
                // player object destroyed.
                if (!ReferenceEquals(player, null)) player.Message(MessageHud.MessageType.Center, "The stone is already awakening");
                return;
            }
            // The player left before the reply: give the claim back without taking the offering.
            if (!player)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ReleaseRpc, ClaimKey(Center));
                return;
            }
            // The offering is removed only after the server granted the claim.
            player.GetInventory().RemoveItem(spiritName, t.offering, -1, true);
            // A random unclaimed species is picked; empty when all are claimed.
            List<string> open = g.members.Select((AltarMemberDef m) => m.species).Where((string s) => !Legendary.Claimed(s)).ToList();
            string pick = open.Count > 0 ? open[Random.Range(0, open.Count)] : "";
            Jotunn.Logger.LogInfo(string.Format("[Pokeheim] altar: {0} offers {1} {2} on the summon stone at {3:F0}, pick {4} (random)",
                player.GetPlayerName(), t.offering, Spirit(t), Center, pick == "" ? "none (all claimed)" : pick));
            // Busy covers the longest possible wait (MaxDelay) plus 3 s margin; Wake clears it
            // when the spawn happens.
            _summonUntil = Time.time + MaxDelay + 3f;
            // Forces a fresh creature scan once the busy window ends.
            _aliveAt = -10f;
            var fx = Fx();
            List<GameObject> prespawn = new List<GameObject>();
            foreach (Vector3 p in SpawnPoints(Center, g.members.Count))
                if (fx.start != null) prespawn.AddRange(fx.start.Create(p, Quaternion.identity) ?? new GameObject[0]);
            StartCoroutine(Wake(g, t, pick, player.GetPlayerName(), fx.done, prespawn, Time.time));
            player.Message(MessageHud.MessageType.Center, "The stone awakens!");
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        // How long an effect plays: its longest particle system or timed destruction.
        static float EffectLength(GameObject fx)
        {
            float len = 0f;
            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // Particle length is worst-case delay + duration + lifetime, e.g. 0.5 + 3 + 2 =
                // 5.5 s.
                len = Mathf.Max(len, main.startDelay.constantMax + main.duration + main.startLifetime.constantMax);
            }
            foreach (TimedDestruction td in fx.GetComponentsInChildren<TimedDestruction>(true)) len = Mathf.Max(len, td.m_timeout);
            return len;
        }

        // Waits for the prespawn effect to play out, then spawns the group's first members.
        IEnumerator Wake(AltarDef group, LegendaryTierDef t, string pick, string who, EffectList done, List<GameObject> prespawn, float offered)
        {
            // Waits one frame so the prespawn effects have initialised before their length is
            // measured.
            yield return null;
            float len = prespawn.Where((GameObject g) => g).Select((GameObject g) => EffectLength(g)).DefaultIfEmpty(0f).Max();
            // A measured length is kept within 3–15 s, e.g. 1.2 s becomes 3 s and 20 s becomes 15
            // s; no length falls back to 7 s.
            float wait = len > 0f ? Mathf.Clamp(len, MinDelay, MaxDelay) : SummonDelay;
            Jotunn.Logger.LogInfo(string.Format("[Pokeheim] altar: prespawn effect {0} starts at +{1:0.00} s, lasts {2:0.0} s, bird spawns at +{3:0.0} s",
                prespawn.Count > 0 && prespawn[0] ? prespawn[0].name : "(none)", Time.time - offered, len, wait));
            // Time already spent since the offering, including the claim round trip, is
            // subtracted; never negative.
            yield return new WaitForSeconds(Mathf.Max(0f, wait - (Time.time - offered)));
            _summonUntil = 0f;
            _aliveAt = -10f;
            string[] ids = group.members.Select((AltarMemberDef m) => m.species).ToArray();
            Vector3 c = Center;
            // Same count and centre as the prespawn points, so spawns land where the effects
            // played.
            Vector3[] points = SpawnPoints(c, ids.Length);
            for (int i = 0; i < ids.Length; i++)
            {
                done?.Create(points[i], Quaternion.identity);
                // members that come after another one are not spawned here
                if (GameData.Species.TryGetValue(ids[i], out SpeciesDef def) && group.members[i].after.Length == 0)
                    Legendary.Spawn(def, group, points[i] + Vector3.up, pick, who);
            }
            // Frees the server claim once the group is out; Busy then depends on live creatures.
            ZRoutedRpc.instance.InvokeRoutedRPC(ReleaseRpc, ClaimKey(c));
            Jotunn.Logger.LogInfo(string.Format("[Pokeheim] altar: {0} awake at {1:F0}, pick {2}", group.title, c, pick));
        }

        // n points on a circle of 1.5 m around c.
        static Vector3[] SpawnPoints(Vector3 c, int n)
        {
            Vector3[] points = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                // Evenly spaced angles, e.g. n = 4 gives 0°, 90°, 180°, 270°.
                float a = i * Mathf.PI * 2f / n;
                points[i] = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.5f;
            }
            return points;
        }

        static EffectList Named(string[] names)
        {
            GameObject[] found = names.Select((string n) => ZNetScene.instance.GetPrefab(n)).Where((GameObject p) => p).ToArray();
            // Null when none of the names resolve, which makes Fx try the boss bowls.
            if (found.Length == 0) return null;
            return new EffectList
            {
                m_effectPrefabs = found.Select((GameObject p) => new EffectList.EffectData { m_prefab = p, m_enabled = true }).ToArray()
            };
        }

        // The summon effects: the vanilla spawn prefabs by name, else a boss altar's offering bowl
        // (the Dragon's first). Looked up until something is found.
        static (EffectList start, EffectList done) Fx()
        {
            // Once something was found the result is reused; until then every call searches again.
            if (_fxLooked) return _fx;
            EffectList start = Named(StartNames);
            if (start != null)
            {
                _fxLooked = true;
                _fx = (start, Named(DoneNames));
                Jotunn.Logger.LogInfo("[Pokeheim] altar: summon effects from prefabs " + string.Join(", ",
                    _fx.start.m_effectPrefabs.Concat(_fx.done?.m_effectPrefabs ?? new EffectList.EffectData[0])
                        .Select((EffectList.EffectData e) => e.m_prefab.name)));
                return _fx;
            }
            Jotunn.Logger.LogInfo("[Pokeheim] altar: no " + string.Join("/", StartNames) + " prefab; spawn-like prefabs: " + string.Join(", ",
                ZNetScene.instance.m_prefabs
                    .Where((GameObject p) => p && p.name.ToLower().Contains("spawn") && (p.name.StartsWith("vfx") || p.name.StartsWith("sfx") || p.name.StartsWith("fx")))
                    .Select((GameObject p) => p.name)));
            OfferingBowl any = null, dragon = null;
            foreach (ZoneSystem.ZoneLocation loc in ZoneSystem.instance.m_locations)
            {
                string prefabName = loc.m_prefabName ?? "";
                if (!prefabName.Contains("Dragon") && !prefabName.Contains("Eikthyr") && !prefabName.Contains("GDKing")
                    && !prefabName.Contains("Bonemass") && !prefabName.Contains("Goblin")) continue;
                try
                {
                    // Location prefabs are loaded on demand; a failure skips that location instead
                    // of ending the search.
                    loc.m_prefab.Load();
                    foreach (OfferingBowl bowl in loc.m_prefab.Asset ? loc.m_prefab.Asset.GetComponentsInChildren<OfferingBowl>(true) : new OfferingBowl[0])
                    {
                        if (!bowl.m_bossPrefab) continue;
                        any = any ? any : bowl;
                        if (bowl.m_bossPrefab.name == "Dragon") dragon = bowl;
                    }
                }
                catch (System.Exception ex)
                {
                    Jotunn.Logger.LogWarning("[Pokeheim] altar: could not load location '" + prefabName + "' for its summon effects (" + ex.GetType().Name + "); skipped");
                }
            }
            OfferingBowl chosen = dragon ? dragon : any;
            // Stays false when no bowl was found, so the next summon searches again.
            _fxLooked = chosen;
            if (chosen) _fx = (chosen.m_spawnBossStartEffects, chosen.m_spawnBossDoneffects);
            Jotunn.Logger.LogInfo("[Pokeheim] altar: summon effects from " + (chosen
                ? (dragon ? "the Dragon altar's bowl" : "another boss bowl (" + chosen.m_bossPrefab.name + ")")
                : "NOTHING (no vanilla bowl found)"));
            return _fx;
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class AltarRpcPatch
    {
        static void Postfix() => Altars.RegisterRpcs();
    }

    // Ashlands altar spots with lava on the platform are refused, so the world picks another.
    [HarmonyPatch(typeof(ZoneSystem), "RegisterLocation")]
    internal static class AltarLavaPatch
    {
        static bool Prefix(ZoneSystem.ZoneLocation location, Vector3 pos, bool generated)
        {
            // Only spots being placed for the first time are checked; already generated ones pass.
            if (generated || location == null) return true;
            AltarDef def = Altars.FromLocationName(location.m_prefabName);
            if (def == null || def.biome != "AshLands" || !Altars.OnLava(pos)) return true;
            Jotunn.Logger.LogInfo(string.Format("[Pokeheim] altars: {0} spot {1:F0} rejected, lava on the platform (another spot is picked once the world's locations are placed)",
                location.m_prefabName, pos));
            // Returning false skips the original method, so this spot is not registered.
            return false;
        }
    }
