using HarmonyLib;
using UnityEngine;

namespace Pokeheim;

// Inventory drag-and-drop for the bag.

// Drop a dragged rune onto the worn belt: file it in the bag.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
internal static class DropIntoBagPatch
{
    private static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragGo = AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
    private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");

    /// <summary>
    /// Runs only when something is being dragged onto a worn belt, the dragged item is a rune still
    /// in its source inventory, and a local player exists; anything else falls through to the
    /// game's own drop handling.
    /// </summary>
    private static bool Prefix(InventoryGui __instance, ItemDrop.ItemData item)
    {
        var dragItem = DragItem(__instance);
        var dragInventory = DragInventory(__instance);
        var player = Player.m_localPlayer;
        if (!DragGo(__instance) || !Belt.IsBelt(item) || !Belt.IsWorn(item) || !Bag.IsRune(dragItem)
            || dragInventory == null || !dragInventory.ContainsItem(dragItem) || !player) return true;
        // Unequip first so the rune is not left equipped while it moves into the bag.
        player.UnequipItem(dragItem);
        var msg = Bag.PutAnywhere(dragItem, dragInventory);
        // The ghost is a snapshot the game won't drop on its own, or you could duplicate by dragging again.
        if (msg == null) AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(__instance, new object[] { null, null, 1 });
        // PutAnywhere returns null on success, else the reason it failed; the drag is kept on
        // failure so the rune can still be dropped elsewhere.
        player.Message(MessageHud.MessageType.Center, msg ?? "Put in your bag.");
        return false;
    }
}

// Bag open: move-click a rune to file it, drop one onto the grid to pick a spot. Only runes, anywhere else.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
internal static class BagLikeChestPatch
{
    private static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragGo = AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
    private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");

    private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
    {
        var player = Player.m_localPlayer;
        // Applies only to the player's own grid while the bag is open; the bag's grid and
        // closed-bag clicks keep the game's behaviour.
        if (!PokeHud.BagOpen || !player || grid != __instance.m_playerGrid) return true;
        if (DragGo(__instance))
        {
            // Dragging out of the bag onto a non-rune would swap that item into the bag, so the
            // drop is refused.
            if (DragInventory(__instance) == Bag.Inv() && item != null && !Bag.IsRune(item))
            {
                player.Message(MessageHud.MessageType.Center, "Only runes go in the bag.");
                return false;
            }
            return true;
        }
        // Plain clicks and empty cells pass through; only a move-click on an item files it.
        if (mod != InventoryGrid.Modifier.Move || item == null) return true;
        if (Bag.IsRune(item))
        {
            player.UnequipItem(item);
            var msg = Bag.PutAnywhere(item, player.GetInventory());
            if (msg != null) player.Message(MessageHud.MessageType.Center, msg);
        }
        else player.Message(MessageHud.MessageType.Center, "Only runes go in the bag.");
        // Non-runes are also swallowed here, so a move-click never sends them anywhere while the
        // bag is open.
        return false;
    }
}
