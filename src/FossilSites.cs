using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Pokeheim;

// The fossil sites: carved monuments in each fossil biome, each with a cluster of buried fossil
// caches around it, placed once per world (Place), plus The Master's camp. Clients ask the server
// for the monuments that still have fossils and pin the nearest.
internal static class FossilSites
{
    // The Master's camp: the black forest vendor location, cloned without the vendor.
    public const string Camp = "PH_MasterCamp";

    public const string Monument = "PH_FossilMonument";
    public const string CachePrefix = "PH_FossilCache_"; // + the fossil id
    public const string SiteKey = "ph_site";             // on every cache: the monument it belongs to
    private const string AskRpc = "PH_FossilSitesAsk";
    private const string ReplyRpc = "PH_FossilSites";
    private const Minimap.PinType PinType = Minimap.PinType.Icon3;

    private const float CacheDepth = 1.5f;             // how deep the caches are buried

    private const string Vendor = "Vendor_BlackForest";

    // the vendor's parts the camp does without
    private static readonly string[] VendorSkip =
        ["Halstein", "Haldor", "fire_pit_haldor", "Music_Haldor2"];

    // the vendor's fire pit in his camp: the origin of ours
    private static readonly Vector3 VendorFire = new(-2.16f, 0f, 2.57f);

    private static readonly System.Type[] VendorKeep = [typeof(TerrainModifier), typeof(EffectArea), typeof(LightFlicker), typeof(LightLod)];
    private static bool _campFilled;

    public static Petable HalsteinPet;

    public const string Playground = "PH_camp_playground";
    private const float PlaygroundDist = 4.2f; // from the camp centre, away from the wagon
    private const float PaveRadius = 3f;

    // The playground ruins, as "prefab, bearing (deg), distance (m), facing offset (deg), tilt (deg), sink (m)".
    private static readonly (string Prefab, float Bearing, float Dist, float Facing, float Tilt, float Sink)[] Ruins =
    [
        ("stone_wall_2x1", 0f, 3.4f, 180f, 0f, 0.3f),
        ("stone_pillar", -55f, 3.3f, 20f, 0f, 0.6f),
        ("stone_pillar", 55f, 3.3f, -35f, 12f, 0.9f),
        ("stone_wall_1x1", -105f, 3.5f, 30f, 80f, 0.25f),
        ("stone_floor_2x2", 105f, 3.4f, 15f, 9f, 0.35f),
    ];

    // The camp's clear radius: at least the vendor location's exterior radius (FillCamp).
    public static float ClearRadius = 13f;

    private const float MonumentSink = 0.15f;

    private static bool _monumentDressed;

    // One world's placing: re-done when the ZNet instance changes.
    private static ZNet _placedFor;

    // The camp: where it is, and its centre.
    public static Vector3? CampPos;
    public static Vector3? CampCenter;

    private static bool _iconShown;            // the camp's map icon, sent once its zone is generated
    private const float CellSize = 32f;        // the coarse grid for keeping clear of builds

    public static string CacheId(string fossil) => CachePrefix + fossil;
    private static string PinName => GameData.Items.master.monumentName; // the monument's hover text and the pin's name

    public static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Build;
        // This waits until vendor locations can be read. Both steps are guarded by flags, so a
        // second call does nothing.
        ZoneManager.OnVanillaLocationsAvailable += () => { Try(FillCamp); Try(DressMonument); };
    }

    private static void Build()
    {
        // The handler removes itself so the prefabs are cloned and added only once.
        PrefabManager.OnVanillaPrefabsAvailable -= Build;
        Try(BuildCamp);
        Try(BuildMonument);
        foreach (var f in GameData.Items.fossils) Try(() => BuildCache(f));
    }

    /// <summary>
    /// A failure is logged and the caller moves on, so one broken prefab does not stop the others
    /// from being built.
    /// </summary>
    private static void Try(System.Action a)
    {
        try { a(); }
        catch (System.Exception e) { Jotunn.Logger.LogError("[Pokeheim] fossil site build failed: " + e); }
    }

    private static void BuildCamp()
    {
        var camp = PrefabManager.Instance.CreateClonedPrefab(Camp, "fire_pit_haldor");
        camp.GetComponent<Piece>().m_canBeRemoved = false;
        camp.AddComponent<CampClearing>();

        // No building near the camp: a Location with no-build, on a child offset to the camp's centre.
        var noBuild = new GameObject("PH_camp_noBuild");
        noBuild.transform.SetParent(camp.transform, false);
        // This follows CenterOf's rule with the camp at yaw 0. Turning -VendorFire (2.16, 0,
        // -2.57) by 180 degrees gives (-2.16, 0, 2.57), so the no-build zone sits over the camp's
        // centre and not over the fire pit the prefab was cloned from.
        noBuild.transform.localPosition = Quaternion.Euler(0f, 180f, 0f) * -VendorFire; // CenterOf's rule, camp yaw 0
        var loc = noBuild.AddComponent<Location>();
        loc.m_noBuild = true;
        loc.m_exteriorRadius = 12f;
        loc.m_clearArea = false;
        loc.m_discoverLabel = "";
        PrefabManager.Instance.AddPrefab(camp);
        Jotunn.Logger.LogInfo($"[Pokeheim] built {Camp}");
    }

    private static void FillCamp()
    {
        var camp = PrefabManager.Instance.GetPrefab(Camp);
        if (_campFilled || !camp) return;

        var loc = ZoneManager.Instance.GetZoneLocation(Vendor);
        if (loc == null)
        {
            Jotunn.Logger.LogWarning("[Pokeheim] camp: no Vendor_BlackForest location, the camp stays bare");
            return;
        }

        loc.m_prefab.Load();
        var vendor = loc.m_prefab.Asset;
        HalsteinPet = vendor.GetComponentInChildren<Petable>(true);
        // The clear radius only ever grows to cover the vendor's exterior radius and never shrinks
        // below 13.
        ClearRadius = Mathf.Max(ClearRadius, loc.m_exteriorRadius);
        Jotunn.Logger.LogInfo($"[Pokeheim] camp: {Vendor} clears {loc.m_exteriorRadius:F0} m (clearArea {loc.m_clearArea}); ours {ClearRadius:F0} m");

        // No building within the vendor's reach: the largest of 20 m, his exterior radius and his own no-build radii.
        var vendorLoc = vendor.GetComponent<Location>();
        // The vendor's own no-build override and maximum radius count only when his prefab has a
        // Location. Otherwise each counts as 0, and 20 m is the lowest the reach can be.
        float campReach = Mathf.Max(20f,
            loc.m_exteriorRadius, vendorLoc ? vendorLoc.m_noBuildRadiusOverride : 0f, vendorLoc ? vendorLoc.GetMaxRadius() : 0f);
        var noBuild = camp.transform.Find("PH_camp_noBuild")?.GetComponent<Location>();
        if (noBuild) noBuild.m_exteriorRadius = campReach;
        Jotunn.Logger.LogInfo($"[Pokeheim] camp: {Vendor} no-build override {(vendorLoc ? vendorLoc.m_noBuildRadiusOverride : -1f):F0} m, radius {(vendorLoc ? vendorLoc.GetMaxRadius() : -1f):F0} m; ours {campReach:F0} m");

        var campRot = Quaternion.Euler(0f, 180f, 0f);
        int added = 0;
        foreach (Transform child in vendor.transform)
        {
            if (VendorSkip.Contains(child.name)) continue;
            var part = Object.Instantiate(child.gameObject, camp.transform, false);
            part.name = "PH_camp_" + child.name;
            // Parts are moved so the vendor's fire pit becomes our origin, then turned 180
            // degrees. The vendor's fire pit itself is left out through VendorSkip, and the camp
            // prefab is already a clone of it.
            part.transform.localPosition = campRot * (child.localPosition - VendorFire);
            part.transform.localRotation = campRot * child.localRotation;
            // Every behaviour except the VendorKeep types is removed from the copies, so the
            // copied parts do not run the vendor's game logic.
            foreach (var mb in part.GetComponentsInChildren<MonoBehaviour>(true)) // only the kept behaviours stay on the copies
                if (!VendorKeep.Contains(mb.GetType())) Object.DestroyImmediate(mb);
            added++;
        }

        Try(() => BuildPlayground(camp));
        camp.AddComponent<CampDecor>();
        _campFilled = true;

        var campMods = camp.GetComponentsInChildren<TerrainModifier>(true);
        Jotunn.Logger.LogInfo($"[Pokeheim] camp: {added} parts of {Vendor} added to {Camp}; ground: " +
            $"{campMods.Count(t => t.m_level)} levelling " +
            $"(up to {(campMods.Length > 0 ? campMods.Max(t => t.m_levelRadius) : 0f):F0} m), " +
            $"{campMods.Count(t => t.m_smooth)} smoothing, as at his camp");
    }

    // The playground: a paved patch beside the camp, away from the wagon, with the fossil map stone
    // and a few broken stone ruins around it.
    private static void BuildPlayground(GameObject camp)
    {
        var wagon = camp.transform.Find("PH_camp_trader_wagon");
        if (!wagon) { Jotunn.Logger.LogWarning("[Pokeheim] camp: no wagon, no playground"); return; }

        // With the wagon at (3, 0, 4) in camp space, dir is (-0.6, 0, -0.8), and the playground
        // sits 4.2 m out at (-2.52, 0, -3.36).
        var dir = -Flat(wagon.localPosition).normalized; // from the camp, away from the wagon
        var play = new GameObject(Playground).transform;
        play.SetParent(camp.transform, false);
        play.localPosition = dir * PlaygroundDist;
        play.localRotation = Quaternion.LookRotation(dir);

        // Paint only: no levelling or smoothing of its own.
        var paved = new GameObject("PH_camp_paved");
        paved.transform.SetParent(play, false);
        var slabs = paved.AddComponent<TerrainModifier>();
        slabs.m_level = false;
        slabs.m_smooth = false;
        slabs.m_square = false;
        slabs.m_paintCleared = true;
        slabs.m_paintType = TerrainModifier.PaintType.Paved;
        slabs.m_paintRadius = PaveRadius;
        slabs.m_sortOrder = 10;

        FossilMapStone.Build(play);

        int ruinsBuilt = 0;
        foreach (var (prefab, bearing, dist, facing, tilt, sink) in Ruins)
        {
            var original = PrefabManager.Cache.GetPrefab<GameObject>(prefab);
            if (!original) { Jotunn.Logger.LogWarning($"[Pokeheim] camp ruin: no {prefab}"); continue; }

            var ruin = Object.Instantiate(original, play, false);
            ruin.name = "PH_camp_ruin_" + prefab;
            float b = bearing * Mathf.Deg2Rad;
            ruin.transform.localPosition = new Vector3(Mathf.Sin(b), 0f, Mathf.Cos(b)) * dist + Vector3.down * sink;
            ruin.transform.localRotation = Quaternion.Euler(0f, bearing + facing, 0f) * Quaternion.Euler(tilt, 0f, 0f);

            var wnt = ruin.GetComponent<WearNTear>(); // shown broken
            if (wnt && wnt.m_broken)
            {
                if (wnt.m_new) wnt.m_new.SetActive(false);
                if (wnt.m_worn) wnt.m_worn.SetActive(false);
                wnt.m_broken.SetActive(true);
            }

            // All scripts, WearNTear among them, come off after the broken look is chosen, so the
            // ruins cannot be damaged and cannot change their looks.
            foreach (var mb in ruin.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(mb); // decoration only
            ruinsBuilt++;
        }
        Jotunn.Logger.LogInfo($"[Pokeheim] camp: playground at {play.localPosition:F1} (paved, Fossil Map, {ruinsBuilt} ruins)");
    }

    // The monument: a cloned rock that cannot be destroyed, with its own hover text, sunk into the ground.
    private static void BuildMonument()
    {
        var m = PrefabManager.Instance.CreateClonedPrefab(Monument, "RockDolmen_1");
        foreach (var t in new[] { typeof(Destructible), typeof(DropOnDestroyed), typeof(StaticPhysics) })
            Object.DestroyImmediate(m.GetComponent(t));
        // Initial scale is not synced, so every monument takes the prefab's scale.
        m.GetComponent<ZNetView>().m_syncInitialScale = false;
        m.AddComponent<HoverText>().m_text = PinName;
        m.AddComponent<GroundSink>().m_sink = MonumentSink;
        m.AddComponent<FossilMark>().m_monument = true;
        PrefabManager.Instance.AddPrefab(m);
        Jotunn.Logger.LogInfo($"[Pokeheim] built {Monument}");
    }

    // The rock's own looks and colliders go, replaced by a copy of the rune stone with fossil carvings.
    private static void DressMonument()
    {
        var m = PrefabManager.Instance.GetPrefab(Monument);
        if (_monumentDressed || !m) return;
        foreach (var lg in m.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(lg);
        foreach (var renderer in m.GetComponentsInChildren<Renderer>(true)) Object.DestroyImmediate(renderer);
        foreach (var mf in m.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(mf);
        foreach (var col in m.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(col);
        // If copying the rune stone fails, the flag stays false and a later locations-available
        // call tries again. The rock's own meshes and colliders are already gone by then.
        if (!FossilMapStone.CopyRuneStone(m.transform, "PH_monument_stone", 1f, "monument_carving")) return;
        _monumentDressed = true;
        Jotunn.Logger.LogInfo(
            $"[Pokeheim] {Monument}: rune stone with fossil carvings (prefab scale {m.transform.lossyScale:F2}, stone scale {m.transform.Find("PH_monument_stone")?.localScale:F2})");
    }

    // The cache: a buried 1x1 chest with the fossil as its only contents.
    private static void BuildCache(FossilDef f)
    {
        var c = PrefabManager.Instance.CreateClonedPrefab(CacheId(f.id), "TreasureChest_meadows_buried");
        // Without its RandomSpawn the chest is always kept wherever Place puts it.
        Object.DestroyImmediate(c.GetComponent<RandomSpawn>()); // the caches are placed by Place
        var cont = c.GetComponent<Container>();
        cont.m_name = f.name;
        cont.m_width = 1;
        cont.m_height = 1;
        cont.m_autoDestroyEmpty = true; // the chest goes once emptied
        var fossil = ItemManager.Instance.GetItem(GameData.FossilId(f.id))?.ItemPrefab;
        // A missing fossil item throws here, and Try catches it, so only that fossil's cache is
        // left out.
        if (!fossil) throw new System.Exception("no item " + GameData.FossilId(f.id));
        cont.m_defaultItems = new DropTable
        {
            m_dropMin = 1, m_dropMax = 1, m_dropChance = 1f,
            m_drops = [new DropTable.DropData { m_item = fossil, m_stackMin = 1, m_stackMax = 1, m_weight = 1f }]
        };
        c.AddComponent<FossilMark>();
        PrefabManager.Instance.AddPrefab(c);
        Jotunn.Logger.LogInfo($"[Pokeheim] built {CacheId(f.id)}");
    }

    // The camp's centre: its position plus its rotation applied to the fire's offset.
    private static Vector3 CenterOf(Vector3 campPos, Quaternion rot) => campPos + rot * (Quaternion.Euler(0f, 180f, 0f) * -VendorFire);

    // Whether the camp's zone has been generated.
    public static bool CampPlaced => CampPos.HasValue && ZoneSystem.instance &&
        Generated(ZoneSystem.instance).Contains(ZoneSystem.GetZone(CampPos.Value));

    public static void Tick()
    {
        // once the camp's zone is generated, the server sends the location icons
        if (!_iconShown && ZNet.instance && ZNet.instance.IsServer() && ZoneSystem.instance && CampPlaced)
        {
            _iconShown = true;
            SendIcons(ZoneSystem.instance, 0L);
            Jotunn.Logger.LogInfo("[Pokeheim] camp zone generated: its map icon is now sent to everyone");
        }

        var zs = ZoneSystem.instance;
        // Placing runs once per ZNet instance, and only on the server once locations are
        // generated. _placedFor is set before Place runs, so a throw inside Place is logged and
        // not retried for this world.
        if (!ZNet.instance || _placedFor == ZNet.instance || !ZNet.instance.IsServer() || !zs || !zs.LocationsGenerated
            || WorldGenerator.instance == null || !ZNetScene.instance || ZDOMan.instance == null) return;
        _placedFor = ZNet.instance;
        // CampPos and the icon flag are cleared before each placing so an earlier world's camp is
        // not carried over. Place sets CampPos again if it finds or creates a camp.
        CampPos = null;
        _iconShown = false;
        try { Place(); }
        catch (System.Exception e) { Jotunn.Logger.LogError("[Pokeheim] placing fossil sites failed: " + e); }
    }

    private static void Place()
    {
        var master = GameData.Items.master;
        var all = Objects(ZDOMan.instance).Values.ToList();

        int campHash = Camp.GetStableHashCode();
        var camp = all.FirstOrDefault(z => z.GetPrefab() == campHash);
        bool campExists = camp != null;
        if (campExists)
        {
            CampPos = camp.GetPosition();
            CampCenter = CenterOf(camp.GetPosition(), camp.GetRotation());
        }

        int monHash = Monument.GetStableHashCode();
        bool monumentExists = all.Any(z => z.GetPrefab() == monHash);

        // Each kind is placed only when none exists yet. A world with a camp but no monument gets
        // only monuments, and a world with monuments but no camp gets only the camp.
        if (campExists && monumentExists) { Jotunn.Logger.LogInfo($"[Pokeheim] fossil sites: this world has them already"); return; }

        // the cells of everything players have built
        var builds = new HashSet<Vector2Int>(all.Where(z => z.GetLong(ZDOVars.s_creator) != 0L)
            .Select(z => Cell(z.GetPosition())));
        var locs = ZoneSystem.instance.m_locationInstances.Values
            .Select(l => (name: l.m_location?.m_prefabName, pos: l.m_position)).ToList();

        var avoid = locs.Select(a => (p: a.pos, r: 50f)).ToList(); // keep clear of the locations
        // If there is no StartTemple, the tuple default gives the world origin, and all distances
        // are measured from there.
        var start = locs.FirstOrDefault(a => a.name == "StartTemple").pos;
        var wg = WorldGenerator.instance;

        if (!campExists)
        {
            if (FindSpot(Heightmap.Biome.Meadows, start, 800f, 3000f, 10f, avoid, builds, out var cp))
            {
                var rot = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                Create(Camp, cp, rot);
                CampPos = cp;
                CampCenter = CenterOf(cp, rot);
                // The Master at his spot in the camp, facing the camp
                var masterPos = cp + rot * MasterSpot;
                masterPos.y = wg.GetHeight(masterPos.x, masterPos.z);
                Create(Master.PrefabName, masterPos, Quaternion.LookRotation(Flat(cp - masterPos)));
                // A 300 m ring around the camp keeps monuments away from it, on top of the 50 m
                // kept around every location.
                avoid.Add((cp, 300f));
                Jotunn.Logger.LogInfo($"[Pokeheim] fossil sites: The Master's camp at {cp:F0} ({Flat(cp - start).magnitude:F0} m from the start)");
            }
            else Jotunn.Logger.LogWarning("[Pokeheim] fossil sites: no spot found for The Master's camp");
        }

        if (monumentExists) return;
        foreach (var fossil in GameData.Items.fossils)
        {
            if (!System.Enum.TryParse<Heightmap.Biome>(fossil.biome, out var biome))
            { Jotunn.Logger.LogWarning($"[Pokeheim] fossil {fossil.id}: unknown biome {fossil.biome}"); continue; }

            int n = 0, placed = 0;
            for (; placed < master.monumentsPerBiome; placed++)
            {
                if (!FindSpot(biome, start, 300f, 7000f, 4f, avoid, builds, out var pos)) break;
                Create(Monument, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                // A 400 m ring keeps later monuments, from this biome and the ones after it, apart
                // from this one.
                avoid.Add((pos, 400f));

                // the caches: a cluster around it, above the water; after 200 tries, close by wherever they fall
                int target = Random.Range(master.fossilsMin, master.fossilsMax + 1), made = 0, tries = 0;
                while (made < target)
                {
                    // The ring is 6 m out to fossilRadius for the first 200 tries, then 3 m. If
                    // fossilRadius is under 6, Random.Range returns a value between the two bounds
                    // and the ring still works.
                    var o = Random.insideUnitCircle.normalized * (tries < 200 ? Random.Range(6f, master.fossilRadius) : 3f);
                    var cp = pos + new Vector3(o.x, 0f, o.y);
                    cp.y = wg.GetHeight(cp.x, cp.z);
                    // Retries that land below the water line plus 0.5 m are dropped only for the
                    // first 200 tries. After that every spot is kept at 3 m out, so the loop
                    // always ends even where the ground around the monument is mostly water.
                    if (tries++ < 200 && cp.y < ZoneSystem.instance.m_waterLevel + 0.5f) continue;
                    cp.y -= CacheDepth;
                    Create(CacheId(fossil.id), cp, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f))
                        .Set(SiteKey, pos); // the monument this cache belongs to
                    made++; n++;
                }
                Jotunn.Logger.LogInfo($"[Pokeheim] fossil sites: {fossil.biome} monument at {pos:F0}, {target} {fossil.name} buried");
            }
            Jotunn.Logger.LogInfo($"[Pokeheim] fossil sites: {placed}/{master.monumentsPerBiome} {fossil.biome} monuments, {n} {fossil.name}s");
        }
    }

    // A spot in the biome, between minDist and maxDist from `from`, above the sea, with the ground
    // `flat` metres around it at about its height and in the same biome, clear of the taken spots
    // and of builds. Up to 5000 tries.
    private static bool FindSpot(Heightmap.Biome biome, Vector3 from, float minDist, float maxDist, float flat,
        List<(Vector3 p, float r)> taken, HashSet<Vector2Int> builds, out Vector3 spot)
    {
        var wg = WorldGenerator.instance;
        float sea = ZoneSystem.instance.m_waterLevel;
        // The search gives up after 5000 random tries, and the caller then logs and skips. A full
        // monumentsPerBiome is not guaranteed.
        for (int i = 0; i < 5000; i++)
        {
            var o = Random.insideUnitCircle.normalized * Random.Range(minDist, maxDist);
            var p = from + new Vector3(o.x, 0f, o.y);
            // Spots more than 9500 m from the world centre are turned down even when they fall
            // inside the range around `from`.
            if (Flat(p).magnitude > 9500f || wg.GetBiome(p) != biome) continue;
            float h = wg.GetHeight(p.x, p.z);
            if (h < sea + 2f) continue;
            bool flatRing = true;
            for (int k = 0; k < 8 && flatRing; k++)
            {
                var q = p + Quaternion.Euler(0f, k * 45f, 0f) * Vector3.forward * flat;
                float hq = wg.GetHeight(q.x, q.z);
                // Each of the 8 points on the ring must stay within 30% of `flat` in height, sit
                // more than 1 m above the sea, and be in the same biome. For flat = 10 that means
                // within 3 m of the centre height.
                flatRing = Mathf.Abs(hq - h) < flat * 0.3f && hq > sea + 1f && wg.GetBiome(q) == biome;
            }
            // NearBuild looks 30 m past the flat radius. Its cells are 32 m wide, so it may also
            // turn down spots that are a little farther than that.
            if (!flatRing || taken.Any(t => Flat(t.p - p).magnitude < t.r) || NearBuild(builds, p, flat + 30f)) continue;
            spot = new Vector3(p.x, h, p.z);
            return true;
        }
        spot = default;
        return false;
    }

    // The server creates the ZDO itself.
    private static ZDO Create(string prefab, Vector3 pos, Quaternion rot)
    {
        var nv = ZNetScene.instance.GetPrefab(prefab).GetComponent<ZNetView>();
        int hash = prefab.GetStableHashCode();
        // Creating the ZDO like this throws if the prefab is not in ZNetScene. Tick catches that
        // and logs it.
        var z = ZDOMan.instance.CreateNewZDO(pos, hash);
        z.Persistent = true;
        z.Type = nv.m_type;
        z.Distant = nv.m_distant;
        z.SetPrefab(hash);
        z.SetRotation(rot);
        return z;
    }

    // A coarse grid over the world
    private static Vector2Int Cell(Vector3 p) => new(Mathf.FloorToInt(p.x / CellSize), Mathf.FloorToInt(p.z / CellSize));

    private static bool NearBuild(HashSet<Vector2Int> builds, Vector3 p, float r)
    {
        // The square covers every cell within r of p on each axis. This can be a little wider than
        // the circle, which only makes the test stricter.
        var lo = Cell(p - new Vector3(r, 0f, r));
        var hi = Cell(p + new Vector3(r, 0f, r));
        for (int x = lo.x; x <= hi.x; x++)
            for (int y = lo.y; y <= hi.y; y++)
                if (builds.Contains(new Vector2Int(x, y))) return true;
        return false;
    }

    private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

    // Our pins: our pin type and our name.
    private static List<Minimap.PinData> OurPins() => Minimap.instance
        ? Pins(Minimap.instance).Where(p => p.m_type == PinType && p.m_name == PinName).ToList()
        : [];

    // The pin goes through the server: it answers with the monuments that still have caches,
    // and the client pins the nearest.
    public static void RegisterRpcs()
    {
        ZRoutedRpc.instance.Register(AskRpc, new System.Action<long>(OnAsk));
        ZRoutedRpc.instance.Register<ZPackage>(ReplyRpc, OnReply);
    }

    public static void AskForPin() => ZRoutedRpc.instance.InvokeRoutedRPC(AskRpc);

    private static void OnAsk(long sender)
    {
        if (!ZNet.instance.IsServer()) return;
        // A cache's ZDO stays only while its chest exists. With m_autoDestroyEmpty, an emptied
        // chest removes its own ZDO, so only sites that still hold fossils are collected.
        var hashes = new HashSet<int>(GameData.Items.fossils.Select(f => CacheId(f.id).GetStableHashCode()));
        var sites = Objects(ZDOMan.instance).Values
            .Where(z => hashes.Contains(z.GetPrefab()))
            .Select(z => z.GetVec3(SiteKey, Vector3.zero)) // every cache carries its own monument
            .Where(v => v != Vector3.zero).Distinct().ToList();
        var pkg = new ZPackage();
        pkg.Write(sites.Count);
        foreach (var s in sites) pkg.Write(s);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, pkg);
    }

    private static void OnReply(long sender, ZPackage pkg)
    {
        var player = Player.m_localPlayer;
        if (!player || !Minimap.instance) return;
        int n = pkg.ReadInt();
        var sites = new List<Vector3>();
        for (int i = 0; i < n; i++) sites.Add(pkg.ReadVector3());

        // every pin that no longer points at a site with fossils comes off
        var pins = OurPins();
        // A pin is matched to a site within 2 m on the flat plane, which ignores height
        // differences between the stored site and the pin.
        foreach (var p in pins.Where(p => !sites.Any(s => Flat(s - p.m_pos).magnitude < 2f)).ToArray())
        {
            Minimap.instance.RemovePin(p);
            Jotunn.Logger.LogInfo($"[Pokeheim] fossil pin removed (dug out): {p.m_pos:F0}");
        }

        if (sites.Count == 0)
        {
            player.Message(MessageHud.MessageType.Center, "No carved stone has fossils left");
            Jotunn.Logger.LogInfo("[Pokeheim] fossil pins: no monument has fossils left");
            return;
        }
        var nearest = sites.OrderBy(s => Flat(s - player.transform.position).magnitude).First();
        // If the nearest site is already pinned, no duplicate is added, but the map still centres
        // on it.
        bool added = !pins.Any(p => Flat(p.m_pos - nearest).magnitude < 2f);
        if (added) Minimap.instance.AddPin(nearest, PinType, PinName, true, false, 0L);
        player.Message(added ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center,
            added ? $"$msg_pin_added: {PinName}" : "$msg_pin_exist");
        Minimap.instance.ShowPointOnMap(nearest);
        Jotunn.Logger.LogInfo($"[Pokeheim] fossil pin: nearest of {sites.Count} monuments with fossils left at {nearest:F0} ({(added ? "pinned" : "already pinned")})");
    }

    // Client tick: a pin at a loaded monument comes off once no cache of that monument is left,
    // unless the monument only just appeared.
    public static void ClientTick()
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        foreach (var pin in OurPins())
        {
            var monument = FossilMark.All.FirstOrDefault(f => f.m_monument && Flat(f.transform.position - pin.m_pos).magnitude < 2f);
            // A monument that appeared less than 5 s ago is skipped, which gives its caches time
            // to load before their absence is read as dug out.
            if (!monument || Time.time - monument.Since < 5f) continue;
            // Pins are only checked at monuments that are loaded. A pin at an unloaded monument
            // stays until the server's reply removes it.
            if (FossilMark.All.Any(f => !f.m_monument && Flat(f.Site - pin.m_pos).magnitude < 2f)) continue;
            Minimap.instance.RemovePin(pin);
            Jotunn.Logger.LogInfo($"[Pokeheim] fossil pin removed (dug out): {pin.m_pos:F0}");
        }
    }

    public static readonly Vector3 MasterSpot = new(0f, 0f, 3.2f); // The Master's spot, relative to the camp
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
    private static readonly AccessTools.FieldRef<ZoneSystem, HashSet<Vector2s>> Generated = AccessTools.FieldRefAccess<ZoneSystem, HashSet<Vector2s>>("m_generatedZones");
    private static readonly System.Action<ZoneSystem, long> SendIcons =
        AccessTools.MethodDelegate<System.Action<ZoneSystem, long>>(AccessTools.Method(typeof(ZoneSystem), "SendLocationIcons"));
    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
}
