/*
 * After each EnemyHud.UpdateHuds pass, walks the hud's private dictionary of characters to hud
 * objects. For each character that PokeCreature.TypesOf gives types for, it picks the health bar
 * (the friendly one if tamed) and attaches a row of type icons. It does this only once per bar,
 * because the row's fixed name marks a bar as done. The two bar fields are looked up on the first
 * hud object's runtime type and cached for all later entries.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Pokeheim;

/// <summary>A creature's type icons in a small row just left of its health bar.</summary>
[HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
internal static class TypeHud
{
    private const string Name = "PH_types";
    private const float Size = 16f;

    private static readonly FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
    /// <summary>
    /// Filled on first use from the first hud value's type and reused for every entry after that.
    /// </summary>
    private static FieldInfo _fast, _friendly;

    private static void Postfix(EnemyHud __instance)
    {
        var dict = Huds?.GetValue(__instance) as System.Collections.IDictionary;
        if (dict == null) return;
        foreach (System.Collections.DictionaryEntry d in dict)
        {
            if (d.Value == null || !(d.Key is Character ch)) continue;

            var types = PokeCreature.TypesOf(ch);
            if (types == null) continue;

            if (_fast == null) _fast = AccessTools.Field(d.Value.GetType(), "m_healthFast");
            if (_friendly == null) _friendly = AccessTools.Field(d.Value.GetType(), "m_healthFastFriendly");
            var bar = (ch.IsTamed() ? _friendly.GetValue(d.Value) : _fast.GetValue(d.Value)) as GuiBar;
            // A child called Name means this bar already has its row; without this skip a new row
            // would be stacked on every update.
            if (!bar || bar.transform.Find(Name)) continue;

            Build((RectTransform)bar.transform, types);
        }
    }

    private static void Build(RectTransform bar, string[] types)
    {
        var row = new GameObject(Name, typeof(RectTransform));
        var rt = (RectTransform)row.transform;
        rt.SetParent(bar, false);
        rt.anchorMax = rt.anchorMin = new Vector2(0, 0.5f);
        rt.pivot = new Vector2(1, 0.5f);
        rt.anchoredPosition = new Vector2(-4, 0); // right edge just left of the bar
        // Each icon takes Size plus a 2-unit gap, so two types give a 36x16 row, with icons at -18
        // and 0 from its right edge.
        rt.sizeDelta = new Vector2(types.Length * (Size + 2), Size);

        for (int i = 0; i < types.Length; i++)
        {
            var go = new GameObject(types[i], typeof(RectTransform), typeof(Image));
            var icon = (RectTransform)go.transform;
            icon.SetParent(rt, false);
            icon.anchorMax = icon.anchorMin = new Vector2(1, 0.5f);
            icon.pivot = new Vector2(1, 0.5f);
            // Laid out from the row's right edge, the last type rightmost.
            icon.anchoredPosition = new Vector2(-(types.Length - 1 - i) * (Size + 2), 0);
            icon.sizeDelta = new Vector2(Size, Size);
            var img = go.GetComponent<Image>();
            img.sprite = ItemIcons.TypeIcon(types[i]);
            // Icons must not catch pointer events meant for what lies under the hud.
            img.raycastTarget = false;
        }
    }
}
