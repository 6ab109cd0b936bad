using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Pokeheim;

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
internal static class BoundRuneTooltipPatch
{
    /// <summary>The prefix of the link id; the species id follows it.</summary>
    public const string Marker = "ph_mon:";

    /// <summary>Adds the Pokémon's name, level, types, health and OT below Valheim's tooltip.</summary>
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        var mon = BoundRune.MonOf(item);
        if (mon?.Def is null)
        {
            return;
        }

        // Read directly instead of from mon.ot, so only an OT stored on the item prints.
        item.m_customData.TryGetValue(BoundRune.OtKey, out var ot);

        var status = mon.fainted ? "<color=#E24B4A>Fainted</color>" :
            $"HP {Mathf.CeilToInt(mon.hp)} / {mon.MaxHp}";

        // The link's id is the marker and the species id: the picture is placed by it.
        var link = $"<link=\"{Marker}{mon.Def.id}\">";

        // The weight value, if the tooltip has one, goes inside the link.
        var weight = __result.IndexOf("$item_weight: <color=orange>");
        // The search for the closing tag starts at the weight label, so an earlier </color> is
        // never matched.
        var close = weight < 0 ? -1 : __result.IndexOf("</color>", weight);
        if (close >= 0)
        {
            // The link wraps only the value and its colour tags; the "$item_weight: " label stays
            // outside it.
            var insertAt = weight + "$item_weight: ".Length;
            close += "</color>".Length;
            __result =
                __result.Substring(0, insertAt) + link + __result.Substring(insertAt, close - insertAt) +
                "</link>" + __result.Substring(close);
        }

        // The Pokémon's name in orange, with an empty link in front when there was no weight line.
        var line = $"\n\n" +
            $"{(close < 0 ? link + "</link>" : "")}" +
            $"<color=orange>{mon.Def.name}</color> {mon.GenderMark}  Lv {mon.level}  ({string.Join(" / ", mon.Def.types)})\n{status}";
        __result += line + (string.IsNullOrEmpty(ot) ? "" : $"\nCaught by {ot}");
    }
}
