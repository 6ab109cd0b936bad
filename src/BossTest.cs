/*
 * Runs the ph_bosstest console command: Run either hands off to Restore or looks up an altar
 * group, checks it is enabled and that this machine is the server, and reads the tier and group
 * kits from Data/bosstest.json. It then finds the nearest altar or places one, saves the player's
 * own inventory, box and position once under StashKey in the player's custom data, swaps in the
 * test loadout and party, and teleports next to the altar. StashOnce has to run before Equip,
 * which empties the inventory and replaces the box. Restore reads that stash back, then deletes
 * the key so a later test can stash again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Pokeheim
{
    // `ph_bosstest <group>|restore`: spawn near the group's altar with that group's tier loadout
    // and party, to test a rare holding from its description to its altar without farming
    // Warden Runes and materials first.
    internal static class BossTest
    {
        /// <summary>
        /// Key in Player.m_customData for the saved state. While it exists, StashOnce keeps the old
        /// stash and Restore has something to give back.
        /// </summary>
        private const string StashKey = "Pokeheim.BossTest.v1";

        /// <summary>
        /// Shape of Data/bosstest.json, filled by Newtonsoft from keys matching the public field
        /// names. Lists the file leaves out stay empty.
        /// </summary>
        private class LoadoutFile
        {
            public List<TierKit> tiers = new List<TierKit>();
            public List<GroupKit> groups = new List<GroupKit>();
        }

        /// <summary>
        /// Found by exact match on AltarDef.tier. warden becomes the box's trainer, and partyLevel
        /// is the level every party member is rolled at.
        /// </summary>
        private class TierKit
        {
            public string tier;
            public int warden;
            public int partyLevel;
            public List<Kit> items = new List<Kit>();
        }

        /// <summary>
        /// Found by exact match on AltarDef.id. Only the first Box.PartySize ids in party are used.
        /// </summary>
        private class GroupKit
        {
            public string group;
            public List<string> party = new List<string>();
            public List<Kit> items = new List<Kit>();
        }

        /// <summary>
        /// quality and count default to 1 when the JSON omits them.
        /// </summary>
        private class Kit
        {
            public string item;
            public bool equip;
            public int quality = 1;
            public int count = 1;
        }

        /// <summary>
        /// Holds the inventory in ZPackage form as base64, the box as its own JSON, and the
        /// position as three floats.
        /// </summary>
        private class Stash
        {
            public string inventory;
            public string box;
            public float x;
            public float y;
            public float z;
        }

        public static void Run(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            if (!player || Box.Data == null) return;

            // Lowercased, so RESTORE works too. With no argument it is empty and goes on to
            // Altars.Get like any other name.
            string arg = args.Length > 1 ? args[1].ToLower() : "";
            if (arg == "restore")
            {
                Say(args, Restore(player));
                return;
            }
            AltarDef group = Altars.Get(arg);
            if (group == null)
            {
                args.Context.AddString("Usage: ph_bosstest <group> | restore. Groups: "
                    + string.Join(", ", Altars.All.Select(a => $"{a.id} ({a.tier})")));
                return;
            }
            if (!group.enabled)
            {
                Logger.LogInfo($"[Pokeheim] altar {group.id}: disabled in items.json, cannot be summoned");
                args.Context.AddString($"{group.title}'s altar is disabled in items.json (\"enabled\": false).");
                return;
            }
            if (!ZNet.instance || !ZNet.instance.IsServer())
            {
                args.Context.AddString("Single player or host only: only the host knows where the altars are.");
                return;
            }
            LoadoutFile loadout = Load(out string error);
            TierKit tier = loadout?.tiers.Find(t => t.tier == group.tier);
            GroupKit kit = loadout?.groups.Find(k => k.group == group.id);
            // A read error wins. Otherwise the message names the tier if it is missing, or else
            // the group.
            if (tier == null || kit == null)
            {
                args.Context.AddString(error
                    ?? $"bosstest.json has no {(tier == null ? "tier " + group.tier : "group " + group.id)}");
                return;
            }
            Vector3 at = player.transform.position;
            // Nearest altar, or one built near the player in the nearest unexplored biome zone.
            string where = "the nearest one this world has";
            if (!Altars.Nearest(group, at, out Vector3 near))
            {
                if (!Altars.PlaceNear(group, at, out near))
                {
                    Logger.LogWarning($"[Pokeheim] ph_bosstest {group.id}: no {Altars.LocationName(group)} "
                        + $"in this world and no unexplored {group.biome} spot fits one");
                    args.Context.AddString($"No {group.id} altar in this world and no unexplored {group.biome} spot where one fits.");
                    return;
                }
                where = $"none existed, placed one in the nearest unexplored {group.biome} zone";
            }
            Logger.LogInfo($"[Pokeheim] ph_bosstest {group.id}: altar {Altars.LocationName(group)} at {near:F0} ({where}), {Vector3.Distance(at, near):F0} m away");

            // Order matters: the stash must be taken before Equip clears the inventory and
            // replaces the box. A second run while stashed keeps the first stash, so restore still
            // returns the player's own things rather than an earlier test loadout.
            StashOnce(player);
            Equip(player, tier, kit);
            // A refused teleport leaves the loadout and the stash in place, so running the command
            // again just re-equips and retries.
            string text = Teleport(player, near)
                ? $"{group.title}: teleporting to the altar at {near:F0} ({where}). Tier {group.tier} loadout given; 'ph_bosstest restore' gives your own things back."
                : $"Loadout given, but the teleport did not start (one is running or just ended): run ph_bosstest {group.id} again in a few seconds.";
            Say(args, text);
        }

        /// <summary>
        /// Read on every call, so file edits apply without a restart. Any read or parse exception
        /// gives null with error set.
        /// </summary>
        private static LoadoutFile Load(out string error)
        {
            error = null;
            string path = Path.Combine(Path.GetDirectoryName(typeof(BossTest).Assembly.Location), "Data", "bosstest.json");
            try { return JsonConvert.DeserializeObject<LoadoutFile>(File.ReadAllText(path)); }
            catch (Exception e) { error = $"Could not read {path}: {e.Message}"; Logger.LogWarning($"[Pokeheim] ph_bosstest: {error}"); return null; }
        }

        private static void StashOnce(Player p)
        {
            if (p.m_customData.ContainsKey(StashKey))
            {
                Logger.LogInfo("[Pokeheim] ph_bosstest: your own things are already stashed, keeping that stash");
                return;
            }
            Party.MirrorAll();
            var inventory = new ZPackage();
            p.GetInventory().Save(inventory);
            Vector3 pos = p.transform.position;
            p.m_customData[StashKey] = JsonConvert.SerializeObject(new Stash
            {
                inventory = inventory.GetBase64(), box = JsonConvert.SerializeObject(Box.Data),
                x = pos.x, y = pos.y, z = pos.z
            });
            Logger.LogInfo($"[Pokeheim] ph_bosstest: stashed {p.GetInventory().GetAllItems().Count} items, {Box.Count} socketed Runemon (Warden Rune {Box.Data.trainer}), position {pos:F0}");
        }

        private static void Equip(Player p, TierKit tier, GroupKit kit)
        {
            // The recall comes before Box.Replace, while the keys of the creatures out in the
            // world are still in Box.Data.active.
            RecallAll();
            p.UnequipAllItems();
            Inventory inv = p.GetInventory();
            inv.RemoveAll();
            // Back on, or it has gone and Speed compensation would make every Runemon move in slow motion.
            ItemDrop.ItemData belt = inv.AddItem("PH_Belt", 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), true, false);
            if (belt != null) belt.m_customData[Belt.WornKey] = "1";
            // The tier's sacrifice comes first in the group's items.
            LegendaryTierDef legendaryTier = Legendary.Tier(tier.tier);
            if (legendaryTier != null)
                kit.items.Insert(0, new Kit { item = GameData.SpiritId(legendaryTier.biome), count = legendaryTier.offering });
            foreach (Kit k in tier.items.Concat(kit.items))
            {
                // AddItem returns null for an unknown item name or a full inventory. That entry is
                // logged and skipped, and the remaining entries still go in.
                ItemDrop.ItemData it = inv.AddItem(k.item, k.count, k.quality, 0, p.GetPlayerID(), p.GetPlayerName(), true, false);
                if (it == null) { Logger.LogWarning($"[Pokeheim] ph_bosstest: no item {k.item} (or no room)"); continue; }
                // No higher than the item's max quality.
                if (it.m_quality > it.m_shared.m_maxQuality) it.m_quality = it.m_shared.m_maxQuality;
                if (k.equip) p.EquipItem(it, false);
                Logger.LogInfo($"[Pokeheim] ph_bosstest: + {k.item} x{k.count} q{it.m_quality}/{it.m_shared.m_maxQuality}{(k.equip ? " (equipped)" : "")}{Needs(it)}");
            }
            // Caught (seen tips kept, they are numbers already paid for, not ownership) and sent out, like a real one.
            BoxData was = Box.Data;
            // Only seen, caught and tip carry over. Every other BoxData field takes its default in
            // the new object.
            Box.Replace(new BoxData { seen = was.seen, caught = was.caught, tip = was.tip, trainer = tier.warden });
            Logger.LogInfo($"[Pokeheim] ph_bosstest: Warden Rune {tier.warden} (level cap {Belt.LevelCap})");
            var picked = new List<SpeciesDef>();
            foreach (string id in kit.party.Take(Box.PartySize))
            {
                // An id is used only if the species exists and its prefab is registered, which
                // fails for species CreatureFactory cut for lacking a model. Otherwise StandIn
                // picks a replacement from the partyLevel band that is not already picked.
                SpeciesDef d = GameData.Species.TryGetValue(id, out SpeciesDef real) && HasModel(real) ? real : StandIn(tier.partyLevel, picked);
                // StandIn returns null when no species fits. That slot is then skipped, so the
                // party can be smaller than listed.
                if (d == null) continue;
                if (d.id != id) Logger.LogWarning($"[Pokeheim] ph_bosstest: {id} is not in this build, {d.id} stands in");
                picked.Add(d);
            }
            // Slots follow the index in picked, so skipped ids leave no gaps: three ids with the
            // middle one skipped fill slots 0 and 1.
            for (int s = 0; s < picked.Count; s++)
            {
                Mon mon = Mon.Roll(picked[s], tier.partyLevel);
                mon.rune = GameData.BandFor(picked[s]).biome;
                mon.ot = p.GetPlayerName();
                Box.Socket(s, mon);
                Pokedex.Caught(mon.species);
                string error = Party.Toggle(mon);
                if (error != null) Logger.LogWarning($"[Pokeheim] ph_bosstest: {mon.Def.name} not sent out: {error}");
            }
        }

        // The crafting station and level an upgradable item's quality needs, for the log;
        // "" for items without quality levels or without a station.
        private static string Needs(ItemDrop.ItemData item)
        {
            // Example: quality 3 of an item with max quality 4 reports the station and level its
            // recipe needs for quality 3. Max quality 1 returns empty without a recipe lookup.
            if (item.m_shared.m_maxQuality <= 1) return "";
            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            CraftingStation station = recipe ? recipe.GetRequiredStation(item.m_quality) : null;
            return station ? $", needs {station.name} level {recipe.GetRequiredStationLevel(item.m_quality)}" : "";
        }

        // Stand-in with a model in this build: this test is about the recipe, not the branch.
        private static SpeciesDef StandIn(int level, List<SpeciesDef> picked)
        {
            // The band is the first biome whose level range holds level, or the last biome when
            // none does, for example a level above every range.
            BiomeDef band = GameData.Biomes.Find(b => level >= b.minLevel && level <= b.maxLevel)
                ?? GameData.Biomes.Last();
            // Candidates must be wild, in the dex, without evolutions, not already picked, with a
            // prefab, and in that band. The one with the highest Bst wins, and null comes back
            // when none qualify.
            return GameData.Species.Values
                .Where(s => s.wild && s.InDex && (s.evolutions == null || s.evolutions.Count == 0) && !picked.Contains(s)
                    && HasModel(s) && GameData.BandFor(s) == band)
                .OrderByDescending(s => s.Bst)
                .FirstOrDefault();
        }

        // Only a spawnable Runemon can be sent out.
        private static bool HasModel(SpeciesDef d)
            => ZNetScene.instance.GetPrefab(CreatureFactory.PrefabName(d));

        private static void RecallAll()
        {
            // Iterates a copy of the active keys, since Party.Toggle is called inside the loop.
            // Keys that Box.Find no longer resolves are skipped.
            foreach (string key in Box.Data.active.ToList())
            {
                Mon mon = Box.Find(key);
                if (mon != null) Party.Toggle(mon);
            }
        }

        // `back` metres south of the spot and 3.5 m above the ground, facing it; 0 lands on the spot itself.
        private static bool Teleport(Player p, Vector3 at, float back = 9f)
        {
            // Example: at (100, 20, 50) with back 9 gives x 100, z 41, and a y 3.5 above the
            // higher of 20 and the terrain height there. With back 0 the face vector is zero, so
            // the player's current facing is kept.
            Vector3 pos = at + Vector3.back * back;
            pos.y = Mathf.Max(at.y, WorldGenerator.instance.GetHeight(pos.x, pos.z)) + 3.5f;
            Vector3 face = at - pos; face.y = 0f;
            bool started = p.TeleportTo(pos, Quaternion.LookRotation(back > 0f ? face : p.transform.forward), true);
            Logger.LogInfo($"[Pokeheim] ph_bosstest: teleport to {pos:F0} {(started ? "started" : "refused (already teleporting or cooldown)")}");
            return started;
        }

        private static string Restore(Player p)
        {
            // The key is deleted before the teleport, so a refused teleport still counts as
            // restored, and the message gives coordinates for goto instead.
            if (!p.m_customData.TryGetValue(StashKey, out string txt)) return "Nothing to restore (no ph_bosstest stash on this character).";
            Stash s = JsonConvert.DeserializeObject<Stash>(txt);
            RecallAll();
            p.UnequipAllItems();
            Inventory inv = p.GetInventory();
            inv.RemoveAll();
            inv.Load(new ZPackage(s.inventory));
            foreach (var it in inv.GetEquippedItems()) p.EquipItem(it, false);
            Box.Replace(JsonConvert.DeserializeObject<BoxData>(s.box));
            p.m_customData.Remove(StashKey);
            var home = new Vector3(s.x, s.y, s.z);
            bool started = Teleport(p, home, 0f);
            Logger.LogInfo($"[Pokeheim] ph_bosstest restore: {inv.GetAllItems().Count} items, {Box.Count} socketed Runemon (Warden Rune {Box.Data.trainer}) back; home {home:F0}");
            return "Your own inventory and party are back. "
                + (started ? "Teleporting home." : $"Teleport did not start: goto {home.x:F0} {home.z:F0}");
        }

        private static void Say(Terminal.ConsoleEventArgs args, string text)
        {
            args.Context.AddString(text);
            // Always prints to the console that ran the command. It also prints to chat when chat
            // exists and is not that same context, so nothing appears twice there.
            if (Chat.instance && args.Context != Chat.instance) Chat.instance.AddString("[Pokeheim] " + text);
        }
    }
}
