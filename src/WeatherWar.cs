/*
 * Runs a boss mechanic in which weather alternates between Drought and Rain turns taken from
 * network time. A boss with the Water type sides with Rain, and one with Ground or Fire sides with
 * Drought; on its side's turn it deals more damage and takes none. A group member with role
 * "flight" stays aloft, immune and without moves, until as many members have fallen as there are
 * non-flight members, which starts Air Lock and ends the weather effects for that fight. The
 * lead's instance forces a matching environment on the local client while the player is near the
 * arena, and static fields track which instance holds it so it is released when the fight ends,
 * the lead goes, the player leaves or Air Lock begins.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Extensions;
using UnityEngine;
namespace Pokeheim
{
    internal class WeatherWar : BossMechanic
    {
        private const string DroughtFallback = "Clear";
        private const string RainFallback = "Rain";
        private static readonly string[] DroughtEnvs = { "Ashlands_ashrain", "Ashrain", "Ashlands_CinderRain", "Ashlands_storm", "Darklands_dark" };
        private static readonly string[] RainEnvs = { "ThunderStorm", "Mistlands_thunder", "SwampRain" };
        /// <summary>
        /// A fight stays locked once it gets here, even if its fallen count later changes.
        /// </summary>
        private static readonly HashSet<BossFight> Locked = new HashSet<BossFight>();
        private static readonly string[] ShieldFx = { "fx_StaffShield_Hit" };
        /// <summary>
        /// Only one environment is forced per client, so these fields are shared by every instance.
        /// </summary>
        private static WeatherWar _forcedBy;
        private static string _forced = "";
        /// <summary>
        /// Starting at -10 lets the first message show at once despite the 2 s throttle.
        /// </summary>
        private static float _messageAt = -10f;
        /// <summary>
        /// -2 means the Air Lock message has been shown; -1 lets the next lock show it again.
        /// </summary>
        private static long _lastTurn = -1;
        // 0 none, 1 Drought, 2 Rain.
        private int _side;
        internal static bool Forcing => _forcedBy != null;
        private float WeatherSeconds => Mathf.Max(5f, Param("weatherSeconds", 30f));
        private float Empower => Param("empower", 1.3f);
        private float HoldAltitudeParam => Param("holdAltitude", 12f);
        private float WeatherRadius => Param("weatherRadius", 60f);
        /// <summary>
        /// Example: at 95 s with 30 s turns, 95 / 30 truncates to 3, 3 % 2 = 1, plus 1 gives 2,
        /// Rain; with no ZNet it is always Drought.
        /// </summary>
        private int Weather => ZNet.instance == null ? 1 : (int)((long)(ZNet.instance.GetTimeSeconds() / WeatherSeconds) % 2L) + 1;
        private static string WeatherName(int w) => w == 1 ? "Drought" : "Rain";
        /// <summary>
        /// Fights no longer in BossFight.All are pruned before this one is added, so the set does
        /// not grow without bound.
        /// </summary>
        private bool AirLock { get { var fight = Fight; if (fight == null) return false; if (Locked.Contains(fight)) return true; if (fight.Fallen < Group.members.Count(m => m.role != "flight")) return false; Locked.RemoveWhere(f => !BossFight.All.Contains(f)); Locked.Add(fight); return true; } }
        private bool Suited => _side != 0 && !AirLock && Weather == _side;
        public override float DamageDealt => Suited ? Empower : 1;
        private bool Held => _flyer && !AirLock;
        public bool IsFlyer => _flyer;
        /// <summary>
        /// Zero damage taken means immunity while the turn matches or while held aloft.
        /// </summary>
        public override float DamageTaken => Suited || Held ? 0 : 1;
        public override bool UsesMoves => !Held;
        public override float HoldAltitude => Held ? HoldAltitudeParam : 0f;
        private bool _flyer;
        private bool _lockLogged;
        private bool _immuneLogged;

        private float _shieldAt;

        public override string Status => AirLock ? $"Air Lock{(Suited ? ", empowered and immune" : "")}{(HoldAltitude > 0 ? ", held aloft" : "")}" : WeatherName(Weather) + (Suited ? ", empowered and immune" : "") + (HoldAltitude > 0 ? ", held aloft" : "");

        protected override void OnSpawn()
        {
            // The flight role is read from the first group member of this species.
            _flyer = Group.members.Find(m => m.species == Species)?.role == "flight";
            var types = Pc.Mon?.Def?.types ?? new string[0];
            // Water is checked first, so a Water and Ground boss sides with Rain.
            _side = types.Contains("Water") ? 2 : types.Contains("Ground") || types.Contains("Fire") ? 1 : 0;
            if (_side != 0) Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} is empowered in {WeatherName(_side)} (x{Empower:0.00} dealt, immune)");
            if (_flyer) Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} is held aloft at {HoldAltitudeParam:0} m, out of the loop, until both others have fallen");
        }

        protected override void Tick(float dt)
        {
            // The Air Lock line is logged once per instance.
            if (_flyer && !_lockLogged && AirLock) { _lockLogged = true; Jotunn.Logger.LogInfo("[Pokeheim] altar: " + Species + " Air Lock, both others fallen: weather war over (the fight sky returns), no more empower, it descends and joins the loop"); }
            // _immuneLogged holds the last logged state, so each change in Suited is logged once.
            if (Suited != _immuneLogged) { _immuneLogged = Suited; Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} is {(Suited ? "immune" : "vulnerable again")} ({WeatherName(Weather)})"); }
            // The shield effect repeats every 3 s while the boss is immune.
            if (Suited && Time.time >= _shieldAt)
            {
                _shieldAt = Time.time + 3;
                BossAttacks.ShowFx(ShieldFx, Character.GetCenterPoint());
            }
        }

        private static bool _envsLogged;
        private void LateUpdate()
        {
            var fight = Fight;
            // Only the lead's instance drives the weather; another instance that still holds it
            // lets it go when the fight or its lead is gone.
            if (fight != null && fight.Lead == Pc) ShowWeather(fight);
            else if (_forcedBy == this && (fight == null || fight.Lead == null)) Release("the fight is over");
        }
        private void OnDisable() { if (_forcedBy == this) Release("its lead left"); }
        private void ShowWeather(BossFight fight)
        {
            Player player = Player.m_localPlayer;
            if (!player || !EnvMan.instance) return;
            bool near = Vector3.Distance(player.transform.position, fight.Spot) < WeatherRadius;
            if (!near || AirLock) {
              if (_forcedBy != null) Release(!near ? "the player left the arena" : "Air Lock");
              // The Air Lock message shows once per lock, while the player is near.
              if (near && AirLock && _lastTurn != -2) { _lastTurn = -2; Message("Air Lock! Rayquaza descends."); }
              return;
            }
            _lastTurn = -1;   // a fight before its Air Lock: the next lock shows its message again
            int weather = Weather;
            var dark = weather == 1 ? DroughtEnvs : RainEnvs;
            string env = Find(EnvMan.instance, dark, weather == 1 ? DroughtFallback : RainFallback);
            _forcedBy = this;
            // A changed environment is logged and applied; an unchanged one is applied again on
            // every frame, unless it is empty.
            if (env != _forced)
            {
                _forced = env;
                EnvMan.instance.SetForceEnvironment(env);
                Jotunn.Logger.LogInfo("[Pokeheim] altar: " + fight.Group.id + " weather is now " + WeatherName(weather) + ", forced environment '" + (env == "" ? "(none, no such environment)" : env) + "'");
            }
            else if (env != "") EnvMan.instance.SetForceEnvironment(env);
        }
        private static void Release(string why)
        {
            _forcedBy = null;
            // With nothing forced or no EnvMan, the state is cleared without touching the
            // environment.
            if (_forced == "" || !EnvMan.instance) { _forced = ""; return; }
            Jotunn.Logger.LogInfo("[Pokeheim] altar: weather war lets go of the forced environment '" + _forced + "' (" + why + ")");
            _forced = "";
            EnvMan.instance.SetForceEnvironment("");
        }
        private static string Find(EnvMan env, string[] candidates, string fallback)
        {
            // The environment list and each side's chosen sky are logged once per session.
            if (!_envsLogged)
            {
                _envsLogged = true;
                Jotunn.Logger.LogInfo("[Pokeheim] altar: environments: " + string.Join(", ", env.m_environments.Select(e => e.m_name)));
                // One line per side: the dark sky it uses, or the fallback when none of its dark environments exist.
                foreach (var (label, envs, back) in new[] { ("Drought", DroughtEnvs, DroughtFallback), ("Rain", RainEnvs, RainFallback) })
                {
                    string have = Known(env, envs);
                    if (have != "") Jotunn.Logger.LogInfo($"[Pokeheim] altar: weather war {label} sky = '{have}' (dark)");
                    else Jotunn.Logger.LogWarning($"[Pokeheim] altar: none of the dark environments {string.Join("/", envs)} exist, {label} uses {(Known(env, new[] { back }) != "" ? $"'{back}' (NOT dark)" : "no forced weather")}");
                }
            }
            string found = Known(env, candidates);
            // The first existing candidate wins, then the fallback, and "" when neither exists.
            return found != "" ? found : Known(env, new[] { fallback });
        }
        /// <summary>
        /// Names match without regard to case, and the environment's own spelling is returned, in
        /// candidate order.
        /// </summary>
        internal static string Known(EnvMan env, string[] names) => names.Select(n => env.m_environments.Find(e => string.Equals(e.m_name, n, System.StringComparison.OrdinalIgnoreCase))?.m_name).FirstOrDefault(n => n != null) ?? "";
        private void Message(string text)
        {
            Player player = Player.m_localPlayer;
            // Messages closer than 2 s apart are dropped.
            if (!player || Time.time - _messageAt < 2) return;
            _messageAt = Time.time;
            player.Message(MessageHud.MessageType.Center, text);
        }
    }
}
