using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Pokeheim;

// The Rune Belt and its sockets: numbered party sockets for bound runes and one Warden socket (caps the party level).
internal static class Belt
{
    public const string WornKey = "ph_worn";

    public static void Build()
    {
        var def = GameData.Items.belt;
        var belt = new CustomItem("PH_Belt", def.basePrefab, new ItemConfig
        {
            Name = def.name,
            Description = "Gives the wearer the power to harness Runemon.",
            CraftingStation = def.station,
            Amount = def.amount,
            Requirements = Items.Reqs(def.cost),
            Icon = ItemIcons.Item("belt"),
        });
        var shared = belt.ItemDrop.m_itemData.m_shared;
        // Consumable makes right-click reach Player.ConsumeItem, where WearGearPatch turns use
        // into wear and take-off.
        shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        // No equip status effect: being worn is tracked only by the ph_worn custom data key.
        shared.m_equipStatusEffect = null;
        // One belt per stack, so each keeps its own worn marker.
        shared.m_maxStackSize = 1;
        shared.m_value = 0;
        // The belt model on the ground, its icon only as a fallback.
        if (!Models.ItemVisual(belt.ItemDrop.gameObject, "belt"))
        {
            var beltIcon = ItemIcons.Item("belt");
            if (beltIcon != null) GroundIcon.Add(belt.ItemDrop.gameObject, beltIcon, 0.4f);
        }
        ItemManager.Instance.AddItem(belt);
        // Trainer runes: a different icon each tier, and an Amber drop placeholder for each one's model.
        foreach (var t in GameData.Items.trainerRunes.runes)
        {
            var icon = ItemIcons.TrainerRune(t.tier);
            var rune = new CustomItem(GameData.TrainerRuneId(t.tier), "Amber", new ItemConfig
            {
                Name = t.name,
                Icon = icon,
                Description = $"Dropped by a mighty foe. In your belt's Warden socket, your party can grow to Lv {t.cap}.",
            });
            // The runes reuse the Amber prefab; its model is replaced by the tier model, or by one
            // built from the icon if none exists.
            if (!Models.ItemVisual(rune.ItemDrop.gameObject, $"trainer_{t.tier}")) RuneModel.ApplyTrainer(rune.ItemDrop.gameObject, icon);
            var runeShared = rune.ItemDrop.m_itemData.m_shared;
            runeShared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            runeShared.m_maxStackSize = 1;
            runeShared.m_value = 0;
            ItemManager.Instance.AddItem(rune);
        }
        BuildBand();
        Jotunn.Logger.LogInfo($"[Pokeheim] built PH_Belt, {GameData.Items.trainerRunes.runes.Count} Warden Runes");
    }

    // The Mega Band, which Mega Evolution needed while it was a belt feature.
    private static void BuildBand()
    {
        var silver = PrefabManager.Instance.GetPrefab("SilverNecklace")?.GetComponent<ItemDrop>();
        var icon = silver ? ItemIcons.Tinted(silver.m_itemData.GetIcon(), BandTint) : null;
        var band = new CustomItem("PH_MegaBand", "SilverNecklace", new ItemConfig
        {
            Name = "Old Mega Band",
            Description = "No longer needed: a Runemon holding its Mega Stone can Mega Evolve on its own.",
            Icon = icon,
        });
        foreach (var r in band.ItemDrop.GetComponentsInChildren<Renderer>(true))
            r.sharedMaterials = Array.ConvertAll(r.sharedMaterials, m =>
            {
                if (!m) return m;
                // Copy each material before tinting; changing the shared one would recolour every
                // object using it.
                var s = new Material(m);
                // Multiplies per channel, e.g. white (1,1,1) becomes (0.75,0.55,1).
                s.color *= BandTint;
                return s;
            });
        var shared = band.ItemDrop.m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        shared.m_maxStackSize = 1;
        shared.m_value = 0;
        ItemManager.Instance.AddItem(band);
    }

    public static bool IsWorn(ItemDrop.ItemData item) => item != null && item.m_customData.ContainsKey(WornKey);
    public static bool IsBelt(ItemDrop.ItemData item) => item?.m_dropPrefab?.name == "PH_Belt";
    public static bool IsGear(ItemDrop.ItemData item) => IsBelt(item);

    public static bool Worn()
    {
        var player = Player.m_localPlayer;
        // True if any belt in the local inventory carries the worn marker; false with no local
        // player.
        return player && player.GetInventory().GetAllItems().Exists(i => i.m_dropPrefab?.name == "PH_Belt" && IsWorn(i));
    }

    public static string LockedText => "Wear a Rune Belt (right-click it) to use your sockets.";
    /// <summary>
    /// Tier 0 means an empty Warden socket, also used when no box data is loaded.
    /// </summary>
    public static int LevelCap => GameData.LevelCap(Box.Data?.trainer ?? 0);

    // Put a rune from the inventory into a numbered socket. Returns null if it went in, else why not.
    public static string SocketRune(int slot, ItemDrop.ItemData item, Inventory from)
    {
        if (!Worn()) return LockedText;
        var rune = BoundRune.MonOf(item);
        if (rune?.Def == null) return "Only a bound rune (one with a Runemon) fits a party socket.";
        if (Mega.IsSpecial(rune.Def))
        {
            // Only one special Runemon may be socketed; the one already in this slot is passed so
            // that replacing it is allowed.
            var other = Mega.OtherSpecial(rune, Box.InSocket(slot));
            if (other != null) return Mega.OnlyOne(other);
        }
        // The rune leaves the inventory before the old occupant comes out, freeing a cell for it.
        from.RemoveItem(item);
        if (Box.InSocket(slot) != null) TakeOut(slot);
        // Fills in the biome only when unset, so a previously stored biome stays.
        rune.rune ??= GameData.BoundRune(item.m_dropPrefab.name)?.biome;
        Box.Socket(slot, rune);
        SocketSound();
        Evolution.OnSocketed(rune);
        return null;
    }

    // Pull the Runemon out of a socket into the inventory. Null, and left socketed, if the socket is empty or the inventory full.
    public static ItemDrop.ItemData TakeOut(int slot)
    {
        var mon = Box.InSocket(slot);
        var player = Player.m_localPlayer;
        // Needs room for the rune; otherwise nothing changes and the Runemon stays socketed.
        if (mon == null || !player || !BoundRune.Room(player, null)) return null;
        // A Runemon that is out is recalled before it leaves the party.
        if (Party.IsOut(mon)) Party.Toggle(mon);
        Party.MirrorAll();
        Box.Unsocket(slot, mon);
        // Unknown biomes fall back to the first rune definition.
        var def = GameData.Items.runes.Find(r => r.biome == mon.rune) ?? GameData.Items.runes[0];
        return BoundRune.Give(player, def, mon);
    }

    public static string SocketTrainer(ItemDrop.ItemData item, Inventory from)
    {
        if (!Worn()) return LockedText;
        var rune = GameData.TrainerRune(item.m_dropPrefab?.name ?? "");
        if (rune == null) return "Only a Warden Rune fits the Warden socket.";
        // Removed first so TakeOutTrainer has a free cell for the old rune.
        from.RemoveItem(item);      // a new one replaces any old one in the socket
        // If the inventory is full, the old rune is not returned and the new tier overwrites it.
        TakeOutTrainer();
        Box.Data.trainer = rune.tier;
        Box.Save();
        SocketSound();
        Jotunn.Logger.LogInfo($"[Pokeheim] Warden socket: {rune.name} (level cap {rune.cap})");
        return null;
    }

    // Pull the Warden Rune out of its socket. Null, and left socketed, if the inventory is full.
    public static ItemDrop.ItemData TakeOutTrainer()
    {
        var player = Player.m_localPlayer;
        var tier = Box.Data?.trainer ?? 0;
        // Zero tier means nothing is socketed.
        if (tier == 0 || !player || !BoundRune.Room(player, null)) return null;
        Box.Data.trainer = 0;
        Box.Save();
        Jotunn.Logger.LogInfo($"[Pokeheim] Warden socket emptied (Warden Rune {tier})");
        var prefab = ObjectDB.instance.GetItemPrefab(GameData.TrainerRuneId(tier));
        // Clone of the prefab's data so the prefab itself is never changed.
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = 1;
        // Falls back to dropping the rune if it can't be added.
        return BoundRune.AddOrDrop(player, item);
    }

    private static void SocketSound()
    {
        var player = Player.m_localPlayer;
        if (player) Fx.Play(Fx.Socket, player.GetCenterPoint());
    }

    private static readonly Color BandTint = new Color(0.75f, 0.55f, 1f);
}

// Using a belt (right-click) puts it on; using it again takes it off. It is never used up.
// Unworn, its sockets and its bag go dark.
[HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
internal static class WearGearPatch
{
    private static bool Prefix(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
    {
        // Only the local player's belts; other items and players use the game's consumption.
        if (!Belt.IsGear(item) || __instance != Player.m_localPlayer) return true;
        var name = item.m_dropPrefab.name;
        var wornNow = !Belt.IsWorn(item);
        // Clears the marker on every belt of this prefab, so at most one is ever worn.
        foreach (var i in inventory.GetAllItems())
            if (i.m_dropPrefab?.name == name) i.m_customData.Remove(Belt.WornKey);
        if (wornNow) item.m_customData[Belt.WornKey] = "1";     // wear exactly one: the one you used
        __instance.m_equipEffects.Create(__instance.transform.position, Quaternion.identity, null, 1f, -1, __instance.GetZDOID());
        __instance.Message(MessageHud.MessageType.Center, wornNow
            ? "Rune Belt worn: your sockets and bag are ready." : "Rune Belt taken off: your sockets and bag are locked.");
        Jotunn.Logger.LogInfo($"[Pokeheim] {name} {(wornNow ? "worn" : "taken off")}");
        // False result and skipped original: the belt is never consumed.
        __result = false;
        return false;
    }
}

// Off at death, so a dropped or stashed belt comes back as just a belt.
[HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
internal static class GearOffAtDeathPatch
{
    private static void Prefix(Player __instance)
    {
        var zs = ZoneSystem.instance;
        // When death keeps equipment or deletes items, the marker is left alone.
        if (__instance != Player.m_localPlayer || !zs || zs.GetGlobalKey(GlobalKeys.DeathKeepEquip) || zs.GetGlobalKey(GlobalKeys.DeathDeleteItems)) return;
        foreach (var item in __instance.GetInventory().GetAllItems())
            if (Belt.IsGear(item) && item.m_customData.Remove(Belt.WornKey))
                Jotunn.Logger.LogInfo($"[Pokeheim] died: {item.m_dropPrefab.name} taken off");
    }
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
internal static class GearTooltipPatch
{
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        if (Belt.IsGear(item)) __result += Belt.IsWorn(item) ? "\n\n<color=#5DCAA5>Worn</color>" : "\n\n<color=#B8A88A>Not worn (right-click to wear)</color>";
    }
}

// The equipped look: the worn belt's icon gets the green equipped border, as Valheim marks worn gear.
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
internal static class WornLookPatch
{
    private static readonly AccessTools.FieldRef<InventoryGrid, Inventory> Inv = AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");
    private static readonly MethodInfo GetElement = AccessTools.Method(typeof(InventoryGrid), "GetElement");

    private static void Postfix(InventoryGrid __instance, Player player)
    {
        // Only the player's own grid is marked; chests and the bag are skipped.
        if (!player || Inv(__instance) != player.GetInventory()) return;
        foreach (var item in Inv(__instance).GetAllItems())
        {
            if (!Belt.IsGear(item) || !Belt.IsWorn(item)) continue;
            // Elements are looked up by grid position with the inventory width; a missing element
            // is skipped.
            if (GetElement.Invoke(__instance, new object[] { item.m_gridPos.x, item.m_gridPos.y, Inv(__instance).GetWidth() }) is InventoryElement e)
                e.m_equiped.enabled = true;
        }
    }
}
