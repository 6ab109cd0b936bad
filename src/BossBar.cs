using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Pokeheim
{
    // One boss bar per boss fight: the other members' bars are hidden, and the one left shows the fight's title and summed health.
    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
    internal static class BossBar
    {
        /// <summary>
        /// The game's private map from character to health bar entry, read through reflection.
        /// </summary>
        private static readonly FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
        /// <summary>
        /// Read from the first entry seen and then cached, which assumes every entry has the same
        /// type.
        /// </summary>
        private static FieldInfo _gui, _name, _fast, _slow;
        /// <summary>
        /// Reused every frame and cleared at the start of each pass, so nothing is allocated per
        /// frame.
        /// </summary>
        private static readonly Dictionary<BossFight, Character> Leaders = new Dictionary<BossFight, Character>();

        private static void Postfix(EnemyHud __instance)
        {
            long t = Perf.Begin();
            Merge(__instance);
            Perf.End("bossbar", t);
        }

        private static void Merge(EnemyHud hud)
        {
            // With no fight going on, the game's bars are left as they are.
            if (BossFight.Count == 0) return;
            if (Huds?.GetValue(hud) is not IDictionary huds) return;
            RemakeAsBossBars(hud, huds);

            // First pass: which boss bar stays, per fight.
            Leaders.Clear();
            // The lowest instance ID wins, so the leader stays the same from frame to frame
            // however the dictionary is ordered. Dead or destroyed members never lead.
            foreach (DictionaryEntry e in huds)
            {
                if (e.Key is not Character ch || !ch || ch.IsDead()) continue;
                BossFight fight = BossFight.Of(ch);
                if (fight == null) continue;
                if (!Leaders.TryGetValue(fight, out Character cur) || ch.GetInstanceID() < cur.GetInstanceID()) Leaders[fight] = ch;   // one per fight
            }
            if (Leaders.Count == 0) return;

            foreach (DictionaryEntry e in huds)
            {
                // Entries with no fight are skipped, so ordinary enemy bars are never touched.
                if (e.Value == null || e.Key is not Character ch || !ch || ch.IsDead()) continue;
                BossFight fight = BossFight.Of(ch);
                if (fight == null) continue;
                System.Type t = e.Value.GetType();
                _gui  ??= AccessTools.Field(t, "m_gui");
                _name ??= AccessTools.Field(t, "m_name");
                _fast ??= AccessTools.Field(t, "m_healthFast");
                _slow ??= AccessTools.Field(t, "m_healthSlow");
                if (_gui.GetValue(e.Value) is not GameObject gui) continue;    // the entry is still being built; next frame
                if (!Leaders.TryGetValue(fight, out Character leader) || ch != leader)
                {                                                              // gui off, still in huds: the game shows neither
                    gui.SetActive(false);
                    continue;
                }
                gui.SetActive(true);   // hidden while another member led
                // The fight's health, as a battle sums it.
                float hp = fight.Health();
                (_name.GetValue(e.Value) as TextMeshProUGUI).text = fight.Group.title ?? "";
                (_fast.GetValue(e.Value) as GuiBar)?.SetValue(hp);
                (_slow.GetValue(e.Value) as GuiBar)?.SetValue(hp);
            }
        }

        // A boss in a fight whose bar was not built from the boss prefab: its bar is dropped so the game builds it again, as a boss bar.
        private static void RemakeAsBossBars(EnemyHud hud, IDictionary huds)
        {
            // With no boss bar prefab to build from, nothing gets rebuilt.
            if (!hud.m_baseHudBoss) return;
            List<Character> remake = null;
            foreach (DictionaryEntry e in huds)
            {
                if (e.Key is not Character ch || !ch || !ch.IsBoss() || !BossFight.IsMember(ch) || e.Value == null) continue;
                _gui ??= AccessTools.Field(e.Value.GetType(), "m_gui");
                // A bar built from the boss prefab is named after it plus "(Clone)"; that name is
                // how a bar is known to be right already.
                if (_gui.GetValue(e.Value) is not GameObject gui || gui.name == hud.m_baseHudBoss.name + "(Clone)") continue;
                remake ??= new List<Character>();
                remake.Add(ch);
            }
            if (remake == null) return;
            // Entries are removed only after the loop ends, since removing them while iterating
            // the dictionary would break the enumeration.
            foreach (Character ch in remake)
            {
                Object.Destroy(_gui.GetValue(huds[ch]) as GameObject);
                huds.Remove(ch);                                                      // built proper next frame
                Jotunn.Logger.LogInfo($"[Pokeheim] boss bar: {ch.name} had a normal health bar, remade as the boss bar");
            }
        }
    }
}
