using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Pokeheim;

/// <summary>
/// Prepares the party overlay for the player's inventory, the bag and an open container
/// when the inventory shows.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
internal static class BoundRunePicturePrepare
{
    /// <summary>
    /// The bag and player inventory are prepared each time the inventory opens; the container only
    /// when one is open.
    /// </summary>
    private static void Postfix(Container container)
    {
        PartyOverlay.Prepare(Player.m_localPlayer?.GetInventory());
        PartyOverlay.Prepare(Bag.Inv());
        if (container)
        {
            PartyOverlay.Prepare(container.GetInventory());
        }
    }
}

/// <summary>
/// The Pokémon's picture to the right of the linked text in a bound rune's tooltip.
/// </summary>
[HarmonyPatch(typeof(UITooltip), "LateUpdate")]
internal static class BoundRunePicturePatch
{
    private const float Lines = 1.6f;
    private const float Gap = 6f;

    private static readonly AccessTools.FieldRef<GameObject> Tooltip =
        AccessTools.StaticFieldRefAccess<GameObject>(AccessTools.Field(typeof(UITooltip), "m_tooltip"));

    private static readonly AccessTools.FieldRef<UITooltip?> Current =
        AccessTools.StaticFieldRefAccess<UITooltip?>(AccessTools.Field(typeof(UITooltip), "m_current"));

    /// <summary>
    /// The last tooltip, text and tooltip card a picture was placed for, so LateUpdate does the
    /// layout only once for each change.
    /// </summary>
    private static UITooltip? _placedFor;
    private static string? _placedText;
    private static GameObject? _placedOn;

    private static void Postfix(UITooltip __instance)
    {
        var tooltip = Tooltip();
        // Only the tooltip currently shown does work; other UITooltip instances also run
        // LateUpdate.
        if (Current() != __instance || !tooltip || !tooltip.activeSelf || tooltip.transform.childCount == 0)
        {
            return;
        }

        // Only when the hovered tooltip, its text or the card built for it changed.
        if (ReferenceEquals(_placedFor, __instance) && _placedText == __instance.m_text && ReferenceEquals(_placedOn, tooltip))
        {
            return;
        }

        _placedFor = __instance;
        _placedText = __instance.m_text;
        _placedOn = tooltip;

        var card = (RectTransform)tooltip.transform.GetChild(0);
        var image = card.GetComponentsInChildren<Image>(true)
            .FirstOrDefault(i => i.name == "PokeheimPicture");

        // The species id is read from the raw tooltip text, between the marker and the closing
        // quote of the link attribute.
        var marker = __instance.m_text?.IndexOf(BoundRuneTooltipPatch.Marker) ?? -1;
        SpeciesDef? def = null;
        if (marker >= 0)
        {
            // The id ends at the quote that closes the link tag.
            var from = marker + BoundRuneTooltipPatch.Marker.Length;
            var quote = __instance.m_text.IndexOf('"', from);
            // An empty id leaves def null, which hides the picture below.
            if (quote > from)
            {
                GameData.Species.TryGetValue(__instance.m_text.Substring(from, quote - from), out def);
            }
        }

        // The species' icon.
        var icon = def is not null ? PartyOverlay.IconFor(def) : null;

        // The text that holds the link.
        var text = icon ?
            card.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.text?.Contains(BoundRuneTooltipPatch.Marker) == true) : null;

        // The last character of the first link whose id starts with the marker.
        var found = false;
        TMP_CharacterInfo line = default;
        if (text)
        {
            text.ForceMeshUpdate(true); // Also when inactive, so the link table is current.
            var info = text.textInfo;
            for (var i = 0; i < info.linkCount && !found; i++)
            {
                var link = info.linkInfo[i];
                if (link.linkTextLength == 0 || !link.GetLinkID().StartsWith(BoundRuneTooltipPatch.Marker))
                {
                    continue;
                }

                // Index of the link's last visible character; linkTextLength is above zero here,
                // so the index is never before the first.
                line = info.characterInfo[link.linkTextfirstCharacterIndex + link.linkTextLength - 1];
                found = true;
            }
        }

        // Without a linked line the picture hides.
        if (!found)
        {
            if (image)
            {
                image.gameObject.SetActive(false);
            }
            
            return;
        }

        // Built once per tooltip card and reused, found again by its name.
        if (!image)
        {
            var go = new GameObject("PokeheimPicture", typeof(RectTransform));
            // Ignored by the layout group so it can be placed by hand without reflowing the
            // tooltip.
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            image = go.AddComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.rectTransform.pivot = new Vector2(0f, 0.5f);
        }

        // Reparented when the text that holds the link differs from the last one.
        if (image.transform.parent != text.transform)
        {
            image.transform.SetParent(text.transform, false);
        }

        // Sized to the line's height, right of its last character and centred on it.
        var height = (line.ascender - line.descender) * Lines;
        image.rectTransform.sizeDelta = new Vector2(height, height);
        image.rectTransform.localPosition = new Vector3(
            line.topRight.x + Gap,
            (line.ascender + line.descender) / 2f,
            0f);
        image.sprite = icon;
        image.gameObject.SetActive(true);
    }
}
