using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pokeheim
{
    // Keeps the world inhabited: at most every 30 seconds, the local player has a chance (set per biome)
    // that a wild Runemon of their region appears nearby, up to the biome's cap. Wild ones leave once
    // every player has been over 100 m away for 3 minutes.
    public static class Spawner
    {
        /// <summary>
        /// Ring for new spawns is 40 to 80 m from the player; the cap counts wild ones within 80 m,
        /// so each spawn point lands inside the counted area.
        /// </summary>
        const float Near = 80, MinDist = 40, MaxDist = 80, MinDepth = 1.5f, Spacing = 10;
        const float Interval = 30, FarAway = 100, FarSeconds = 180;
        /// <summary>
        /// _next throttles the whole check to once per 5 s; _lastSpawn enforces the 30 s gap
        /// between spawns; _pauseUntil holds spawning for 30 s after the player was last seen
        /// indoors.
        /// </summary>
        static float _next, _lastSpawn, _pauseUntil;
        /// <summary>
        /// Keyed by the component, so entries for destroyed creatures linger until the sweep at the
        /// end of Despawn clears them.
        /// </summary>
        static readonly Dictionary<PokeCreature, float> _farSince = new Dictionary<PokeCreature, float>();
        static string _why = "";  // why the last check spawned nothing (diagnostics)

        public static void Tick()
        {
            var player = Player.m_localPlayer;
            if (!player || player.IsDead() || Time.time < _next || ZNetScene.instance == null) return;
            // Set before any early return, so even a paused or failed check waits 5 s before the
            // next one.
            _next = Time.time + 5f;

            var all = Object.FindObjectsByType<PokeCreature>(FindObjectsSortMode.None);
            // Despawn and Unstick run before the boss and dungeon checks, so cleanup goes on while
            // spawning is paused.
            Despawn(all);
            Unstick(all);
            if (BossGuard.Near(player.transform.position))
            {
                // Logged only on entering the paused state, not every 5 s while it lasts.
                if (_why != "boss fight nearby") Jotunn.Logger.LogInfo($"[Pokeheim] spawner: paused, boss within {Pokeheim.BossNoSpawnRadius.Value:0} m");
                _why = "boss fight nearby";
                ClearNearBoss(all);
                return;
            }
            // Refreshed on every check while indoors, so the pause ends only 30 s after the player
            // comes out.
            if (player.InInterior()) _pauseUntil = Time.time + Interval;
            if (Time.time < _pauseUntil) { _why = "in a dungeon or just left one"; return; }
            if (Time.time - _lastSpawn < Interval) { _why = "spawned one less than 30 s ago"; return; }

            var region = Regions.At(player.transform.position);
            if (region == null || region.cohort.Count == 0)
            { _why = !Regions.Ready ? "regions still building" : region == null ? "no region here (outside the world?)" : region.name + " has no species"; return; }
            // A biome with no band falls back to the first band, so its chance and cap still
            // apply.
            var band = GameData.BandForBiome(region.biome) ?? GameData.Biomes[0];
            // spawnChance reads as a percentage: with a chance of 25, Random.value * 100 exceeds
            // it three times in four and nothing spawns.
            if (Random.value * 100f > band.spawnChance)
            { _why = "chance roll"; return; }

            // Water species are asked for only when the player stands in the Ocean biome;
            // elsewhere the roll is for land ones.
            var underwater = WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(player.transform.position) == Heightmap.Biome.Ocean;
            var def = Regions.Roll(region, underwater);
            if (def == null) { _why = region.name + " has no water species for the open sea"; return; }
            var inWater = Regions.IsWaterSpecies(def);
            // Shrine bosses and creatures without a definition are left out of both the cap count
            // and the spacing check.
            var wild = all.Where(c => c && c.IsWild && !c.IsShrineBoss && c.Mon?.Def != null).ToList();
            var nearby = wild.Count(c => Vector3.Distance(c.transform.position, player.transform.position) < Near);
            var cap = band.maxSpawned;
            if (nearby >= cap) { _why = $"{nearby} wild ones already within {Near} m (max {cap})"; return; }
            var prefab = def != null ? ZNetScene.instance.GetPrefab(CreatureFactory.PrefabName(def)) : null;
            if (!prefab) { _why = "no prefab for " + def?.id; return; }
            // Set in advance: if all tries below fail, this is the reason left behind.
            _why = inWater ? "no water 1.5 m deep near you for " + def.id : "no dry spot in " + region.name + " near you (base, border or water)";

            // Water spots get 10 tries, land spots 6, since deep enough water is harder to hit at
            // random.
            for (var i = 0; i < (inWater ? 10 : 6); i++)
            {
                // Normalizing puts every try on the ring between MinDist and MaxDist rather than
                // anywhere inside the disc.
                var flat = Random.insideUnitCircle.normalized * Random.Range(MinDist, MaxDist);
                var pos = player.transform.position + new Vector3(flat.x, 0, flat.y);
                if (!ZoneSystem.instance.GetGroundHeight(pos, out var ground)) continue;
                var surface = ZoneSystem.instance.m_waterLevel;
                if (inWater)
                {
                    // A spot with no region is allowed in water; only a different region rejects
                    // it. Ground must be at least 1.5 m below the water surface.
                    if (ground > surface - MinDepth || Regions.At(pos) is Region at && at != region) continue;
                    // Water creatures start at the surface, not on the sea floor.
                    pos.y = surface;
                }
                else
                {
                    // Land spots need ground at least 0.3 m above water and the player's own
                    // region exactly.
                    if (ground < surface + 0.3f || Regions.At(pos) != region) continue;
                    if (!OnBareGround(new Vector3(pos.x, ground, pos.z))) continue;
                    var (r0, h0) = BodyOf(prefab);
                    // The full body is tested at ground level, using the collider size from
                    // BodyOf.
                    if (Blocked(new Vector3(pos.x, ground, pos.z), r0, h0, out _)) continue;
                    // Placed 0.5 m above the ground so it drops onto it rather than starting
                    // embedded.
                    pos.y = ground + 0.5f;
                }
                // No spawns within 20 m of anything marking a player base.
                if (EffectArea.IsPointInsideArea(pos, EffectArea.Type.PlayerBase, 20f)) continue;
                // Keeps new spawns at least 10 m from every wild one already present.
                if (wild.Any(c => Vector3.Distance(c.transform.position, pos) < Spacing)) continue;
                Object.Instantiate(prefab, pos, Quaternion.Euler(0, Random.Range(0f, 360f), 0));
                Jotunn.Logger.LogInfo($"[Pokeheim] spawned wild {def.id} in {region.name} ({region.biome}{(inWater ? ", in water" : "")})");
                _lastSpawn = Time.time;
                break;
            }
        }

        // Radius and height of the creature body, read from its collider, so the spawn check covers the
        // whole body and not just a point in the middle of it.
        static (float r, float h) BodyOf(GameObject go)
        {
            var col = go.GetComponentInChildren<CapsuleCollider>();
            // No capsule collider: a default body of radius 0.5 and height 1.2.
            if (!col) return (0.5f, 1.2f);
            var s = col.transform.lossyScale;
            // The larger horizontal scale is used so the radius is never underestimated on a
            // stretched model.
            var r = col.radius * Mathf.Max(s.x, s.z);
            // The height is never less than the diameter; a 0.4 radius with 0.5 height gives 0.8.
            return (r, Mathf.Max(col.height * s.y, r * 2));
        }

        // What is in the volume the body would fill, given where its feet are. The mask covers built
        // pieces, static solids and vehicles but not terrain; whether the ground is natural or built-on
        // is settled by one ray from above the feet.
        static int _solidMask;
        static bool Blocked(Vector3 feet, float radius, float height, out Collider hit)
        {
            if (_solidMask == 0)
                _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
            // Shrunk by 0.1 so a body that only touches a wall is not counted as blocked, but
            // never below 0.1.
            var r = Mathf.Max(0.1f, radius - 0.1f);
            // The capsule starts 0.15 m above the feet, so the ground under them does not count as
            // a hit.
            var lift = 0.15f + r;
            // With radius 0.4 and height 2: lift 0.55, top 1.6, so the capsule spans 0.15 to 2.0 m
            // above the feet.
            var top = Mathf.Max(lift, height - r);
            var cols = Physics.OverlapCapsule(feet + Vector3.up * lift, feet + Vector3.up * top, r, _solidMask, QueryTriggerInteraction.Ignore);
            hit = cols.Length > 0 ? cols[0] : null;
            return cols.Length > 0;
        }

        static int _groundMask;
        /// <summary>
        /// Cached after the first call; the same layers as Blocked, plus terrain.
        /// </summary>
        static int GroundMask => _groundMask != 0 ? _groundMask : _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "terrain");

        // A straight line from above must reach the terrain at this spot before anything built on it,
        // on the same ground height: true natural ground, not a bridge or floor over it.
        static bool OnBareGround(Vector3 feet)
        {
            // Cast from 50 m up over 52 m, reaching 2 m below the feet; the hit must be terrain
            // and no more than 0.5 m above them.
            return Physics.Raycast(feet + Vector3.up * 50, Vector3.down, out var hit, 52, GroundMask, QueryTriggerInteraction.Ignore)
                   && hit.collider.GetComponentInParent<Heightmap>()
                   && hit.point.y < feet.y + 0.5f;
        }

        // True if the point is inside something solid: a ray straight up, with backfaces on, first meets
        // a surface that faces upward, that is the inside of whatever encloses the point.
        public static bool InsideSolid(Vector3 point)
        {
            // A global physics setting, put back after the one raycast so other queries are
            // unaffected.
            var prev = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            var under = Physics.Raycast(point, Vector3.up, out var hit, 50, GroundMask, QueryTriggerInteraction.Ignore)
                        && hit.normal.y > 0;  // the back of an upward face: inside something
            Physics.queriesHitBackfaces = prev;
            return under;
        }

        // Wild Runemon found inside a structure or solid ground are moved to a free spot of bare ground
        // nearby, or removed when there is none.
        static void Unstick(PokeCreature[] all)
        {
            foreach (var c in all)
            {
                if (!c || !c.IsWild || c.IsShrineBoss || c.Mon?.Def == null || c.Character.IsDead()) continue;
                var nv = c.GetComponent<ZNetView>();
                // Only the network owner moves or removes a creature, so two clients never act on
                // the same one.
                if (!nv || !nv.IsValid() || !nv.IsOwner()) continue;
                var (radius, height) = BodyOf(c.gameObject);
                var where = c.transform.position;
                // The inside test is made at mid-body height, where a point under a floor or
                // within rock shows up.
                if (!Blocked(where, radius, height, out var hit) && !InsideSolid(where + Vector3.up * (height * 0.5f))) continue;

                Vector3? free = null;
                // Up to 4 rings at 1.5, 3, 4.5 and 6 m, with 8 directions 45 degrees apart: 32
                // tries, nearest ring first.
                for (var step = 1; step <= 4 && free == null; step++)
                    for (var a = 0; a < 8 && free == null; a++)
                    {
                        var p = where + Quaternion.Euler(0, a * 45, 0) * Vector3.forward * (step * 1.5f);
                        if (!ZoneSystem.instance.GetGroundHeight(p, out var g)) continue;
                        var feet = new Vector3(p.x, g, p.z);
                        // Lifted 0.3 m above the found ground so it settles onto it.
                        if (OnBareGround(feet) && !Blocked(feet, radius, height, out _)) free = new Vector3(p.x, g + 0.3f, p.z);
                    }

                // With no collider hit, the creature was found only by InsideSolid.
                var what = hit ? $"{Utils.GetPrefabName(hit.transform.root.gameObject)}/{hit.name}" : "solid rock or ground";
                if (free.HasValue)
                {
                    var rb = c.GetComponent<Rigidbody>();
                    // The rigidbody moves too, and its velocity is zeroed, so physics does not
                    // pull it back or fling it.
                    if (rb) { rb.position = free.Value; rb.linearVelocity = Vector3.zero; }
                    c.transform.position = free.Value;
                    Jotunn.Logger.LogInfo($"[Pokeheim] wild {c.Mon.Def.id} was inside {what} at {where:F1}: moved to {free.Value:F1}");
                }
                else
                {
                    Jotunn.Logger.LogInfo($"[Pokeheim] wild {c.Mon.Def.id} was inside {what} at {where:F1}, no free spot near: removed");
                    ZNetScene.instance.Destroy(c.gameObject);
                }
            }
        }

        // Wild Runemon (mythical ones aside) that wandered or spawned inside the boss range are removed.
        static void ClearNearBoss(PokeCreature[] all)
        {
            var range = Pokeheim.BossNoSpawnRadius.Value;
            foreach (var c in all)
            {
                // Mythical wild ones stay through boss fights; Unstick and Despawn remove them as
                // usual.
                if (!c || !c.IsWild || c.IsShrineBoss || c.WildMythical) continue;
                var nv = c.GetComponent<ZNetView>();
                // Pokeheim.BossNoSpawnRadius is checked around each creature, not around the
                // player.
                if (!nv || !nv.IsValid() || !nv.IsOwner() || !BossGuard.Near(c.transform.position, range)) continue;
                Jotunn.Logger.LogInfo("[Pokeheim] removed wild " + c.Mon?.Def?.id + " (boss fight nearby)");
                ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        // Wild Runemon with every player over 100 m away for 3 minutes are removed by their owner;
        // shrine bosses stay.
        static void Despawn(PokeCreature[] all)
        {
            var players = Player.GetAllPlayers();
            foreach (var c in all)
            {
                if (!c || !c.IsWild || c.IsShrineBoss) continue;
                var nv = c.GetComponent<ZNetView>();
                if (!nv || !nv.IsValid() || !nv.IsOwner()) continue;  // the owner counts down

                var mine = c.transform.position;
                // Uses <= 100 m, so a player exactly at 100 m still counts as near.
                var present = players.Any(p => p && Vector3.Distance(p.transform.position, mine) <= FarAway);
                // Any player coming near resets the countdown fully.
                if (present) { _farSince.Remove(c); continue; }
                // The first check with nobody near only starts the timer.
                if (!_farSince.TryGetValue(c, out var since)) { _farSince[c] = Time.time; continue; }
                // With checks every 5 s, removal comes 180 to about 185 s after the timer began.
                if (Time.time - since < FarSeconds) continue;

                _farSince.Remove(c);
                Jotunn.Logger.LogInfo($"[Pokeheim] despawned wild {c.Mon?.Def?.id} (over {FarAway} m from every player for {FarSeconds / 60f:0} min)");
                ZNetScene.instance.Destroy(c.gameObject);
            }
            // Unity's destroyed-object check drops entries for creatures removed elsewhere, so the
            // dictionary stays small.
            foreach (var gone in _farSince.Keys.Where(k => !k).ToList()) _farSince.Remove(gone);
        }
    }

    // Old saves can still hold a removed item: say so in the log when one of ours is added to an
    // inventory.
    [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(int), typeof(ItemDrop.ItemData), typeof(bool) })]
    static class RetiredItemsPatch
    {
        static readonly string[] Retired = { "PH_Flute" };
        // Matches by stable hash, the same hash the game uses for prefab names; only logs and does
        // not block the add.
        static void Prefix(int prefabHash, ItemDrop.ItemData itemData)
        {
            foreach (var id in Retired)
                if (prefabHash == id.GetStableHashCode())
                    Jotunn.Logger.LogInfo($"[Pokeheim] {id} x{itemData?.m_stack} in a saved inventory: that item was removed, dropping it");
        }
    }

    // Spirits (materials) and foods (simple usable items that restore or revive, and so are thrown away).
    static class Items
    {
        public static void Register() => Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Build;

        static void Build()
        {
            // Unsubscribed first, so items are built once even if the event fires again.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= Build;
            foreach (var s in GameData.Items.spirits) Try(() => {
                var spiritTint = ItemIcons.Parse(s.color, Color.white);
                // Hand-drawn icon when there is one, else a spirit icon in the biome's colour.
                var spirit = AddMaterial(GameData.SpiritId(s.biome), s.basePrefab, s.name,
                    "The spirit of a creature from the " + s.biome + ". Used to craft Binding Runes and creature food.",
                    null, 0, null, ItemIcons.Item("spirit_" + s.biome) ?? ItemIcons.Spirit(spiritTint), groundIcon: false);
                SpiritModel.Apply(spirit.ItemDrop.gameObject, spiritTint, "spirit_" + s.biome);
                // Overrides the weight the base prefab brings.
                spirit.ItemDrop.m_itemData.m_shared.m_weight = 0.1f;  // light, like the runes
            });
            foreach (var r in GameData.Items.runes) Try(() => { AddRune(r); AddBoundRune(r); });
            Try(Belt.Build);
            Try(Bag.Build);
            foreach (var f in GameData.Items.foods)
                Try(() => AddMaterial(f.id, f.basePrefab, f.name, f.effect == "revive" ? "Use it (right-click) to bring your first fainted party member back to full health." : "Use it (right-click) to fully heal the most hurt member of your party.",
                    f.station, f.amount, f.cost, null, usable: true));

            // Evolution catalysts, Mega Stones and fossils, each with its icon and model.
            foreach (var e in GameData.Items.evoItems)
                Try(() => AddMaterial(GameData.EvoItemId(e.id), e.basePrefab, e.name, e.description, null, 0, null,
                    ItemIcons.Item("evo_" + e.id), false, true, "evo_" + e.id));
            foreach (var m in GameData.Items.megaStones)
                Try(() => AddMaterial(GameData.MegaStoneId(m.id), m.basePrefab, m.name, m.description, null, 0,
                    null, ItemIcons.Item("mega_stone"), model: "mega_stone"));
            foreach (var f in GameData.Items.fossils)
                Try(() => AddMaterial(GameData.FossilId(f.id), f.basePrefab, f.name, f.description, null, 0,
                    null, ItemIcons.Item("fossil_" + f.id.ToLower()), model: "fossil_" + f.id.ToLower()));
        }

        /// <summary>
        /// Each item is built apart, so one failure is logged and the others still get built.
        /// </summary>
        static void Try(System.Action a) { try { a(); } catch (System.Exception e) { Jotunn.Logger.LogError("[Pokeheim] item build failed: " + e); } }

        // Alternatives separated by '|': the first that is ours ("PH_...") or a prefab this game version has.
        public static Jotunn.Configs.RequirementConfig[] Reqs(List<Cost> cost) =>
            cost?.Select(c => (n: Resolve(c.item), c.amount)).Where(c => c.n != null)
                .Select(c => new Jotunn.Configs.RequirementConfig(c.n, c.amount, 0, true)).ToArray() ?? new Jotunn.Configs.RequirementConfig[0];
        static string Resolve(string names)
        {
            // Our own ids are accepted without checking they exist; the others must resolve to a
            // loaded prefab.
            var found = names.Split('|').FirstOrDefault(n => n.StartsWith("PH_") || Jotunn.Managers.PrefabManager.Instance.GetPrefab(n));
            if (found == null) Jotunn.Logger.LogWarning($"[Pokeheim] recipe ingredient not in this game version: {names} (left out)");
            return found;
        }

        static Jotunn.Entities.CustomItem AddMaterial(string id, string basePrefab, string name, string description,
            string station, int amount, List<Cost> cost, Sprite icon = null, bool usable = false,
            bool groundIcon = true, string model = null)
        {
            var cfg = new Jotunn.Configs.ItemConfig { Name = name, Description = description };
            if (icon) cfg.Icon = icon;
            // Without a station the item cannot be crafted, and its amount and cost are ignored.
            if (station != null) { cfg.CraftingStation = station; cfg.Amount = amount; cfg.Requirements = Reqs(cost); }
            var item = new Jotunn.Entities.CustomItem(id, basePrefab, cfg);
            // A shipped model is the item's whole appearance; without one, the icon floats on the ground.
            var modeled = model != null && Models.ItemVisual(item.ItemDrop.gameObject, model, null);
            if (icon && groundIcon && !modeled) GroundIcon.Add(item.ItemDrop.gameObject, icon);
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = usable ? ItemDrop.ItemData.ItemType.Consumable : ItemDrop.ItemData.ItemType.Material;  // usable = right-click
            // Zeroed so a usable food does not count as an eaten meal or add a status effect from
            // its base prefab.
            shared.m_food = shared.m_foodStamina = shared.m_foodEitr = 0;
            shared.m_consumeStatusEffect = null;
            shared.m_maxStackSize = 50;
            shared.m_value = 0;  // not sellable
            Jotunn.Managers.ItemManager.Instance.AddItem(item);
            Jotunn.Logger.LogInfo($"[Pokeheim] built {id} ({name})");
            return item;
        }

        // A rune: a thrown spear that does no damage and is used to catch wild Runemon.
        static void AddRune(RuneDef r)
        {
            var id = GameData.RuneId(r.biome);
            // Throws if SpearFlint is missing; runes are built from its secondary (thrown) attack.
            var spearData = Jotunn.Managers.PrefabManager.Instance.GetPrefab("SpearFlint").GetComponent<ItemDrop>().m_itemData.m_shared;
            // The projectile clone drops the spawn-on-hit effect, area and damage, and leaves the item
            // where it lands.
            var projPrefab = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(id + "_projectile", spearData.m_secondaryAttack.m_attackProjectile);
            var proj = projPrefab.GetComponent<Projectile>();
            // m_respawnItemOnHit leaves the rune on the ground where it lands.
            proj.m_spawnOnHit = null; proj.m_aoe = 0; proj.m_damage = default; proj.m_respawnItemOnHit = true;
            proj.m_canHitWater = true;  // it can hit water too
            proj.m_rayRadius = 0.35f;  // easier, but not absurdly, to hit with
            projPrefab.AddComponent<RuneProjectile>();
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(projPrefab);

            var wornIcon = ItemIcons.Rune(r.biome, false);
            var item = new Jotunn.Entities.CustomItem(id, "SpearFlint", new Jotunn.Configs.ItemConfig
            {
                Name = r.name, Icon = wornIcon,
                Description = r.master
                    ? "Throw it at any wild Runemon, of any biome, at any health: it is always caught."
                    : "Throw it at a wild Runemon to catch it: works on Runemon of the " + r.biome + " and earlier biomes, better on earlier ones. Weaken it first. If it breaks free, the rune breaks.",
                CraftingStation = r.station, Requirements = Reqs(r.cost), Amount = r.amount
            });
            var shared = item.ItemDrop.m_itemData.m_shared;
            // Primary and secondary attacks are separate clones, so both throw the rune projectile
            // and editing one leaves the other untouched.
            shared.m_attack = spearData.m_secondaryAttack.Clone();
            shared.m_attack.m_attackProjectile = projPrefab;
            shared.m_attack.m_consumeItem = true;  // the spear is the rune: a thrown one leaves the inventory
            shared.m_secondaryAttack = shared.m_attack.Clone();
            shared.m_damages = default;  // no damage
            shared.m_useDurability = false; shared.m_maxQuality = 1;
            shared.m_weight = 0.2f;  // a handful, not a spear: light enough for a backpack full
            // Shipped rune model in hand and in flight; without one, in-code parts in the biome's material.
            var model = "rune_" + r.biome;
            if (Models.HasItemModel(model))
            {
                var pivot = RuneModel.Pivot(item.ItemDrop.gameObject);
                Models.ItemVisual(item.ItemDrop.gameObject, model, pivot);
                Models.ItemModel(projPrefab, model, RuneModel.Pivot(projPrefab));
                if (r.master)  // the master rune shines, in hand and in flight
                    foreach (var root in new[] { item.ItemDrop.gameObject, projPrefab })
                        foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true))
                            if (mr.sharedMaterial && mr.sharedMaterial.HasProperty("_Glossiness")) mr.sharedMaterial.SetFloat("_Glossiness", 0.9f);
            }
            else
            {
                var mat = RuneModel.Material(r.biome, item.ItemDrop.gameObject);
                RuneModel.Apply(item.ItemDrop.gameObject, mat);
                RuneModel.Apply(projPrefab, mat);
            }
            var attach = new GameObject("attach_back").transform;  // where it is worn on the back
            attach.SetParent(item.ItemDrop.transform, false);
            // First child under the item, where the back attachment is looked for.
            attach.SetSiblingIndex(0);
            item.ItemDrop.m_itemData.m_shared.m_maxStackSize = 50;
            item.ItemDrop.m_itemData.m_shared.m_value = 0;
            item.ItemDrop.gameObject.AddComponent<Floating>();
            Jotunn.Managers.ItemManager.Instance.AddItem(item);
            Jotunn.Logger.LogInfo($"[Pokeheim] built {id} ({r.name})");
        }

        // The rune that holds a caught Runemon: one per stack, shown by its own model or, without one,
        // by the bound icon floating on the ground.
        static void AddBoundRune(RuneDef r)
        {
            var id = GameData.BoundRuneId(r.biome);
            var boundIcon = ItemIcons.Rune(r.biome, true);
            var item = new Jotunn.Entities.CustomItem(id, "Amber", new Jotunn.Configs.ItemConfig
            {
                Name = "Bound " + r.name, Icon = boundIcon,
                Description = "A Runemon lives in this rune. Place it in a belt socket to bring it along."
            });
            if (!Models.ItemVisual(item.ItemDrop.gameObject, "rune_" + r.biome + "_bound", null))
                GroundIcon.Add(item.ItemDrop.gameObject, boundIcon);
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 1;  // its creature is in this one
            shared.m_value = 0;
            shared.m_teleportable = true;
            item.ItemDrop.gameObject.AddComponent<Floating>();
            Jotunn.Managers.ItemManager.Instance.AddItem(item);
            Jotunn.Logger.LogInfo($"[Pokeheim] built {id} (Bound {r.name})");
        }

        public static RuneDef HeldRune()
        {
            var weapon = Player.m_localPlayer ? Player.m_localPlayer.GetCurrentWeapon() : null;
            // Looks up the rune by the drop prefab name; a weapon that is not a rune gives null.
            return weapon?.m_dropPrefab ? GameData.Rune(weapon.m_dropPrefab.name) : null;
        }
    }
}
