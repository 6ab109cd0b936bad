/*
 * Runs the passive support moves of the party's Runemon. Tick is polled from outside and does work
 * at most every 0.1 s. It clears ended control entries, then checks each Runemon out against its
 * cooldown, distance, time of day, weapon style and trigger, and passes those that qualify to
 * Cast. Cast either adds a per-slot SE_Support status to you or the party, relying on the statuses
 * Register created, or records control entries that Get and OnDamage read later. OnDamage uses
 * those entries and the stacked status values to scale hits and to strike back on block, while
 * Describe and Tip build the text shown for each move.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pokeheim
{
    // The support line: moves fired by what you do, not by a key. Each Runemon out that holds
    // one fires it when your weapon style, the time of day and its trigger fit, then recharges.
    internal static class Support
    {
        /// <summary>
        /// Range limits how far a Runemon may be from you to fire, who party regen reaches, and how
        /// far away the last enemy you hit may be and still stay your target. Area is the radius of
        /// the hostile search.
        /// </summary>
        public const float Range = 20f, Area = 15f;

        // Raised now and then by input patches. Triggers read a time, not a flag, so nothing
        // forgets to reset.
        internal static float AttackAt, PowerAt, CastAt, HurtAt, BackstabAt, LastHitAt;
        /// <summary>
        /// Set by OnDamage whenever you hit something else. EnemyTarget prefers it for 4 s while it
        /// is alive and within Range.
        /// </summary>
        internal static Character LastHit;
        /// <summary>
        /// Window for the timestamp triggers: an attack at 10.0 s counts as "attack" until 10.6 s.
        /// Backstab uses 2 s instead.
        /// </summary>
        private const float Recent = 0.6f;

        /// <summary>
        /// Next time Tick may do work, so checks run about ten times a second rather than every
        /// frame.
        /// </summary>
        private static float _pollAt;

        /// <summary>
        /// Maps a style key to its display name. Unknown keys, including "any", read "Any".
        /// </summary>
        public static string StyleName(string style) => style switch
        {
            "archer" => "Archer", "tank" => "Tank", "bruiser" => "Bruiser", "rogue" => "Rogue", "mage" => "Mage", _ => "Any"
        };

        /// <summary>
        /// Decides whether your current gear matches a move's style. An unlisted style returns
        /// false, so a move carrying one never fires from Tick.
        /// </summary>
        public static bool StyleFits(Player p, string style)
        {
            if (style == "any") return true;
            var w = p.GetCurrentWeapon();
            // With no weapon, both the skill and the item type fall back to the enum's zero value
            // instead of throwing.
            var sk = w?.m_shared.m_skillType ?? 0;
            var type = w?.m_shared.m_itemType ?? 0;
            switch (style)
            {
                case "archer":
                    return sk == Skills.SkillType.Bows || sk == Skills.SkillType.Crossbows;
                case "tank":
                    // Tank looks only at the left hand, read through the private field accessor.
                    // Any right-hand weapon passes as long as a shield is held.
                    var left = LeftItem(p);
                    return left != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
                case "bruiser":
                    // Bruiser also accepts any two-handed item type, whatever its skill.
                    return sk == Skills.SkillType.Swords || sk == Skills.SkillType.Axes
                        || sk == Skills.SkillType.Clubs || sk == Skills.SkillType.Polearms
                        || sk == Skills.SkillType.Unarmed
                        || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                        || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
                case "rogue":
                    return sk == Skills.SkillType.Knives || sk == Skills.SkillType.Spears;
                case "mage":
                    return IsMagic(sk);
                default:
                    return false;
            }
        }

        private static bool IsMagic(Skills.SkillType s) => s == Skills.SkillType.ElementalMagic || s == Skills.SkillType.BloodMagic;

        /// <summary>
        /// Triggers come in two kinds. Some ask the player's live state (draw, sprint, block,
        /// sneak, still, near, low), and the rest compare a stored timestamp with the current time.
        /// An unknown trigger never fires.
        /// </summary>
        private static bool Fired(string trigger, Player p)
        {
            switch (trigger)
            {
                case "draw": return p.GetAttackDrawPercentage() > 0f;
                case "sprint": return p.IsRunning();
                case "block": return p.IsBlocking();
                case "hit": return Time.time - HurtAt < Recent;
                case "attack": return Time.time - AttackAt < Recent;
                case "power": return Time.time - PowerAt < Recent;
                case "sneak": return p.IsCrouching();
                // A sneak attack keeps the trigger open for 2 s, longer than the other timestamps.
                case "backstab": return Time.time - BackstabAt < 2f;
                case "cast": return Time.time - CastAt < Recent;
                // A squared speed under 0.04 means moving slower than 0.2 units per second.
                case "still": return p.GetVelocity().sqrMagnitude < 0.04f;
                case "near": return EnemyTarget(p) != null;
                // Fires if you or any Runemon out is below half health.
                case "low": return p.GetHealthPercentage() < 0.5f
                    || Party.OutNow().Any(pc => pc.Character.GetHealthPercentage() < 0.5f);
                default: return false;
            }
        }

        /// <summary>
        /// Picks the enemy that targeted moves act on. The last creature you hit wins if it is
        /// alive, was hit under 4 s ago and is within Range. Otherwise the nearest hostile within
        /// Area is used, and the result is null when there is none.
        /// </summary>
        private static Character EnemyTarget(Player p)
        {
            if (LastHit && !LastHit.IsDead() && Time.time - LastHitAt < 4f
                && Vector3.Distance(LastHit.transform.position, p.transform.position) < Range) return LastHit;
            return Hostile(p).OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).FirstOrDefault();
        }

        // Something that is already fighting us or your Runemon, not everything that can see.
        private static IEnumerable<Character> Hostile(Player p) => Special.Enemies(p, p.transform.position, Area)
            .Where(c => { var ai = c.GetBaseAI() as MonsterAI; var t = ai?.GetTargetCreature(); return t && (t == p || t.IsTamed()); });

        /// <summary>
        /// Expire runs before the dead-player and missing-data checks, so slows still wear off and
        /// speeds come back while you are dead. The checks below run in order, and the first one
        /// that fails skips that Runemon for this poll.
        /// </summary>
        internal static void Tick(Player p)
        {
            if (Time.time < _pollAt) return;
            _pollAt = Time.time + 0.1f;
            Expire();
            // Without box data nothing fires, since Cast reads the party list from it.
            if (p.IsDead() || Box.Data == null) return;
            foreach (var pc in Party.OutNow())
            {
                var mv = SupportMove(pc.Mon);
                if (mv == null || pc.Mon.fainted) continue;
                // Cooldowns are keyed by the Runemon's uid. A uid with no entry is ready at once.
                if (ReadyAt.TryGetValue(pc.Mon.uid, out var ready) && Time.time < ready) continue;
                if (Vector3.Distance(pc.transform.position, p.transform.position) > Range) continue;
                // An empty time means any time. "night" needs night, and any other value, such as
                // "day", needs it not to be night.
                if (!string.IsNullOrEmpty(mv.time) && (mv.time == "night") != EnvMan.IsNight()) continue;
                if (!StyleFits(p, mv.style)) continue;
                if (!Fired(mv.trigger, p)) continue;
                // force is false here, so Cast checks the regen threshold and sets a cooldown.
                Cast(pc, mv, p, force: false);
            }
        }

        /// <summary>
        /// Returns the first id in the definition's move list that exists in GameData and is of
        /// kind "support". Later support moves are never used, and the result is null when there is
        /// none.
        /// </summary>
        public static MoveDef SupportMove(Mon mon)
        {
            if (mon?.Def?.moves == null) return null;
            foreach (var id in mon.Def.moves)
                if (GameData.Moves.TryGetValue(id, out var mv) && mv.kind == "support") return mv;
            return null;
        }

        /// <summary>
        /// Picks the tier with the highest minBst the given BST reaches. With tiers at 300 and 450,
        /// a BST of 400 takes the 300 tier, and a BST of 200 takes none and gets the move back
        /// unchanged. Changes go onto the result of Clone, not onto mv.
        /// </summary>
        public static MoveDef Tiered(MoveDef mv, int bst)
        {
            if (mv.tiers == null) return mv;
            MoveTier best = null;
            foreach (var t in mv.tiers)
                if (bst >= t.minBst && (best == null || t.minBst > best.minBst)) best = t;
            if (best == null) return mv;
            var copy = mv.Clone();
            // Name, effect, scale and statusPower are overridden only when the tier sets them. The
            // secondary effect, however, always comes from the tier.
            if (!string.IsNullOrEmpty(best.name)) copy.name = best.name;
            if (!string.IsNullOrEmpty(best.effect)) copy.effect = best.effect;
            if (best.scale > 0f) copy.scale = best.scale;
            if (best.statusPower > 0f) copy.statusPower = best.statusPower;
            // Replaced even when the tier has none, so a tiered move loses the base move's
            // secondary effect unless the tier repeats it. A missing alsoScale becomes 1.
            copy.also = best.also;
            copy.alsoScale = best.alsoScale > 0f ? best.alsoScale : 1f;
            return copy;
        }

        // The creature's val at its level.
        public static float Strength(Mon mon) => Stats.SupportStrength(mon.Def.Bst, mon.level);

        /// <summary>
        /// Effect size is strength × scale, with regen ×4 and party regen ×2. Strength 0.2 at scale
        /// 0.5 gives 0.4 for regen and 0.1 for a plain buff. AddSE divides these factors back out
        /// for the tooltip.
        /// </summary>
        public static float Size(MoveDef mv, float x) =>
            x * mv.scale * (mv.effect == "regen" ? 4f : mv.effect == "partyRegen" ? 2f : 1f);

        // Fires a support move from the first Runemon out, regardless of trigger. For testing.
        public static string Force(MoveDef mv)
        {
            // Acts for the local player and the first Runemon out, with force so trigger and
            // health checks are skipped.
            var p = Player.m_localPlayer;
            var pc = Party.OutNow().FirstOrDefault();
            if (!p || !pc) return "Send a Runemon out first.";
            // Tiered here only gives the message the tier's name and scale, because Cast tiers the
            // move again itself.
            mv = Tiered(mv, pc.Mon.Def.Bst);
            return Cast(pc, mv, p, force: true)
                ? $"{pc.Mon.Def.name} used {mv.name} ({Describe(mv, Strength(pc.Mon))})."
                : $"{mv.name} had nothing to act on (no enemy nearby, or you are healthy).";
        }

        // Every Runemon out that holds a support move fires it at once, boosted, with no range,
        // style or trigger check, and then waits out the given stretch. Statuses added meanwhile
        // last at least that long.
        internal static void Genesis(float seconds, float boost)
        {
            // Cooldowns are cleared first so every Runemon can fire. _boost raises strength in
            // Cast and _hold stretches status lifetimes in AddSE. The finally block puts both back
            // even if a cast throws, so later normal casts are not boosted.
            var p = Player.m_localPlayer;
            if (!p || Box.Data == null) return;
            ReadyAt.Clear();
            _boost = boost;
            _hold = seconds;
            int fired = 0;
            try
            {
                // Iterates a snapshot of the party list.
                foreach (var pc in Party.OutNow().ToList())
                {
                    var mv = SupportMove(pc.Mon);
                    // A Runemon with no move or one that has fainted is skipped without getting a
                    // cooldown.
                    if (mv == null || pc.Mon.fainted)
                    { Jotunn.Logger.LogInfo($"[Pokeheim] Genesis: {pc.Mon.Def.name} has no support move to fire, skipped"); continue; }
                    if (Cast(pc, mv, p, force: true)) fired++;
                    else Jotunn.Logger.LogInfo($"[Pokeheim] Genesis: {pc.Mon.Def.name}'s {mv.name} could not be forced (nothing to act on), skipped");
                    // A forced Cast sets no cooldown, so the stretch is set here, even when
                    // nothing was there to act on.
                    ReadyAt[pc.Mon.uid] = Time.time + seconds;
                }
            }
            finally { _boost = 1f; _hold = 0f; }
            Jotunn.Logger.LogInfo($"[Pokeheim] Genesis: {fired} support moves fired at x{boost:0.00} for {seconds:0} s");
        }

        /// <summary>
        /// Applies one support move and returns true only if it acted. On false, no health cost,
        /// cooldown, animation or message follows. Strength is the Runemon's value at its level
        /// times the Genesis boost, and v is that value sized by Size.
        /// </summary>
        private static bool Cast(PokeCreature pc, MoveDef mv, Player p, bool force)
        {
            var mon = pc.Mon;
            mv = Tiered(mv, mon.Def.Bst);
            var val = Strength(mon) * _boost;
            var v = Size(mv, val);
            // The party index picks one of the three statuses Register made. A uid missing from
            // the party gives -1, which clamps to slot 0.
            int slot = Mathf.Clamp(Box.Data.party.IndexOf(mon.uid), 0, 2);
            var runner = pc.GetComponent<MoveRunner>();
            // Found once up front, although only the targeted control branch uses it.
            var t = EnemyTarget(p);
            // Timed control grows with strength, never below 40% of the move's duration.
            float hold = mv.duration * Mathf.Max(0.4f, val / Best);
            // Effects are aimed at and follow you unless the targeted branch points them at the
            // enemy.
            var aimAt = p.transform.position;
            var follow = p.transform;
            string did;
            switch (mv.effect)
            {
                case "regen":
                    // Regen only fires once you are below 80% health, unless forced.
                    if (!force && p.GetHealthPercentage() > 0.8f) return false;
                    if (!AddSE(p, mv, slot, v)) return false;
                    did = $"regen x{v:0.0}";
                    break;
                case "partyRegen":
                    // You are always included, along with every Runemon out within Range. It fails
                    // only if no one received the status.
                    var alive = new List<Character> { p };
                    alive.AddRange(Party.OutNow().Where(o => Vector3.Distance(o.transform.position, p.transform.position) <= Range)
                        .Select(o => o.Character));
                    int healed = 0;
                    foreach (var c in alive) if (AddSE(c, mv, slot, v)) healed++;
                    if (healed == 0) return false;
                    did = $"party regen on {healed}";
                    break;
                case "taunt":
                case "followMe":
                    // Bosses are never pulled, and an empty list means nothing to act on.
                    var pulled = Hostile(p).Where(c => !c.IsBoss()).ToList();
                    if (pulled.Count == 0) return false;
                    // A taunt pulls enemies onto you, followMe onto the Runemon.
                    Character from = mv.effect == "taunt" ? p : pc.Character;
                    // Each enemy gets a "pull" entry naming the character to turn on, for the
                    // computed hold.
                    foreach (var c in pulled) Put("pull", c, hold, 0f, from);
                    // Taunt also puts its status on you, so OnDamage's "taunt" total cuts your
                    // damage. The pull counts as success even if this status fails.
                    if (mv.effect == "taunt") AddSE(p, mv, slot, v);
                    did = $"{pulled.Count} enemies turn on {(mv.effect == "taunt" ? "you" : "it")} for {hold:0} s";
                    break;
                case "smokescreen":
                case "trickRoom":
                    var lost = Hostile(p).ToList();
                    if (lost.Count == 0) return false;
                    foreach (var c in lost)
                    {
                        // Smokescreen blinds and trick room slows. Both are cut to a quarter on
                        // bosses, and the slow is capped at 80%.
                        if (mv.effect == "smokescreen") Put("blind", c, Boss(c, hold), 0f, null);
                        else Slow(c, Boss(c, hold), Mathf.Min(0.8f, v));
                    }
                    did = $"{lost.Count} enemies for {hold:0} s";
                    break;
                case "sleep":
                case "paralyze":
                case "confuse":
                case "fear":
                case "slow":
                case "openUp":
                case "weaken":
                case "status":
                    if (!t) return false;
                    // Control is a targeted move: its looks go out at the enemy.
                    aimAt = t.GetCenterPoint();
                    follow = t.transform;
                    switch (mv.effect)
                    {
                        case "sleep": Put("sleep", t, Boss(t, hold), 0f); break;
                        // Paralyze stores its start time as the value.
                        case "paralyze": Put("paralyze", t, Boss(t, hold), Time.time); break;
                        case "confuse": Put("confuse", t, Boss(t, hold), 0f); break;
                        case "fear":
                            // Fear fails on bosses outright. Otherwise it records the end time and
                            // your position in Special.Roared.
                            if (t.IsBoss()) return false;
                            Special.Roared[t] = (Time.time + hold, p.transform.position);
                            break;
                        case "slow": Slow(t, Boss(t, hold), Mathf.Min(0.8f, v)); break;
                        // openUp and weaken last the move's plain duration: strength does not
                        // stretch them and bosses do not shorten them. openUp's value is uncapped,
                        // while weaken's is capped at 80%.
                        case "openUp": Put("openUp", t, mv.duration, v); break;
                        case "weaken": Put("weaken", t, mv.duration, Mathf.Min(0.8f, v)); break;
                        // Anything else under "status" is inflicted through the Runemon's
                        // MoveRunner, scaled by type effectiveness against the target.
                        default: runner.Inflict(t, mv.status, runner.Amount(mv, mv.statusPower, t, GameData.Effectiveness(mv.type, PokeCreature.TypesOf(t)), 0f)); break;
                    }
                    did = $"on {t.GetHoverName()}";
                    break;
                case "splash":
                    // Always succeeds without any effect, so it still costs health and sets a
                    // cooldown.
                    did = "but nothing happened";
                    break;
                default:
                    // Every remaining effect is a buff put on you as a status.
                    if (!AddSE(p, mv, slot, v)) return false;
                    did = Describe(mv, val) ?? "";
                    break;
            }
            // Cost takes a fraction of the Runemon's current health, never going below 1. With
            // cost 0.25 and 80 health, it drops to 60.
            if (mv.cost > 0f) pc.Character.SetHealth(Mathf.Max(1f, pc.Character.GetHealth() * (1f - mv.cost)));
            // Forced casts set no cooldown here. Normal ones scale the base cooldown with the
            // Runemon's stat 5, its level and the configured reference.
            if (!force) ReadyAt[mon.uid] = Time.time + mv.cooldown * Stats.CooldownScale(mon.Stat(5), mon.level, Pokeheim.StatReference.Value);
            pc.GetComponentInChildren<PokeRig>()?.Lunge();
            MoveLooks.Play(mv, runner.Mouth(), aimAt, follow, 0f, pc.Character);
            Fx.Play(mv.castFx, pc.Character.GetCenterPoint(), mon.Def, MoveLooks.TintOf(mv));
            string line = $"{mon.Def.name} used {mv.name}!";
            Jotunn.Logger.LogInfo($"[Pokeheim] {line} ({mv.style}/{mv.trigger}, strength {val:P0}, {did})");
            // The log line is always written, while the on-screen message depends on the config
            // setting.
            if (Pokeheim.ShowMoveMessages.Value) MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, line);
            return true;
        }

        // Bosses shrug off control in a quarter of the time.
        private static float Boss(Character c, float dur) => c.IsBoss() ? dur * 0.25f : dur;

        /// <summary>
        /// Blinding is cut to a quarter on bosses, but Sleep below is not.
        /// </summary>
        internal static void Blind(Character c, float seconds) => Put("blind", c, Boss(c, seconds), 0f);

        internal static void Sleep(Character c, float seconds) => Put("sleep", c, seconds, 0f);

        /// <summary>
        /// Other code calls this to slow a creature through the same original-speed bookkeeping.
        /// </summary>
        internal static void SlowFor(Character c, float seconds, float v) => Slow(c, seconds, v);

        // One status per party slot, so every copy a move leaves shows its own name in the bar.
        public static string SeName(MoveDef mv, int slot) => $"PH_SP_{mv.id}_{slot}";

        /// <summary>
        /// Makes three statuses for each support move whose effect, or any tier's effect, is in
        /// OnYou, one per party slot 0–2 to match Cast's clamp. Lifetime and name come from the
        /// base move, not its tiers.
        /// </summary>
        public static void Register()
        {
            foreach (var mv in GameData.Moves.Values)
            {
                bool onYou = mv.kind == "support" && (OnYou.Contains(mv.effect)
                    || (mv.tiers != null && mv.tiers.Any(t => t.effect != null && OnYou.Contains(t.effect))));
                if (!onYou) continue;
                for (int i = 0; i < 3; i++)
                {
                    var se = ScriptableObject.CreateInstance<SE_Support>();
                    se.name = SeName(mv, i);
                    se.m_name = mv.name;
                    se.m_ttl = mv.duration;
                    se.m_icon = Icon(mv);
                    ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
                }
            }
        }

        private static Sprite Icon(MoveDef mv)
        {
            // Groups effects under four icon shapes, and the returned sprite name is
            // "se_<shape>_up".
            string shape = mv.effect switch
            {
                "damage" or "stagger" or "magicDamage" or "lightningDamage" or "bloodCost" or "backstab" or "attackStamina" => "sword", // means you hit
                "speed" or "stealth" => "boot", // means you move
                "regen" or "partyRegen" or "eitrRegen" or "sprintStamina" or "blockStamina" => "horn", // means you spend less or get back
                _ => "shield", // the rest keep something off you
            };
            return ItemIcons.Item("se_" + shape + "_up");
        }

        // The strength is written in when the status is added, so the panel shows it and
        // several copies can each do their own part.
        private static bool AddSE(Character target, MoveDef mv, int slot, float v)
        {
            // The status is looked up by the stable hash of its per-slot name, and the time
            // argument passed as true is reset when it is added again. It returns false when the
            // fetched status is not an SE_Support.
            var sem = target.GetSEMan();
            int h = SeName(mv, slot).GetStableHashCode();
            sem.AddStatusEffect(h, true);
            if (!(sem.GetStatusEffect(h) is SE_Support se)) return false;
            se.Effect = mv.effect; se.V = v;
            // The secondary value drops the primary scale and applies alsoScale. With strength
            // 0.2, scale 0.5 and alsoScale 0.3, v is 0.1 and V2 is 0.06.
            se.Effect2 = mv.also; se.V2 = mv.also == null ? 0f : v / mv.scale * mv.alsoScale;
            // Charges and the done flag are reset on each add, so a recast refills a charged buff.
            se.Charges = mv.charges; se.Done = false;
            // During Genesis a status lasts at least as long as the stretch.
            if (_hold > mv.duration) se.m_ttl = _hold;
            // The tooltip divides out the scale and the regen factor to get back the raw strength,
            // which Describe expects.
            se.m_tooltip = mv.name + ": " + Describe(mv, v / mv.scale / (mv.effect == "regen" ? 4f : mv.effect == "partyRegen" ? 2f : 1f));
            return true;
        }

        // Every support move of the given effects the character is carrying, stacked.
        // Each value is capped at 90%.
        internal static float Total(Character c, params string[] effects)
        {
            // A null or destroyed character carries nothing.
            if (!c) return 0f;
            var vals = new List<float>();
            foreach (var se in c.GetSEMan().GetStatusEffects())
            {
                if (!(se is SE_Support s)) continue;
                // A single status can contribute twice, once for its main effect and once for its
                // secondary. Stats.Stacked combines the capped values.
                if (Array.IndexOf(effects, s.Effect) >= 0) vals.Add(Mathf.Min(0.9f, s.V));
                if (s.Effect2 != null && Array.IndexOf(effects, s.Effect2) >= 0) vals.Add(Mathf.Min(0.9f, s.V2));
            }
            return vals.Count == 0 ? 0f : Stats.Stacked(vals);
        }

        // Control effects by kind and target: until when, how strong, and who caused them.
        private static readonly Dictionary<string, Dictionary<Character, (float until, float v, Character from)>> Ctl = new();
        /// <summary>
        /// Speeds from before the first slow. Later slows start from these values, so they replace
        /// each other instead of compounding. Walk 4 slowed by 0.5 becomes 2, and a later 0.3 slow
        /// gives 2.8, not 1.4.
        /// </summary>
        private static readonly Dictionary<Character, (float walk, float run)> Normal = new();

        /// <summary>
        /// A later Put for the same kind and character replaces the earlier entry, even if it ends
        /// sooner. Each kind's table is created on first use.
        /// </summary>
        private static void Put(string kind, Character c, float hold, float v, Character from = null)
        {
            if (!Ctl.TryGetValue(kind, out var d)) Ctl[kind] = d = new Dictionary<Character, (float, float, Character)>();
            d[c] = (Time.time + hold, v, from);
        }

        /// <summary>
        /// True while the entry has not ended, with `until` counted inclusively. Ended entries are
        /// removed here as they are found, and a null or destroyed character always gives false.
        /// </summary>
        internal static bool Get(string kind, Character c, out (float until, float v, Character from) e)
        {
            e = default;
            if (!c || !Ctl.TryGetValue(kind, out var d) || !d.TryGetValue(c, out e)) return false;
            if (Time.time <= e.until) return true;
            d.Remove(c);
            return false;
        }

        private static void Slow(Character c, float hold, float v)
        {
            // The original speeds are captured only the first time.
            if (!Normal.ContainsKey(c)) Normal[c] = (c.m_walkSpeed, c.m_runSpeed);
            var n = Normal[c];
            c.m_walkSpeed = n.walk * (1f - v);
            c.m_runSpeed = n.run * (1f - v);
            Put("slow", c, hold, v);
        }

        // Drops ended or destroyed entries and gives slowed creatures their speed back.
        private static void Expire()
        {
            // Drops entries whose creature was destroyed or whose time has passed, across every
            // kind.
            foreach (var d in Ctl.Values)
                foreach (var c in d.Where(kv => !kv.Key || Time.time > kv.Value.until).Select(kv => kv.Key).ToList())
                    d.Remove(c);
            foreach (var c in Normal.Keys.ToList())
            {
                // Still-slowed creatures keep their speed. Others get their stored speeds back,
                // while destroyed ones are simply forgotten.
                if (c && Get("slow", c, out _)) continue;
                if (c)
                {
                    c.m_walkSpeed = Normal[c].walk;
                    c.m_runSpeed = Normal[c].run;
                }
                Normal.Remove(c);
            }
        }

        /// <summary>
        /// The order matters. The target is woken, damage is scaled for openUp on the target and
        /// weaken on the attacker, and your hits are recorded. Only after that does it turn to hits
        /// on you: reductions, then a strike back on block.
        /// </summary>
        internal static void OnDamage(Character target, HitData hit)
        {
            var p = Player.m_localPlayer;
            if (!p || !target) return;
            var attacker = hit.GetAttacker();
            // Any hit wakes a sleeper.
            if (Ctl.Count > 0 && Ctl.TryGetValue("sleep", out var sleeping)) sleeping.Remove(target);
            // openUp 0.3 makes the hit 1.3 times as strong, and weaken 0.3 makes the attacker's
            // hits 0.7 times as strong.
            if (Get("openUp", target, out var open)) hit.m_damage.Modify(1f + open.v);
            if (attacker && Get("weaken", attacker, out var weak)) hit.m_damage.Modify(1f - weak.v);
            if (attacker == p && target != p)
            {
                LastHit = target;
                LastHitAt = Time.time;
                // Only a real sneak attack on an unalerted creature counts. It stamps the backstab
                // trigger and raises the bonus, so a 0.2 backstab total turns ×3 into ×3.6.
                if (hit.m_backstabBonus > 1f && target.GetBaseAI() != null && !target.GetBaseAI().IsAlerted())
                {
                    BackstabAt = Time.time;
                    hit.m_backstabBonus *= 1f + Total(p, "backstab");
                }
            }
            if (target != p) return;
            HurtAt = Time.time;
            // Physical and elemental reductions are stacked separately from your statuses.
            float physical = Total(p, "damageTaken", "withdraw", "taunt");
            float elemental = Total(p, "elementalTaken");
            // While blocking, block statuses stack into the physical cut, which is then capped at
            // 75%.
            if (p.IsBlocking()) physical = Mathf.Min(0.75f, Stats.Stacked(new[] { physical, Total(p, "blockPower", "guard") }));
            ref var dmg = ref hit.m_damage;
            dmg.m_blunt *= 1f - physical;
            dmg.m_slash *= 1f - physical;
            dmg.m_pierce *= 1f - physical;
            dmg.m_fire *= 1f - elemental;
            dmg.m_frost *= 1f - elemental;
            dmg.m_lightning *= 1f - elemental;
            dmg.m_poison *= 1f - elemental;
            dmg.m_spirit *= 1f - elemental;
            // Striking back needs you to be blocking a hit from an attacker other than yourself.
            if (!(p.IsBlocking() && attacker) || attacker == p) return;
            float back = Total(p, "reflect");
            // A block raised just now counts as a parry.
            if (BlockTimer(p) < 0.25f) back = Stats.Stacked(new[] { back, Total(p, "counter") });
            if (back <= 0f) return;
            var reply = new HitData
            {
                m_point = attacker.GetCenterPoint(),
                m_dir = (attacker.transform.position - p.transform.position).normalized
            };
            // Uses the damage left after the cuts above, since dmg is a ref into the hit. A hit
            // reduced to 40 with back 0.5 returns 20 blunt damage.
            reply.m_damage.m_blunt = hit.GetTotalDamage() * back;
            reply.SetAttacker(p);
            attacker.Damage(reply);
            Jotunn.Logger.LogInfo($"[Pokeheim] shield hits back at {attacker.GetHoverName()} ({reply.m_damage.m_blunt:0.0})");
        }

        /// <summary>
        /// Formats the absolute value as a whole percent, so -0.25 and 0.25 read the same.
        /// </summary>
        private static string P(float v) => Mathf.Abs(v).ToString("P0");

        /// <summary>
        /// x is the strength before scale. The secondary effect is described with its own alsoScale
        /// and joined with "and".
        /// </summary>
        public static string Describe(MoveDef mv, float x) => mv.also == null
            ? Describe(mv, mv.effect, mv.scale, x)
            : Describe(mv, mv.effect, mv.scale, x) + " and " + Describe(mv, mv.also, mv.alsoScale, x);

        private static string Describe(MoveDef mv, string effect, float scale, float x)
        {
            float v = x * scale;
            // Same hold formula as Cast, so the shown time matches what a cast at strength x would
            // give.
            float hold = mv.duration * Mathf.Max(0.4f, x / Best);
            switch (effect)
            {
                case "sprintStamina": return "sprinting costs " + P(v) + " less stamina";
                case "drawSpeed": return "you draw bows " + P(v) + " faster";
                case "speed": return "you move " + P(v) + " faster";
                // Regen is shown ×4, matching the factor Size applies.
                case "regen": return $"your health regenerates {P(v * 4f)} of your food's regen every second for {mv.duration:0} s";
                case "partyRegen": return $"you and your Runemon regenerate for {mv.duration:0} s";
                case "blockStamina": return "blocking costs " + P(v) + " less stamina";
                case "blockPower":
                case "guard": return "you take " + P(v) + " less damage while blocking";
                case "withdraw": return "you take " + P(v) + " less damage but move " + P(v) + " slower";
                case "reflect": return "a blocked hit hits back for " + P(v) + " of its damage";
                case "counter": return "a parried hit hits back for " + P(v) + " of its damage";
                case "parryWindow": return "your parry window is " + P(v) + " longer";
                case "elementalTaken": return "you take " + P(v) + " less fire, frost, lightning, poison and spirit damage";
                case "damageTaken": return "you take " + P(v) + " less damage from weapons, claws and bites";
                case "taunt": return $"enemies near you turn on you for {hold:0} s and you take {P(v)} less damage";
                case "followMe": return $"enemies near you switch to the Runemon for {hold:0} s";
                case "stagger": return "your hits stagger " + P(v) + " more";
                case "damage": return mv.charges > 0 ? $"your next {mv.charges} hits do {P(v)} more" : "your hits do " + P(v) + " more";
                case "attackStamina": return "attacks cost " + P(v) + " less stamina";
                case "backstab": return "sneak attacks do " + P(v) + " more";
                case "stealth": return "you are " + P(v) + " harder to notice";
                case "smokescreen": return $"enemies near you lose track of you for {hold:0} s";
                case "eitrRegen": return "eitr regenerates " + P(v) + " faster";
                case "magicDamage": return "staff damage +" + P(v);
                case "lightningDamage": return "lightning damage +" + P(v);
                case "trickRoom": return $"enemies near you move {P(Mathf.Min(0.8f, v))} slower for {hold:0} s";
                case "bloodCost": return "blood magic hits " + P(v) + " harder";
                case "sleep": return $"your target sleeps for {hold:0} s, until hit";
                case "paralyze": return $"your target is stunned for a moment every few seconds, for {hold:0} s";
                case "confuse": return $"your target attacks random creatures for {hold:0} s";
                case "fear": return $"your target runs away for {hold:0} s";
                case "slow": return $"your target moves {P(Mathf.Min(0.8f, v))} slower for {hold:0} s";
                case "openUp": return $"your target takes {P(v)} more damage for {mv.duration:0} s";
                case "weaken": return $"your target deals {P(Mathf.Min(0.8f, v))} less damage for {mv.duration:0} s";
                case "status": return "burns or poisons your target";
                case "splash": return "nothing happens";
                // An effect with no text shows its raw key.
                default: return effect;
            }
        }

        /// <summary>
        /// Turns a trigger key into the phrase that follows "When". An unknown trigger shows as the
        /// raw key.
        /// </summary>
        private static string When(MoveDef mv)
        {
            switch (mv.trigger)
            {
                case "draw": return "you draw a bow";
                case "sprint": return "you sprint";
                case "block": return "you block";
                case "hit": return "you are hit";
                case "attack": return "you attack";
                case "power": return "you make a power attack";
                case "sneak": return "you sneak";
                case "backstab": return "you land a sneak attack";
                case "cast": return "you cast with a staff";
                case "still": return "you stand still";
                case "near": return "you fight an enemy";
                case "low": return "you or a Runemon drops below 50% health";
                default: return mv.trigger;
            }
        }

        public static string Tip(MoveDef mv, float x, bool best)
        {
            // Any time other than "day" reads as "By night".
            string when = string.IsNullOrEmpty(mv.time) ? "" : " " + (mv.time == "day" ? "By day" : "By night") + " only.";
            return "When " + When(mv) + ", " + Describe(mv, x) + "." + when + "\n"
                + $"Lasts {mv.duration:0} s, recharges in about {mv.cooldown:0} s.";
        }

        /// <summary>
        /// Multiplier on strength in Cast. It is 1 except while Genesis is firing.
        /// </summary>
        private static float _boost = 1f;

        /// <summary>
        /// The strength at which control lasts exactly its duration. Weaker moves hold shorter,
        /// down to 40%, and stronger ones hold longer.
        /// </summary>
        internal static float Best { get => 0.25f; }

        /// <summary>
        /// Genesis stretch in seconds. AddSE uses it only while it is above zero.
        /// </summary>
        private static float _hold;

        /// <summary>
        /// Time at which each Runemon, by uid, may fire again. Tick skips a Runemon until then, and
        /// Genesis clears the whole table.
        /// </summary>
        private static readonly Dictionary<string, float> ReadyAt = new();
        // Private fields of Humanoid.
        private static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = HarmonyLib.AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        /// <summary>
        /// Time since the block was raised, which OnDamage uses as the parry window.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, float> BlockTimer = HarmonyLib.AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");

        /// <summary>
        /// Effects that become a status on you. Register makes statuses only for moves reaching one
        /// of these, and AddSE fails for any move without them.
        /// </summary>
        private static readonly HashSet<string> OnYou = new HashSet<string>
        {
            "sprintStamina","drawSpeed","speed","regen","blockStamina","blockPower","guard","withdraw","reflect","counter","parryWindow",
            "elementalTaken","damageTaken","taunt","stagger","damage","attackStamina","backstab","stealth","eitrRegen","magicDamage","lightningDamage","bloodCost","partyRegen"
        };
    }
}
