using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Pokeheim;

[HarmonyPatch]
internal static class MenuInputPatches
{
    /// <summary>
    /// Field refs to private InventoryGui fields, resolved once so each patch reads and writes them
    /// without a per-call lookup.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragGo =
        AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
    private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInv =
        AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");

    // Block everything else while we're open.
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
    private static void NoLookOrAttack(ref bool __result) => __result |= PokeHud.IsOpen || MasterHud.IsOpen;
    /// <summary>
    /// ANDed in, so the player's own input is only reported while neither of our menus is open.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Player), "TakeInput")]
    private static void NoInteract(ref bool __result) => __result &= !PokeHud.IsOpen && !MasterHud.IsOpen;

    // Keep a dragged bag item on top of our menus.
    [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
    private static void DragOnTop(InventoryGui __instance)
    {
        var go = DragGo(__instance);
        // Without the front GUI layer there is nowhere to lift the item to, and with the inventory
        // hidden there is no drag to show.
        if (!go || !GUIManager.CustomGUIFront || !InventoryGui.IsVisible()) return;
        // Keeping world position leaves the item where it is on screen; the last sibling draws
        // over everything else in that layer.
        go.transform.SetParent(GUIManager.CustomGUIFront.transform, true);
        go.transform.SetAsLastSibling();
    }

    // While the drag tab is open, let the container update see the player's inventory instead of the Bag.
    [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    private static void KeepBagDrag(InventoryGui __instance, ref Inventory __state)
    {
        var bag = Bag.Inv();
        // Only a drag that started in the Bag is swapped; any other drag passes through untouched.
        if (!PokeHud.DragTabOpen || bag == null || DragInv(__instance) != bag) return;
        if (!Player.m_localPlayer) return;
        // __state hands the Bag to the postfix; when this prefix returns early it stays null and
        // the postfix restores nothing.
        __state = bag;
        DragInv(__instance) = Player.m_localPlayer.GetInventory();
    }
    [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    private static void KeepBagDragDone(InventoryGui __instance, Inventory __state)
    {
        // Put the Bag back only if the prefix swapped it out, and not when the update has since
        // cleared the drag.
        if (__state != null && DragInv(__instance) != null) DragInv(__instance) = __state;
    }

    // Our tabs take the mouse; keep the cursor visible so Left/Right act on what's pointed at.
    [HarmonyPostfix, HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    private static void FreeCursor()
    {
        // Outside our menus the vanilla mouse capture is left as it was.
        if (!PokeHud.IsOpen && !MasterHud.IsOpen) return;
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }
}

/// <summary>Clickable control: left engages, right dismisses.</summary>
public class Clicks : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>Grow on hover so the pick follows the cursor; party sockets hold still.</summary>
    public bool Grow = true;
    public System.Action Left, Right;
    public void OnPointerClick(PointerEventData e)
    {
        // Releasing a drag also raises a click; ignore it, so ending a rearrange doesn't bench or
        // engage.
        if (e.dragging) return;
        if (e.button == PointerEventData.InputButton.Left) Left?.Invoke();
        else if (e.button == PointerEventData.InputButton.Right) Right?.Invoke();
    }
    public void OnPointerEnter(PointerEventData e) { if (Grow) transform.localScale = Vector3.one * 1.06f; }
    public void OnPointerExit(PointerEventData e) { if (Grow) transform.localScale = Vector3.one; }
}

/// <summary>A party socket: click to bench, drag to rearrange.</summary>
public class SocketClicks : Clicks, IBeginDragHandler, IDragHandler
{
    public System.Action Drag;
    public void OnBeginDrag(PointerEventData e)
    {
        // Only a left-button drag starts a rearrange.
        if (e.button == PointerEventData.InputButton.Left) Drag?.Invoke();
    }
    public void OnDrag(PointerEventData e) { } // needed so OnBeginDrag fires
}
