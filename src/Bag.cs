using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace Pokeheim
{
    [System.Serializable]
    public class BagEntry
    {
        public string prefab;
        public int stack = 1;
        public Dictionary<string, string> data = new Dictionary<string, string>();
    }

    // The rune bag: 48 slots in 8 columns, kept in the box data and shown as an
    // Inventory. The old bag item only exists to carry its contents over.
    internal static class Bag
    {
        /// <summary>
        /// Built disabled, so it cannot be crafted; it exists so saved items still resolve.
        /// </summary>
        public const string Id = "PH_RuneBag"; // the old bag: gone, still here to bring inventories over
        public const string ContentsKey = "ph_bag"; // the old bag item's data key for its contents
        public const int Slots = 48;
        public static int Version;
        public const int Cols = 8;
        static Inventory _inv;
        static object _invBox;

        public static void Build()
        {
            BeltDef def = GameData.Items.bag;
            CustomItem bag = new CustomItem(Id, def.basePrefab, new ItemConfig { Name = def.name,
                Description = "An old bag. Keep it in your inventory and its runes move into the bag in your Runemons menu (P).",
                Enabled = false, Icon = ItemIcons.Item("bag") });
            var shared = bag.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_food = shared.m_foodStamina = shared.m_foodEitr = 0;
            shared.m_consumeStatusEffect = null;
            // One per slot keeps each old bag's contents in a single item's data.
            shared.m_maxStackSize = 1;
            shared.m_value = 0;
            if (ItemIcons.Item("bag") is Sprite bagIcon) GroundIcon.Add(bag.ItemDrop.gameObject, bagIcon, 0.4f);
            ItemManager.Instance.AddItem(bag);
            Jotunn.Logger.LogInfo("[Pokeheim] built PH_RuneBag (old bag, migration only)");
        }

        public static bool IsOldBag(ItemDrop.ItemData item) => item?.m_dropPrefab?.name == Id;
        public static bool IsRune(ItemDrop.ItemData item)
        {
            string p = item?.m_dropPrefab?.name ?? "";
            return GameData.Rune(p) != null || GameData.BoundRune(p) != null;
        }

        public static BagEntry[] Read()
        {
            BoxData box = Box.Data;
            if (box == null) return null;
            // Missing or wrong-length data is resized to 48 slots, keeping what fits and padding
            // with null.
            if (box.bag == null || box.bag.Length != Slots) System.Array.Resize(ref box.bag, Slots);
            return box.bag;
        }

        static void Write()
        {
            // Bumping Version makes Inv rebuild its cached Inventory on the next call.
            Version++;
            Box.Save();
        }

        // The pouch as a 48-slot Inventory (8 x 6 grid), rebuilt when the data changed.
        public static Inventory Inv()
        {
            BagEntry[] entries = Read();
            if (entries == null) return null;
            // The cache is reused only while neither the data version nor the box object changed.
            if (_inv != null && _invVersion == Version && ReferenceEquals(_invBox, Box.Data)) return _inv;
            // 8 columns by 48 / 8 = 6 rows; slot i sits at (i % 8, i / 8), e.g. slot 13 at (5, 1).
            Inventory inv = new Inventory("Bag", null, Cols, Slots / Cols);
            for (int i = 0; i < Slots; i++)
            {
                BagEntry e = entries[i];
                GameObject go = e != null ? ObjectDB.instance.GetItemPrefab(e.prefab) : null;
                // Entries whose prefab no longer exists are left out of the grid.
                if (!go) continue;
                ItemDrop.ItemData it = go.GetComponent<ItemDrop>().m_itemData.Clone();
                it.m_dropPrefab = go;
                it.m_stack = e.stack;
                it.m_customData = new Dictionary<string, string>(e.data ?? new Dictionary<string, string>());
                it.m_gridPos = new Vector2i(i % Cols, i / Cols);
                inv.GetAllItems().Add(it); // bypass AddItem: no stack-merge limits when loading
            }
            // Edits made through the screen flow back into the box data.
            inv.m_onChanged = () => FromInv(inv);
            _inv = inv;
            _invVersion = Version;
            _invBox = Box.Data;
            return inv;
        }

        // The vanilla inventory screen edits the Inventory directly: move, drop back onto the
        // grid. Mirror the whole grid on change, save once.
        static void FromInv(Inventory inv)
        {
            BagEntry[] entries;
            // Changes from a stale Inventory object are ignored, so they cannot overwrite newer
            // data.
            if (!ReferenceEquals(inv, _inv) || (entries = Read()) == null) return;
            int count = 0;
            for (int i = 0; i < Slots; i++)
            {
                ItemDrop.ItemData it = inv.GetItemAt(i % Cols, i / Cols);
                entries[i] = it == null ? null : new BagEntry
                {
                    prefab = it.m_dropPrefab.name, stack = it.m_stack,
                    data = new Dictionary<string, string>(it.m_customData),
                };
                if (it != null) count++;
            }
            Write();
            // The grid already matches the data, so the cache stays valid instead of being
            // rebuilt.
            _invVersion = Version;
            Jotunn.Logger.LogInfo($"[Pokeheim] bag changed in the inventory screen: {count} slots filled");
        }

        // Puts one rune stack into a slot. Returns null when it moved, else the reason.
        public static string Put(int slot, ItemDrop.ItemData item, Inventory from)
        {
            if (!Belt.Worn()) return Belt.LockedText;
            if (!IsRune(item)) return "Only runes go in the bag.";
            BagEntry[] entries = Read();
            // No range check: slot must be 0–47.
            BagEntry e = entries[slot];
            string prefab = item.m_dropPrefab.name;
            if (e != null && (e.prefab != prefab || BoundRune.Is(item))) return "That slot is taken."; // bound runes stand alone
            int room = item.m_shared.m_maxStackSize - (e?.stack ?? 0);
            // An empty slot takes the whole stack even past the stack limit; a partial slot takes
            // only its room, e.g. max 50, holding 45, offering 10 moves 5.
            int move = e == null ? item.m_stack : Mathf.Min(item.m_stack, room);
            if (move <= 0) return "That stack is full.";
            // A new slot copies the custom data of the incoming stack; merged stacks keep the
            // slot's data.
            if (e == null) entries[slot] = e = new BagEntry { prefab = prefab, stack = 0, data = new Dictionary<string, string>(item.m_customData) };
            e.stack += move;
            from.RemoveItem(item, move); // partial move when the bag slot had room for less
            Write();
            Jotunn.Logger.LogInfo($"[Pokeheim] bag slot {slot + 1} + {move} {prefab}");
            return null;
        }

        // Put into whatever slot fits.
        public static string PutAnywhere(ItemDrop.ItemData item, Inventory from)
        {
            if (!Belt.Worn()) return Belt.LockedText;
            if (!IsRune(item)) return "Only runes go in the bag.";
            int slot = FitSlot(item);
            return slot < 0 ? "The bag is full." : Put(slot, item, from);
        }

        // Where a rune goes: a stack of the same rune with room left, else the first free slot.
        // Bound runes always take a free slot.
        static int FitSlot(ItemDrop.ItemData item)
        {
            BagEntry[] entries = Read();
            string prefab = item.m_dropPrefab.name;
            int[] open = Enumerable.Range(0, Slots).Select(i => new { i, e = entries[i] }).Where(l => l.e != null && l.e.prefab == prefab && l.e.stack < item.m_shared.m_maxStackSize).Select(l => l.i).ToArray();
            // Bound runes never merge, so only an empty slot qualifies.
            if (BoundRune.Is(item)) open = new int[0];
            // -1 when no stack has room and no slot is empty.
            return open.Length == 0 ? System.Array.FindIndex(entries, e => e == null) : open[0];
        }

        // Puts a whole stack into the bag without touching any inventory; false when it does not fit.
        public static bool Stash(ItemDrop.ItemData item)
        {
            if (!Belt.Worn() || !IsRune(item)) return false;
            int slot = FitSlot(item);
            if (slot < 0) return false;
            BagEntry[] entries = Read();
            // Merging adds the whole stack without a cap, so a slot can go past the stack limit.
            if (entries[slot] == null) entries[slot] = new BagEntry { prefab = item.m_dropPrefab.name, stack = item.m_stack, data = new Dictionary<string, string>(item.m_customData) }; else entries[slot].stack += item.m_stack;
            Write();
            Jotunn.Logger.LogInfo($"[Pokeheim] inventory full: {item.m_dropPrefab.name} went into bag slot {slot + 1}");
            return true;
        }

        // One slot's stack out of the bag, to the local player.
        public static ItemDrop.ItemData Take(int slot)
        {
            Player player = Player.m_localPlayer;
            if (!Belt.Worn()) return null;
            BagEntry[] entries = Read();
            BagEntry e = entries[slot];
            GameObject go = e != null ? ObjectDB.instance.GetItemPrefab(e.prefab) : null;
            if (!player || !go) return null;
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go;
            item.m_stack = e.stack;
            item.m_customData = new Dictionary<string, string>(e.data ?? new Dictionary<string, string>());
            // Checked before clearing the slot, so a refused take leaves the bag unchanged.
            if (!BoundRune.Room(player, item)) return null; // no room: nothing comes out
            entries[slot] = null;
            Write();
            Jotunn.Logger.LogInfo($"[Pokeheim] bag slot {slot + 1} - {e.stack} {e.prefab}");
            return BoundRune.AddOrDrop(player, item);
        }

        // The old bag's contents into the bag; the old item goes once nothing is left in it.
        public static void Migrate(Player player)
        {
            Inventory inv = player.GetInventory();
            foreach (ItemDrop.ItemData bag in inv.GetAllItems().FindAll(IsOldBag))
            {
                BagEntry[] old = null;
                // An old bag without the contents key reads as empty and is removed with nothing
                // moved.
                if (bag.m_customData.TryGetValue(ContentsKey, out string raw))
                {
                    try { old = Newtonsoft.Json.JsonConvert.DeserializeObject<BagEntry[]>(raw); }
                    catch (System.Exception ex) { Jotunn.Logger.LogError("[Pokeheim] old rune bag unreadable, left as is: " + ex.Message); continue; }
                }
                int moved = 0, stuck = 0;
                BagEntry[] entries = Read();
                for (int i = 0; old != null && i < old.Length; i++)
                {
                    BagEntry e = old[i];
                    if (e == null) continue;
                    GameObject go = ObjectDB.instance.GetItemPrefab(e.prefab);
                    // Unknown prefab: the entry stays with the old bag.
                    if (!go) { stuck++; continue; } // unknown prefab: stays with the bag

                    ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
                    item.m_dropPrefab = go;
                    item.m_stack = e.stack;
                    item.m_customData = new Dictionary<string, string>(e.data ?? new Dictionary<string, string>());
                    int slot = FitSlot(item);
                    if (slot < 0) { stuck++; continue; }
                    if (entries[slot] == null) entries[slot] = new BagEntry { prefab = e.prefab, stack = e.stack, data = e.data ?? new Dictionary<string, string>() };
                    else
                    {
                        // A stack takes what its room allows; the rest of the entry looks for the
                        // next slot, and stays with the old bag when there is none.
                        int room = item.m_shared.m_maxStackSize - entries[slot].stack;
                        if (e.stack > room) { entries[slot].stack += room; e.stack -= room; moved++; i--; continue; }
                        entries[slot].stack += e.stack;
                    }
                    // Moved entries are nulled so only the remainder is written back when the old
                    // bag stays.
                    old[i] = null;
                    moved++;
                }
                // Saving happens once per old bag, not per entry.
                if (moved > 0) Write();
                if (stuck == 0)
                {
                    inv.RemoveItem(bag);
                    Jotunn.Logger.LogInfo($"[Pokeheim] old Rune Bag: {moved} slots moved into the bag, item removed");
                }
                else
                {
                    bag.m_customData[ContentsKey] = Newtonsoft.Json.JsonConvert.SerializeObject(old);
                    Jotunn.Logger.LogInfo($"[Pokeheim] old Rune Bag: {moved} slots moved, {stuck} left in it (bag full)");
                }
            }
        }
        /// <summary>
        /// Starts below Version's initial 0, so the first Inv call always builds.
        /// </summary>
        static int _invVersion = -1;
    }
}
