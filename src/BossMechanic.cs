using System.Collections.Generic;
using Jotunn;
using HarmonyLib;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Pokeheim
{
    // what makes a boss fight DIFFERENT is a component. generator puts one on the altar
    // beast's prefab, component name = the altar's "mechanic" field. the game doesnt know
    // any of them exist, its all patches, same as everything else here.
    abstract class BossMechanic : MonoBehaviour
    {
        // dormancy, kept on the ZDO so every peer reads the same state.
        public const string ZdoFrozen = "ph_frozen";

        protected PokeCreature Pc;
        protected Character Character;
        protected ZNetView NView;
        protected AltarDef Group;
        MonsterAI _ai;
        Animator[] _animators;  // sample rigs are Animator-driven, not Animation clips
        bool _frozenShown;      // so it runs ONE frame after the thaw, to put it back together

        /// <summary>
        /// only live bosses are in these maps: Awake adds them and OnDestroy takes them out. The
        /// Count &gt; 0 checks below let a creature that isn't a boss skip the lookup.
        /// </summary>
        static readonly Dictionary<Character, BossMechanic> ByCharacter = new Dictionary<Character, BossMechanic>();
        static readonly Dictionary<MonsterAI, BossMechanic> ByAI = new Dictionary<MonsterAI, BossMechanic>();

        public BossFight Fight => BossFight.Of(Character);
        protected bool IsLead => Fight?.Lead == Pc;
        protected string Species => Pc?.Mon?.Def?.id;

        // fill-in-the-blank numbers for the mechanic. author picks the mechanic, designer
        // fills the blanks on the altar, nobody writes code for a number.
        protected float Param(string key, float fallback)
        {
            // the fallback comes back when there is no altar, no parameters table, or no such key.
            return Group?.parameters != null && Group.parameters.TryGetValue(key, out float v) ? v : fallback;
        }

        // damage her attacks do and damage she takes. 1 = as designed.
        public virtual float DamageDealt => 1f;
        public virtual float DamageTaken => 1f;

        // false = the boss skips the move loop entirely.
        public virtual bool UsesMoves => true;

        // true = the mechanic's own specials replace the move loop. OnDealt hears what a move did.
        public virtual bool OwnSpecials => false;
        public virtual void OnDealt(MoveDef move, float amount) { }

        // per-move veto for the CURRENT board. default is yes, always.
        public virtual bool MayAttack(AttackDef a) => true;

        // how long a move's before/after pauses are, relative to the script's. default 1 = the
        // script's own values, so a mechanic that does nothing changes nothing.
        public virtual float GapFactor => 1f;
        public virtual float SpeedFactor => 1f;
        public virtual float HoldAltitude => 0f;
        public virtual string Status => "";
        public virtual void OnMemberDeath(string species) { }

        // mechanic that drives its own AI. true = handled, the game's AI waits a frame.
        protected virtual bool DriveAI(MonsterAI ai, float dt) => false;

        public virtual void OnAttackStart(AttackDef a) { }
        protected virtual void OnSpawn() { }
        protected virtual void OnStaggered() { }
        protected virtual void OnWakeSeen() { }
        protected virtual void Tick(float dt)
        {
        }

        public static BossMechanic Add(PokeCreature pc, AltarDef group)
        {
            // an altar with no mechanic named gets a plain fight and no component.
            if (string.IsNullOrEmpty(group?.mechanic)) return null;
            var existing = pc.GetComponent<BossMechanic>();
            // one component per creature, so a second Add hands back the first one and leaves its
            // Group as it was.
            if (existing != null) return existing;   // round two, round three, same prefab, keep it
            // the name is looked up in this assembly under the Pokeheim namespace, e.g. mechanic
            // "WeatherWar" finds Pokeheim.WeatherWar. It has to be a concrete subclass.
            var type = typeof(BossMechanic).Assembly.GetType("Pokeheim." + group.mechanic);
            if (type == null || type.IsAbstract || !type.IsSubclassOf(typeof(BossMechanic)))
            {
                // generator wrote the mechanic name, nothing by that name in here. the fight still
                // runs, as a plain one — but say so, once, or the first sign is that it felt flat
                if (Unknown.Add(group.mechanic))
                    Logger.LogWarning($"[Pokeheim] altar {group.id}: unknown mechanic '{group.mechanic}', the fight runs without it");
                return null;
            }
            var m = (BossMechanic)pc.gameObject.AddComponent(type);
            // Unity runs Awake inside AddComponent, so Group is still unset there. Start and
            // OnSpawn come later and see it.
            m.Group = group;
            return m;
        }
        /// <summary>
        /// a set of the names already warned about, so each unknown name warns once per session
        /// however many altars use it.
        /// </summary>
        static readonly HashSet<string> Unknown = new HashSet<string>();

        void Awake()
        {
            Pc = GetComponent<PokeCreature>();
            Character = GetComponent<Character>();
            NView = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
            if (Character) ByCharacter[Character] = this;
            if (_ai) ByAI[_ai] = this;
        }

        void OnDestroy()
        {
            if (Character != null) ByCharacter.Remove(Character);
            if (_ai != null) ByAI.Remove(_ai);
            if (_animators != null) foreach (var a in _animators) Frozen.Remove(a);
        }

        void Start()
        {
            Logger.LogInfo($"[Pokeheim] altar: {Species} fights by {GetType().Name}{(Dormant ? " (dormant)" : "")}");
            OnSpawn();
        }

        // ticks on the owner only, timed under "mechanic" so its cost shows with the rest.
        void Update()
        {
            // this runs on every peer, before the owner check, because the animator speed is local
            // to each peer. Only Tick is owner-only.
            ShowFrozen();
            if (!NView || !NView.IsValid() || !NView.IsOwner()
                || Pc.Mon?.Def == null || Character.IsDead()) return;
            long t0 = Perf.Begin();
            Tick(Time.deltaTime);
            Perf.End("mechanic", t0);
        }

        // dormancy is a ZDO field, not a local. one writer, everyone reads
        public bool Dormant
        {
            get => NView && NView.IsValid() && NView.GetZDO().GetBool(ZdoFrozen, false);
            set
            {
                // only the owner writes. Writing the value it already has is skipped, so the log
                // line only marks real changes.
                if (!NView || !NView.IsValid() || !NView.IsOwner() || Dormant == value) return;
                NView.GetZDO().Set(ZdoFrozen, value);
                Logger.LogInfo($"[Pokeheim] altar: {Species} {(value ? "goes dormant" : "wakes")}");
            }
        }

        // the AI patch and the damage patch read this. with no boss about, the common case
        // costs ONE dictionary-empty check
        public static bool IsDormant(Character c)
        {
            return c && ByCharacter.Count > 0 && ByCharacter.TryGetValue(c, out BossMechanic b) && b.Dormant;
        }
        internal static bool IsDormant(MonsterAI ai)
        {
            return ByAI.Count > 0 && ByAI.TryGetValue(ai, out BossMechanic b) && b.Dormant;
        }

        // dormant poses freeze the ANIMATION, not the world. Speed 0 takes the clocks off, the
        // component stays enabled which is what every Animator reader needs. Put back one frame
        // after waking
        void ShowFrozen()
        {
            bool frozen = Dormant;
            // awake and not frozen last frame means nothing to do. Waking gets exactly one more
            // pass, which puts the speed back to 1.
            if (!frozen && !_frozenShown) return;
            // cached on first use, inactive children included, so a rig switched off now is still
            // thawed later.
            if (_animators == null) _animators = GetComponentsInChildren<Animator>(true);
            foreach (var a in _animators)
            {
                if (!a) { continue; }
                a.speed = frozen ? 0f : 1f;
                if (frozen) Frozen.Add(a); else Frozen.Remove(a);
            }
            // frozen bosses are flagged so the game's AI targeting skips them.
            Character.m_aiSkipTarget = frozen;
            // the frozen-to-awake edge, seen once on every peer, not just the owner.
            if (_frozenShown && !frozen) OnWakeSeen();
            _frozenShown = frozen;
        }
        internal static bool IsFrozen(Animator a) => Frozen.Count > 0 && a && Frozen.Contains(a);
        static readonly HashSet<Animator> Frozen = new HashSet<Animator>();

        static BossMechanic Of(Character c)
            => c && ByCharacter.Count > 0 && ByCharacter.TryGetValue(c, out BossMechanic m) ? m : null;

        // doesnt move, doesnt attack
        public static bool MovesAllowed(Character c) => Of(c)?.UsesMoves ?? true;

        // per-phase veto for a boss's own moves
        public static bool AttackAllowed(Character c, AttackDef a) => Of(c)?.MayAttack(a) ?? true;

        // the mechanic's specials stand in for the move loop
        public static bool FiresOwnSpecials(Character c) => Of(c)?.OwnSpecials ?? false;

        public static float Gap(Character c) => Of(c)?.GapFactor ?? 1f;
        public static float SpeedBy(Character c) => Of(c)?.SpeedFactor ?? 1f;

        public static bool IsWarFlyer(Character c) => (Of(c) as WeatherWar)?.IsFlyer == true;
        public static float HeldAt(Character c) => Of(c)?.HoldAltitude ?? 0f;

        // a mechanic driving its own AI, on the owner only
        internal static bool Drive(MonsterAI ai, float dt)
        {
            // the owner check comes before DriveAI, so a mechanic never drives a copy it doesn't
            // own.
            return ByAI.Count > 0 && ByAI.TryGetValue(ai, out BossMechanic m)
                && m.NView && m.NView.IsValid() && m.NView.IsOwner() && m.DriveAI(ai, dt);
        }

        // what a move DID, reported by the attack and applied by the thing that can honour it
        public static void AttackStarted(Character c, AttackDef a)
        {
            Of(c)?.OnAttackStart(a);
        }
        public static void Dealt(Character c, MoveDef move, float amount)
        {
            Of(c)?.OnDealt(move, amount);
        }

        internal static void Staggered(Character c)
        {
            Of(c)?.OnStaggered();
        }

        /// <summary>
        /// 1 for anything that isn't a boss.
        /// </summary>
        public static float DealtBy(Character c) =>
            c && ByCharacter.Count > 0 && ByCharacter.TryGetValue(c, out BossMechanic m)
                ? m.DamageDealt : 1f;

        // the hit a boss takes, scaled by her mechanic and any punish window, never below zero
        public static void ScaleTaken(Character c, HitData hit)
        {
            if (!c) return;
            float scale = (ByCharacter.Count > 0 && ByCharacter.TryGetValue(c, out BossMechanic m)
                ? m.DamageTaken : 1f) * BossMotion.TakenBy(c);
            // 1 skips the Modify call. A negative product is clamped to 0, e.g. DamageTaken 0.5
            // times a punish of 2 is 1, so the hit is unchanged.
            if (scale != 1f) hit.m_damage.Modify(Mathf.Max(0f, scale));
        }
    }
}
