using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Pokeheim
{
    /// Altar mechanic by role: the "channel" member periodically channels Geomancy while players
    /// are near; a stagger breaks it, while a completed channel heals it and boosts the whole
    /// fight's damage for a while. The "flight" member heals a share of what its specials deal.
    internal class Geomancy : BossMechanic
    {
        const string Rpc = "PH_Geomancy";
        const int Broken = 0, Started = 1, Done = 2;
        /// <summary>
        /// The boost is kept per fight and is static, so every member of one fight reads the same
        /// end time.
        /// </summary>
        static readonly Dictionary<BossFight, float> BoostUntil = new Dictionary<BossFight, float>();

        bool _flyer, _channeler;
        float Drain => Param("drain", 0.5f);            // share of what its specials deal
        /// <summary>
        /// The interval is never below 5 s, and the channel never below 0.5 s, whatever the altar's
        /// settings say.
        /// </summary>
        float ChannelSeconds => Mathf.Max(5f, Param("channelSeconds", 35f)); // healthy gap between charges
        float ChannelTime => Mathf.Max(0.5f, Param("channelTime", 5f));     // the animation
        float ChannelHeal => Param("channelHeal", 0.1f);         // share of max health a completed channel restores
        float Boost => Param("boost", 1.25f);
        float BoostSeconds => Param("boostSeconds", 20f);
        float ChannelStagger => Mathf.Max(0.001f, Param("channelStagger", 0.03f)); // the break is stagger-size

        float _nextChannel = -1f, _channelEnd = -1f, _staggerFactor = -1f;

        bool Channeling => _channelEnd > 0f;
        bool Boosted { get { var fight = Fight; return fight != null && BoostUntil.TryGetValue(fight, out var u) && Time.time < u; } }
        public override float DamageDealt => Boosted ? Boost : 1f;
        public override bool UsesMoves => !Channeling;   // nothing else fires while the world holds its breath
        public override bool OwnSpecials => Channeling;

        protected override void OnSpawn()
        {
            string role = Group.members.Find(m => m.species == Species)?.role;
            _flyer = role == "flight"; _channeler = role == "channel";
            if (_channeler && NView != null && NView.IsValid()) NView.Register<int>(Rpc, OnChannel);
            if (_channeler) Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} channels Geomancy every {ChannelSeconds:0} s for {ChannelTime:0.#} s (a stagger cancels; done = +{ChannelHeal * 100f:0}% health, x{Boost:0.00} damage for {BoostSeconds:0} s)");
            if (_flyer) Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} heals {Drain * 100f:0}% of the damage its specials deal");
        }

        public override string Status => (_channeler
            ? (Channeling ? "channelling Geomancy" : $"next Geomancy in {Mathf.Max(0f, _nextChannel - Time.time):0} s")
            : _flyer ? $"drains {Drain * 100f:0}% of what its attacks deal" : "") + (Boosted ? ", boosted" : "");

        protected override void Tick(float dt)
        {
            if (!_channeler) return;
            // A channel that ended without going through EndChannel still gets its stagger factor
            // put back.
            if (!Channeling && _staggerFactor >= 0f) RestoreStagger();  // no lowered threshold outlives the channel
            var fight = Fight;
            // With no one within 40 m the timer resets, so when players come back the first
            // channel again starts a full interval later. A channel that runs out meanwhile ends
            // with no heal and no boost.
            if (fight == null || !PlayerNear(fight.Spot, 40f)) { if (Channeling && Time.time >= _channelEnd) EndChannel(); if (!Channeling) _nextChannel = -1f; return; }  // nobody there to be boosted: the charge waits
            if (_nextChannel < 0f) _nextChannel = Time.time + ChannelSeconds;       // first charge one interval in
            if (!Channeling)
            {
                if (Time.time >= _nextChannel) StartChannel();
            }
            else if (Time.time >= _channelEnd) FinishChannel(fight);
        }

        void StartChannel()
        {
            _channelEnd = Time.time + ChannelTime;
            // The original factor is saved so RestoreStagger can put it back; a negative value
            // means nothing is saved.
            _staggerFactor = Character.m_staggerDamageFactor;
            Character.m_staggerDamageFactor = ChannelStagger;                // a lighter hit than usual staggers it mid-channel, which breaks it
            Character.GetComponent<MonsterAI>()?.StopMoving();               // held still for the whole charge
            // With max health 10000 and a factor of 0.03, about 300 damage breaks the channel.
            Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} channels Geomancy ({ChannelTime:0.#} s, stagger threshold {Character.GetMaxHealth() * ChannelStagger:0} damage)");
            NView.InvokeRPC(ZNetView.Everybody, Rpc, Started);
        }

        // A completed channel: heal, and tell every client to start the boost.
        private void FinishChannel(BossFight fight)
        {
            EndChannel();  // also puts the stagger factor back exactly as the channel found it
            float heal = Character.GetMaxHealth() * ChannelHeal;
            Character.Heal(heal, showText: true);  // a completed channel heals a share of max health
            Jotunn.Logger.LogInfo($"[Pokeheim] altar: Geomancy heals {Species} {heal:0}");
            Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} completes Geomancy, the fight deals x{Boost:0.00} for {BoostSeconds:0} s");
            NView.InvokeRPC(ZNetView.Everybody, Rpc, Done);
        }

        void EndChannel()
        {
            _channelEnd = -1f;
            _nextChannel = Time.time + ChannelSeconds;
            RestoreStagger();
        }

        void RestoreStagger()
        {
            if (_staggerFactor >= 0f) Character.m_staggerDamageFactor = _staggerFactor;
            _staggerFactor = -1f;
        }

        // The break: a stagger while channelling ends it without a boost.
        protected override void OnStaggered()
        {
            if (!_channeler || !Channeling) return;
            EndChannel();
            Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} staggered, Geomancy broken");
            NView.InvokeRPC(ZNetView.Everybody, Rpc, Broken);
        }

        // The flyer heals a share of what its specials deal.
        public override void OnDealt(MoveDef move, float amount)
        {
            if (!_flyer || move == null || !move.IsSpecial || amount <= 0f || Drain <= 0f) return;
            float heal = amount * Drain;
            Character.Heal(heal, showText: true);
            Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} drains {heal:0} with {move.name}");
        }

        // The channel is a pause: nothing moves until it ends or breaks, then the usual AI
        // takes over again.
        protected override bool DriveAI(MonsterAI ai, float dt)
        {
            if (!Channeling) return false;
            ai.StopMoving();
            return true;
        }

        void OnChannel(long sender, int state)
        {
            var fight = Fight;
            string who = Pc.Mon?.Def?.name ?? "Xerneas";
            if (state == Started)
            {
                Glow(true);
                // The glow ends by itself 1 s after the channel should finish, in case the Broken
                // or Done RPC never arrives.
                _glowUntil = Time.time + ChannelTime + 1f;
                Message($"{who} gathers power! Stagger it!");
            }
            else
            {
                Glow(false);
                if (state == Broken) Message($"{who}'s Geomancy is broken!");
                else
                {
                    if (fight != null)
                    {
                        // Boosts kept for fights that no longer exist are dropped here, so the
                        // static dictionary does not keep growing.
                        foreach (var f in BoostUntil.Keys.Where(f => !BossFight.All.Contains(f)).ToList()) BoostUntil.Remove(f);
                        BoostUntil[fight] = Time.time + BoostSeconds;
                    }
                    Message("Geomancy! " + (fight?.Group.title ?? who) + " grow stronger.");
                }
            }
        }

        float _glowUntil = -1f;
        ParticleSystem _swirl;
        Light _light;

        void LateUpdate()
        {
            if (_glowUntil > 0f && Time.time >= _glowUntil) Glow(false);
            if (_light) _light.intensity = 2f + 1.5f * Mathf.Sin(Time.time * 6f);
        }
        void OnDisable() => Glow(false);

        /// The tell: a swirl plus a pulsing light in the member's color while channelling.
        void Glow(bool on)
        {
            if (!on)
            {
                _glowUntil = -1f;
                // The swirl and light are destroyed as whole GameObjects, and the fields are
                // cleared so the next Glow(true) builds them again.
                if (_swirl) Object.Destroy(_swirl.gameObject);
                if (_light) Object.Destroy(_light.gameObject);
                _swirl = null; _light = null;
                return;
            }
            // If the light already exists, the glow is on and is not built twice.
            if (_light) return;
            var spec = Group.members.Find(m => m.species == Species);
            Color color = ColorUtility.TryParseHtmlString(spec?.color ?? "", out var c) ? c : new Color(1f, 0.7f, 0.95f);
            float h = Mathf.Max(1f, Character.GetHeight());
            float r = Mathf.Max(0.8f, Character.GetRadius() * 1.6f);
            _swirl = MoveVfx.Swirl(transform, r, h, color, Color.white, 0.12f);
            var lightGo = new GameObject("PH_geomancy_light");
            lightGo.transform.SetParent(transform, false);
            lightGo.transform.localPosition = Vector3.up * h * 0.6f;
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = color;
            _light.range = 6f + h * 2f;
            _light.intensity = 2f;
            _light.shadows = LightShadows.None;
        }

        static float _messageAt = -10f;
        void Message(string text)
        {
            var local = Player.m_localPlayer;
            if (!local || Time.time - _messageAt < 1f) return;
            if (Vector3.Distance(local.transform.position, transform.position) > 100f) return;
            _messageAt = Time.time;
            local.Message(MessageHud.MessageType.Center, text);
        }

        static bool PlayerNear(Vector3 at, float radius) =>
            Player.GetAllPlayers().Any(p => p && !p.IsDead() && Vector3.Distance(p.transform.position, at) < radius);
    }
}
