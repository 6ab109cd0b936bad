/*
 * A Harmony postfix on EnemyHud.UpdateHuds reads the game's private m_huds dictionary by
 * reflection and, for each bar whose key is a wild Runemon, shows a small box under that bar's GUI
 * with the catch percent for one rune. The box is created once per bar by Build, found again by
 * its name on later calls, and from then on only switched on or off and refreshed: text, color,
 * icon and position. Bars of any other creature have their box hidden, not destroyed.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Pokeheim
{
    // The catch chance right of a wild Runemon's name on its health bar, for the held rune (else the first one), with the rune's icon and a color by chance.
    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
    internal static class CatchHud
    {
        private const string Name = "PH_catch";
        private static readonly FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
        /// <summary>
        /// Filled from the first non-null entry seen and reused for every later entry and call.
        /// </summary>
        private static FieldInfo _gui, _name;

        private static void Postfix(EnemyHud __instance)
        {
            // If the field was not found or holds no dictionary, nothing is drawn this call.
            if (Huds?.GetValue(__instance) is not IDictionary huds) return;
            // Picked once per call, so every bar in the same frame shows chances for the same
            // rune.
            RuneDef rune = Items.HeldRune() ?? GameData.Items.runes[0];                                        // the held rune, else the first one
            Sprite icon = ItemIcons.Rune(rune.biome, false);
            foreach (DictionaryEntry e in huds)
            {
                if (e.Value == null) continue;
                _gui  ??= AccessTools.Field(e.Value.GetType(), "m_gui");
                _name ??= AccessTools.Field(e.Value.GetType(), "m_name");
                if (_gui.GetValue(e.Value) is not GameObject gui || _name.GetValue(e.Value) is not TextMeshProUGUI name) continue;
                PokeCreature pc = PokeCreature.Of(e.Key as Character);
                // Looked up by name, so a box built on an earlier frame is reused instead of a
                // second one being added.
                Transform box = gui.transform.Find(Name);
                bool show = pc && pc.IsWild && pc.Mon?.Def != null;
                if (!show)
                {                                                              // not a wild Runemon: hide the box
                    if (box) box.gameObject.SetActive(false);
                    continue;
                }
                // Only when the bar has no box yet; Build is never called twice for the same GUI.
                if (!box) box = Build(gui.transform, name);
                box.gameObject.SetActive(true);
                float pct = pc.CatchChance(rune);
                TextMeshProUGUI txt = box.GetComponentInChildren<TextMeshProUGUI>(true);
                txt.text = Regions.Pct(pct) ?? "";
                // Thresholds on the chance: 0 or less is gray, under 0.2 red, under 0.5 yellow,
                // otherwise green; a chance of 0.35 shows yellow.
                txt.color = pct <= 0f ? new Color(0.7f, 0.7f, 0.7f) : pct < 0.2f ? new Color(1f, 0.4f, 0.35f) : pct < 0.5f ? new Color(1f, 0.85f, 0.3f) : new Color(0.45f, 1f, 0.45f);
                box.GetComponentInChildren<Image>(true).sprite = icon;
                // Half the name's preferred width plus a 6-unit gap, measured from the name's
                // anchored position; a name 120 units wide puts the box's left edge 66 units to
                // the right.
                RectTransform nr = name.rectTransform;                         // right of the name
                ((RectTransform)box).anchoredPosition = nr.anchoredPosition + new Vector2(name.preferredWidth * 0.5f + 6f, 0f);
            }
        }

        // Built off the bar's own name: its font and fontSize.
        private static Transform Build(Transform gui, TextMeshProUGUI name)
        {
            // A 70x20 box holding a 16x16 icon at its left edge and a 50x20 text starting at x 19,
            // leaving a 3-unit gap after the icon.
            var box = new GameObject(Name, typeof(RectTransform));
            var rt = (RectTransform)box.transform;
            rt.SetParent(gui, false);
            // Sharing the anchor lets the offset added to the name's anchoredPosition in Postfix
            // land in the same space.
            rt.anchorMin = rt.anchorMax = name.rectTransform.anchorMin;       // anchored like the name
            // A left-middle pivot makes the computed position the box's left edge, so longer text
            // grows to the right.
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(70f, 20f);
            var ball = new GameObject("Ball", typeof(RectTransform), typeof(Image));
            var br = (RectTransform)ball.transform;
            br.SetParent(rt, false);
            br.anchorMin = br.anchorMax = br.pivot = new Vector2(0f, 0.5f);
            br.sizeDelta = new Vector2(16f, 16f);
            ball.GetComponent<Image>().raycastTarget = false;
            // The text child starts inactive and is switched on once it is set up.
            var pct = new GameObject("Pct", typeof(RectTransform));
            pct.SetActive(false);
            pct.AddComponent<TextMeshProUGUI>();
            var pr = (RectTransform)pct.transform;
            pr.SetParent(rt, false);
            pr.anchorMin = pr.anchorMax = pr.pivot = new Vector2(0f, 0.5f);
            pr.anchoredPosition = new Vector2(19f, 0f);
            pr.sizeDelta = new Vector2(50f, 20f);
            var tmp = pct.GetComponent<TextMeshProUGUI>();
            tmp.font = name.font;
            // The percent uses the bar's own font at 85% of the name's size.
            tmp.fontSize = name.fontSize * 0.85f;
            tmp.alignment = TextAlignmentOptions.Left;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.raycastTarget = false;
            pct.SetActive(true);
            return rt;
        }
    }
}
