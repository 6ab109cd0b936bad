using UnityEngine;

namespace Pokeheim;

/// <summary>
/// A bound rune is its biome's rune item with a captured Pokémon in its custom data.
/// </summary>
internal static class BoundRune
{
    /// <summary>
    /// The custom data key under which the Pokémon's JSON is kept; renaming it orphans every
    /// existing bound rune.
    /// </summary>
    public const string MonKey = "ph_mon";
    public const string OtKey = "ph_ot";

    /// <summary>
    /// True only for items whose drop prefab name maps to a bound rune in GameData; a missing
    /// prefab counts as not bound.
    /// </summary>
    public static bool Is(ItemDrop.ItemData? item)
    {
        return item is not null && item.m_dropPrefab && GameData.BoundRune(item.m_dropPrefab.name) is not null;
    }

    /// <summary>The Pokémon inside, or null if unreadable.</summary>
    public static Mon? MonOf(ItemDrop.ItemData? item)
    {
        if (!Is(item) || !item!.m_customData.TryGetValue(MonKey, out var json))
        {
            return null;
        }

        // Any exception from parsing is logged and turns into null, so a damaged rune shows as a
        // plain item instead of breaking the caller.
        try
        {
            var mon = Mon.FromJson(json);
            if (mon is not null && mon.RolledOnRead)
            {
                // Rolled while reading: the result goes back in the data, so it is rolled once.
                item.m_customData[MonKey] = mon.ToJson();
            }

            // The OT is stored beside the data and applied after every read.
            if (mon is not null && item.m_customData.TryGetValue(OtKey, out var ot))
            {
                mon.ot = ot;
            }

            return mon;
        }
        catch (System.Exception e)
        {
            Jotunn.Logger.LogError($"[Pokeheim] bound rune has unreadable data: {e.Message}");
            return null;
        }
    }

    /// <summary>Gives the player a bound rune for a Pokémon. Null if there was no room.</summary>
    public static ItemDrop.ItemData? Give(Player player, RuneDef rune, Mon mon, string? ot = null)
    {
        // Turned back before serialising, so the stored JSON never holds the mega form.
        Mega.TurnBack(mon, "into a rune");
        var prefab = ObjectDB.instance.GetItemPrefab(GameData.BoundRuneId(rune.biome));
        // Cloned so the prefab's shared item data is never changed by the custom data written
        // below.
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = 1;
        item.m_customData[MonKey] = mon.ToJson();
        // The OT name stays with the catch.
        item.m_customData[OtKey] = ot ?? mon.ot ?? player.GetPlayerName();

        // Order of fallbacks: inventory, then bag, then the ground; only the inventory path
        // returns the item.
        if (player.GetInventory().AddItem(item))
        {
            return item;
        }

        if (Bag.Stash(item))
        {
            player.Message(MessageHud.MessageType.TopLeft, $"Inventory full: {mon.Def?.name} went into your bag");
            return null;
        }

        return AddOrDrop(player, item);
    }

    /// <summary>Whether there is room for a catch. Otherwise says to make room first.</summary>
    /// <param name="item">The exact item being added, if known; otherwise any empty slot will do.</param>
    public static bool Room(Player player, ItemDrop.ItemData? item = null)
    {
        var inv = player.GetInventory();
        // With no item given this asks for a fully empty slot, which is stricter than stacking.
        var fits = item is not null ? inv.CanAddItem(item) : inv.HaveEmptySlot();
        if (fits)
        {
            return true;
        }

        player.Message(MessageHud.MessageType.Center, "Inventory full: make room first");
        return false;
    }

    /// <summary>Adds to the inventory, else drops the bound rune at the player's feet. Null if it was dropped.</summary>
    public static ItemDrop.ItemData? AddOrDrop(Player player, ItemDrop.ItemData item)
    {
        if (player.GetInventory().AddItem(item))
        {
            return item;
        }

        // One metre ahead of and one above the player, so the drop does not start inside the body.
        var from = player.transform.position + player.transform.forward + Vector3.up;
        ItemDrop.DropItem(item, 1, from, Quaternion.identity);
        player.Message(MessageHud.MessageType.TopLeft, "Inventory full: it dropped at your feet");
        return null;
    }
}
