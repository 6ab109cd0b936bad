/*
 * Add turns each hit into one line, writes it to the log while Show is on, and keeps it in a
 * static list capped at 15, dropping the oldest first. OnGUI draws that list on every GUI pass
 * while Show is on. Lines are stored even while Show is off, so switching it on shows the latest
 * hits straight away.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pokeheim
{
    // The damage-chain breakdown of Runemon moves: the last 15 hits, in a box at the top left while on (ph_dmglog).
    public class DmgLog : MonoBehaviour
    {
        public static bool Show;
        private static readonly List<string> Lines = new List<string>();
        private GUIStyle _style;

        public static void Add(string who, string move, string target, float baseDamage, float chart, float roll, float cut, float cap, float final)
        {
            // The product before "cap" is recomputed from the four factors, so it is the uncapped
            // value; final is passed in separately.
            string line = $"{who} {move} > {target}: base {baseDamage:0.#} x chart {chart:0.##} x roll {roll:0.00} x cut {cut:0.###} = {baseDamage * chart * roll * cut:0.#}, cap {cap:0.#}, final {final:0.#}";
            if (Show) Jotunn.Logger.LogInfo($"[Pokeheim] dmg {line}");
            Lines.Add(line);
            if (Lines.Count > 15) Lines.RemoveAt(0);
        }

        private void OnGUI()
        {
            if (!Show || Lines.Count == 0) return;
            _style ??= new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, fontSize = 12, wordWrap = false };
            var text = new System.Text.StringBuilder("Runemons damage log (ph_dmglog to hide)");
            foreach (string l in Lines) text.Append('\n').Append(l);
            // Height grows 16 per line plus 18, so 15 lines give 258; width is at most 900 and
            // stays 20 less than the screen.
            GUI.Box(new Rect(10f, 10f, Mathf.Min(Screen.width - 20f, 900f), 18f + 16f * Lines.Count), text.ToString(), _style);
        }
    }
}
