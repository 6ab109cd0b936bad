using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Pokeheim
{
    /// While the local player is near an active altar fight, that altar's weather is forced
    /// (the first known entry of its `weather` list, else Moder) — and released when the fight
    /// ends. Each client forces it for itself (the vanilla force RPC is master-only and would fight).
    [HarmonyPatch(typeof(EnvMan), "FixedUpdate")]
    internal static class FightWeather
    {
        const float Radius = 80f;
        static readonly AccessTools.FieldRef<EnvMan, string> ForceEnv = AccessTools.FieldRefAccess<EnvMan, string>("m_forceEnv");
        static readonly Dictionary<string, string> Skies = new Dictionary<string, string>();
        /// <summary>
        /// An empty string means this class forces nothing; Release relies on this.
        /// </summary>
        static string _forced = "";
        /// The fight whose weather is currently forced.
        static BossFight _fight;

        static void Prefix(EnvMan __instance)
        {
            var fight = Nearest();
            if (fight == null || WeatherWar.Forcing || Perf.IsOff("event"))
            {
                Release(__instance, fight == null ? "no fight near" : "another sky owns it");
                return;
            }
            string sky = Sky(__instance, fight.Group);
            // An altar with no known weather leaves the current forced sky alone.
            if (sky == "") return;
            string current = ForceEnv(__instance) ?? "";
            // The sky is already in place, so only the bookkeeping is updated and
            // SetForceEnvironment is not called again every frame.
            if (current == sky) { _forced = sky; _fight = fight; return; }
            if (current != "" && current != _forced) Jotunn.Logger.LogInfo($"[Pokeheim] altar: {fight.Group.id} fight weather replaces forced environment '{current}' (set by something else, e.g. an EnvZone)");
            if (_forced != sky || _fight != fight) Jotunn.Logger.LogInfo($"[Pokeheim] altar: {fight.Group.id} fight weather on for the local player: forced environment '{sky}' (fight at {fight.Spot:F0})");
            _forced = sky; _fight = fight;
            __instance.SetForceEnvironment(sky);
        }

        static BossFight Nearest()
        {
            var player = Player.m_localPlayer;
            if (!player) return null;
            BossFight best = null; float bd = Radius;
            foreach (var f in BossFight.All)
            {
                float d = Utils.DistanceXZ(player.transform.position, f.Spot);
                if (d < bd && f.Lead != null) { best = f; bd = d; }
            }
            return best;
        }

        static string Sky(EnvMan env, AltarDef g)
        {
            // The result, including an empty one, is cached per altar id, so the lookup and its
            // log run once for each altar.
            if (Skies.TryGetValue(g.id, out var s)) return s;
            s = WeatherWar.Known(env, g.weather ?? new string[0]);
            if (s == "") s = WeatherWar.Known(env, new[] { "Moder" });
            Skies[g.id] = s;
            if (s == "") Jotunn.Logger.LogWarning($"[Pokeheim] altar: {g.id} fight weather: none of [{string.Join(", ", g.weather ?? new string[0])}] or 'Moder' exist, no weather");
            else Jotunn.Logger.LogInfo($"[Pokeheim] altar: {g.id} fight weather is '{s}' (from [{string.Join(", ", g.weather ?? new string[0])}])");
            return s;
        }

        static void Release(EnvMan env, string why)
        {
            if (_forced == "") return;
            Jotunn.Logger.LogInfo($"[Pokeheim] altar: {_fight?.Group.id} fight weather off for the local player ({why})");
            // The forced sky is cleared only if it is still ours; a sky set by something else
            // after we took over is left alone.
            bool ours = ForceEnv(env) == _forced;
            _forced = ""; _fight = null;
            // Only clean it up while no weather war wants the sky — the war owns it past this
            // point, and its next release cleans up.
            if (ours && !WeatherWar.Forcing) env.SetForceEnvironment("");
        }
    }
}
