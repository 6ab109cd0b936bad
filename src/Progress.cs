/*
 * Turns kills into XP and EVs for nearby party members, levels them up, and takes over creature
 * deaths; it also holds the stat, damage, XP-curve and catch formulas with a self-test, and a
 * helper for the host to cycle world modifiers. A death goes through DeathPatch: party members
 * faint, other bodies drop what they hold and call AnnounceKill, which broadcasts the routed RPC
 * registered at Game.Start so each client runs OnKill and credits its own party. Gain adds XP up
 * to the belt's level cap and calls SetLevel, which keeps the HP fraction and passes the old level
 * on to evolution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Pokeheim
{
    // XP and EVs: a kill is shared with every party member nearby, each getting the full share. EVs cap at 252 per stat and 510 in all.
    static class Progress
    {
        /// <summary>
        /// Must match the name KillRpcPatch registers.
        /// </summary>
        public const string KillRpc = "Pokeheim_Kill";
        /// <summary>
        /// Distance in world units, checked twice: the local player to the kill, then each party
        /// member to that player.
        /// </summary>
        public const float ShareRange = 60f;

        // A body with a Pokémon pays its species's base yield scaled by its level; any other pays by its health.
        public static int XpFor(Character victim)
        {
            var pc = PokeCreature.Of(victim);
            var mon = pc != null ? pc.Mon : null;
            // Base XP 64 at level 10 pays 64 × 10 / 14 = 45 when wild and 64 × 10 / 7 = 91
            // otherwise, with integer division and never below 1.
            if (mon?.Def != null) return Mathf.Max(1, mon.Def.baseExp * mon.level / (pc.IsWild ? 14 : 7));
            // Any other body pays its max health times the XpPerHealth setting, rounded, at least
            // 1.
            return Mathf.Max(1, Mathf.RoundToInt(victim.GetMaxHealth() * Pokeheim.XpPerHealth.Value));
        }

        public static void AnnounceKill(Character victim)
        {
            var where = victim.transform.position;
            int baseXp = XpFor(victim);
            // Empty for a body without a Pokémon, which then finds no EV yield in OnKill.
            string species = PokeCreature.Of(victim)?.Mon?.Def?.id ?? "";
            // Target 0 is every peer; with no routed RPC the kill is handled locally.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, KillRpc, where, baseXp, species);
            else OnKill(where, baseXp, species);
        }

        public static void OnKill(Vector3 where, int baseXp, string species)
        {
            Player viewer = Player.m_localPlayer;
            // Clients whose player is missing or too far from the kill do nothing.
            if (!viewer || Vector3.Distance(viewer.transform.position, where) > ShareRange) return;
            // XpScale is applied by the receiver, so each client uses its own setting.
            int xp = Mathf.RoundToInt(baseXp * Pokeheim.XpScale.Value);
            SpeciesDef def;
            int[] yield = GameData.Species.TryGetValue(species ?? "", out def) ? def.evYield : null;
            // Every party member out and near the player gets the full scaled XP; nothing is
            // split.
            foreach (var pc in Party.OutNow())
            {
                if (Vector3.Distance(pc.transform.position, viewer.transform.position) > ShareRange) continue;
                if (yield != null) AddEvs(pc.Mon, yield);
                Gain(pc.Mon, xp);
            }
        }

        public static void AddEvs(Mon mon, int[] yield)
        {
            int held = 0; foreach (int e in mon.evs) held += e;
            for (int i = 0; i < 6 && held < Stats.MaxEvTotal; i++)
            {
                // Gain is limited by the yield, the room left in that stat and the room left in
                // total. With Atk at 251, a total of 508 and a yield of 2 Atk and 1 Spe, Atk gains
                // 1 (509), Spe gains 1 (510) and the loop stops.
                int gain = Mathf.Min(yield[i], Stats.MaxEvPerStat - mon.evs[i], Stats.MaxEvTotal - held);
                if (gain <= 0) continue;
                mon.evs[i] += gain;
                held += gain;
            }
        }

        public static void Gain(Mon mon, int xp)
        {
            // Nothing happens at level 100 or for zero or negative XP.
            if (mon.level >= Stats.MaxLevel || xp <= 0) return;
            int cap = Belt.LevelCap;
            // At the belt's cap the XP is dropped, not banked.
            if (mon.level >= cap) { Logger.LogInfo(string.Format("[Pokeheim] {0} at the level cap {1}: {2} XP lost", mon.Def.name, cap, xp)); return; }
            mon.xp += xp;
            // On the medium curve with cap 20, a level 19 at 7,900 XP gaining 500 reaches 8,400,
            // which is level 20 (8,000 ≤ 8,400 < 9,261); the next line trims the XP to 8,000, the
            // cap's floor.
            int newLevel = Mathf.Min(cap, Stats.LevelForXp(mon.Def.growthRate, mon.xp));
            mon.xp = Mathf.Min(mon.xp, Stats.XpForLevel(mon.Def.growthRate, cap));
            Logger.LogInfo(string.Format("[Pokeheim] {0} +{1} XP ({2})", mon.Def.name, xp, mon.xp));
            PartyOverlay.ShowXp(mon, xp);
            if (newLevel > mon.level) SetLevel(mon, newLevel);
            Box.Save();
        }

        public static void SetLevel(Mon mon, int level)
        {
            // Taken before the level changes so HP keeps its fraction: 30 of 60 becomes 35 of a
            // new 70.
            float frac = mon.MaxHp > 0 ? mon.hp / mon.MaxHp : 1f;
            int was = mon.level;
            mon.level = Mathf.Clamp(level, 1, Stats.MaxLevel);
            int floor = Stats.XpForLevel(mon.Def.growthRate, mon.level), next = Stats.XpForLevel(mon.Def.growthRate, mon.level + 1);
            // XP inside the new level's span is kept; XP outside it, as when the level is set
            // below what the XP reaches, drops to the level's floor.
            if (mon.xp < floor || mon.xp >= next) mon.xp = floor;
            // A fainted creature keeps its HP; any other keeps at least 1.
            if (!mon.fainted) mon.hp = Mathf.Max(1f, frac * mon.MaxHp);
            Message(string.Format("{0} grew to Lv {1}!", mon.Def.name, mon.level));
            PlayAt(mon, Fx.LevelUp);
            Logger.LogInfo(string.Format("[Pokeheim] level {0} -> {1}: {2}", was, mon.level, mon.Summary()));
            Party.Refresh(mon);
            Evolution.Announce(mon, was);
        }

        static void PlayAt(Mon mon, string[] fx)
        {
            var pc = Party.Instance(mon);
            // Plays at the creature's body when it is out, else at the player, else at the world
            // origin.
            var at = pc ? pc.Character.GetCenterPoint() : Player.m_localPlayer ? Player.m_localPlayer.GetCenterPoint() : Vector3.zero;
            Fx.Play(fx, at);
            Fx.Cry(mon.Def, at);
        }

        static void Message(string text)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text);
        }
    }

    // A party member's body faints instead of dying; any other body drops what it holds and pays out its kill.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    static class DeathPatch
    {
        /// <summary>
        /// Returning false skips Character.OnDeath; on an exception the game's own death runs.
        /// </summary>
        static bool Prefix(Character __instance)
        {
            try { return Handle(__instance); }
            catch (Exception e)
            {
                Logger.LogError(string.Format("[Pokeheim] death handling failed: {0}", e));
                return true;
            }
        }

        static bool Handle(Character __instance)
        {
            if (__instance.IsPlayer()) return true;
            var pc = PokeCreature.Of(__instance);
            // Only a companion whose Mon is the very object the Box holds under that uid faints.
            if (pc && pc.IsCompanion && pc.Mon != null && Box.Find(pc.Mon.uid) == pc.Mon)
            {
                // The Fainting flag stops a second faint when OnDeath comes again, and returning
                // false keeps the body from dying.
                if (!pc.Fainting)
                {
                    pc.Fainting = true;
                    Party.Faint(pc);
                }
                return false;
            }
            __instance.GetComponentInChildren<PokeRig>()?.Faint();
            // A companion not found in the Box dies normally, with no drops and no kill XP.
            if (pc && pc.IsCompanion) return true;
            // A wild mythical drops nothing and a shrine boss is left to Legendary; any other body
            // with a Pokémon drops a spirit, and one without drops nothing here.
            if (pc && pc.WildMythical) Logger.LogInfo("[Pokeheim] wild mythical " + pc.Mon.Summary() + " fainted: no drops, can be sighted again");
            else if (pc && pc.IsShrineBoss) Legendary.OnDeath(pc);
            else if (pc?.Mon != null) pc.DropSpirit();
            // Shrine bosses give no kill XP; every other death reaching this line does.
            if (!pc || !pc.IsShrineBoss) Progress.AnnounceKill(__instance);
            return true;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
    internal static class KillRpcPatch
    {
        private static void Postfix()
        {
            ZRoutedRpc.instance?.Register<Vector3, int, string>(Progress.KillRpc, (_, where, xp, species) =>
                Progress.OnKill(where, xp, species));
        }
    }

    public static class Stats
    {
        public const int MaxLevel = 100;
        public const int MaxIv = 31;                // perfect IV
        public const int MaxEvPerStat = 252;
        public const int MaxEvTotal = 510;
        public const float BossSpecialShare = 0.3f;  // boss special ability caps at this fraction of player max HP
        public const float BossMoveShare = 0.4f;     // any other move from a boss caps at this fraction of player max HP
        public const float BossSlamShare = 0.95f;    // a slam never hits for more than this fraction of player max HP

        public static int Calc(int stat, int baseValue, int iv, int ev, int level, int nature = 0)
        {
            // Integer math. Bulbasaur at level 50 with IV 31: HP is (90 + 31) × 50 / 100 = 60,
            // plus 50 + 10 = 120; Atk base 49 gives 64, then (64 + 5) × 10 / 10 = 69. A nature of
            // ±1 makes the factor 11/10 or 9/10, truncated, so Garchomp's 253 becomes 278.
            int sum = (2 * baseValue + iv + ev / 4) * level / MaxLevel;
            return stat == 0
                ? sum + level + 10
                : (sum + 5) * (10 + nature) / 10;
        }

        /// <summary>
        /// Twenty-five names in a 5 by 5 grid; NatureEffect reads the row as the raised stat and
        /// the column as the lowered one.
        /// </summary>
        public static readonly string[] Natures =
        {
            "Hardy", "Lonely", "Brave", "Adamant", "Naughty",
            "Bold", "Docile", "Relaxed", "Impish", "Lax",
            "Timid", "Hasty", "Serious", "Jolly", "Naive",
            "Modest", "Mild", "Quiet", "Bashful", "Rash",
            "Calm", "Gentle", "Sassy", "Careful", "Quirky",
        };

        /// <summary>
        /// Stat index for each row and column of the grid.
        /// </summary>
        private static readonly int[] NatureStat = { 1, 2, 5, 3, 4 }; // Atk, Def, Spe, SpA, SpD

        public static int NatureEffect(string nature, int stat)
        {
            int i = Array.IndexOf(Natures, nature);
            if (i < 0) return 0;
            int raised = NatureStat[i / 5];
            int lowered = NatureStat[i % 5];
            // Adamant at index 3 raises NatureStat[0] = 1 (Atk) and lowers NatureStat[3] = 3
            // (SpA); Timid at 10 raises 5 (Spe) and lowers 1 (Atk). The diagonal, Hardy, Docile,
            // Serious, Bashful and Quirky, is neutral, and an unknown name gives 0.
            return raised == lowered ? 0 : stat == raised ? 1 : stat == lowered ? -1 : 0;
        }

        /// <summary>
        /// Defense is floored at 1. Level 50, power 80 and equal attack and defense give 22 × 80 /
        /// 50 + 2 = 37.2.
        /// </summary>
        public static float MoveDamage(int level, float power, float attack, float defense) =>
            ((2f * level / 5f + 2f) * power * attack / Math.Max(1f, defense) / 50f + 2f);

        public static float BossSpecialCap(float playerMaxHealth) => playerMaxHealth * BossSpecialShare;
        public static float BossMoveCap(float playerMaxHealth) => playerMaxHealth * BossMoveShare;
        /// <summary>
        /// The share is clamped to 0 up to BossSlamShare: 200 max health with share 2 gives 190.
        /// </summary>
        public static float BossSlamHit(float playerMaxHealth, float share) =>
            playerMaxHealth * Math.Min(Math.Max(0, share), BossSlamShare);
        // A 20 to 30 second roll
        public static float BossSpecialDelay(float roll) => 20f + 10f * roll;

        /// <summary>
        /// Base 75, IV 15, no EVs and a neutral nature: at level 50 HP is 142 and every other stat
        /// 87.
        /// </summary>
        public static int RefStat(int stat, int level) => Calc(stat, 75, 15, 0, level, 0);

        /// <summary>
        /// A move's damage as a share of the reference creature's HP, scaled by k around the share the
        /// reference creature's own move would do.
        /// </summary>
        public static float VanillaShare(int level, float power, float attack, int refLevel, float k)
        {
            float refDef = RefStat(2, refLevel);
            float refHp = RefStat(0, refLevel);
            float refDmg = MoveDamage(refLevel, power, RefStat(1, refLevel), refDef);
            float refShare = refDmg / refHp;
            float dmg = MoveDamage(level, power, attack, refDef);
            // k = 1 gives dmg / refHp, the plain share; k = 0 gives refShare whatever the
            // attacker; values between blend the two geometrically.
            return refShare * (float)Math.Pow(dmg / refHp / refShare, k);
        }

        /// <summary>
        /// k = 0 gives hp / refHp and k = 1 gives refDef / def; with the reference creature's own
        /// HP and defense the result is 1 at any k.
        /// </summary>
        public static float VanillaTaken(float hp, float def, int refLevel, float k) =>
            (float)(Math.Pow(hp / RefStat(0, refLevel), 1 - k) * Math.Pow(RefStat(2, refLevel) / Math.Max(1f, def), k));
        /// <summary>
        /// The second term bounds the result so that hp × hpScale divided by it never falls below
        /// 0.8 × mobHealth; with mobHealth 175 that is 140, as the self-test expects.
        /// </summary>
        public static float WeaponTaken(float hp, float def, int refLevel, float k, float mobHealth, float hpScale) =>
            Math.Min(VanillaTaken(hp, def, refLevel, k) * RefStat(0, refLevel) * hpScale / Math.Max(1f, mobHealth),
                     hp * hpScale / (0.8f * Math.Max(1f, mobHealth)));

        /// <summary>
        /// Scales move cooldowns by the creature's speed against a reference creature of the same level,
        /// clamped both ways.
        /// </summary>
        public static float CooldownScale(int spe, int level, float reference)
        {
            float target = RefStat(5, level);
            float rate = Math.Max(0.5f, Math.Min(1.5f, (float)Math.Sqrt(reference / target)));
            // Unclamped, this is sqrt(reference / spe). At level 50 the target is 87, and
            // reference 20 gives sqrt(20/87) ≈ 0.48, raised to 0.5; speed 87 then gives 0.5, speed
            // 142 gives 0.5 × sqrt(87/142) ≈ 0.39, and speed 999 gives 0.15, raised to the floor
            // 0.35.
            return Math.Max(0.35f, Math.Min(1.5f, rate * (float)Math.Sqrt(target / Math.Max(1, spe))));
        }

        /// <summary>
        /// Totals above 600 count as 600; the level factor runs from 0.406 at level 1 to 1 at 100,
        /// so the top is 0.25.
        /// </summary>
        public static float SupportStrength(int bst, int level) =>
            0.25f * (float)Math.Pow(Math.Min(bst / 600f, 1f), 1.5) *
            (0.4f + 0.6f * Math.Min(level, MaxLevel) / 100f);

        /// <summary>
        /// Stacks shares so that each one only applies to what the others left: 1 - product(1 - share_i).
        /// </summary>
        public static float Stacked(IEnumerable<float> xs)
        {
            float left = 1;
            foreach (float s in xs) left *= 1 - s;
            // Three shares of 0.25 leave 0.75³ ≈ 0.42, so together they come to about 0.58.
            return 1 - left;
        }

        /// <summary>
        /// Same curves the games use, so a species grows at the same rate it always has.
        /// </summary>
        public static int XpForLevel(string growthRate, int level)
        {
            if (level <= 1) return 0;
            // long keeps the cubes clear of overflow before the result is narrowed to int.
            long n = level;
            long n3 = n * n * n;
            switch (growthRate)
            {
                case "fast": return (int)(4 * n3 / 5);
                case "medium": return (int)n3;
                // At level 16: 4,915 − 3,840 + 1,600 − 140 = 2,535.
                case "medium-slow": return (int)(6 * n3 / 5 - 15 * n * n + 100 * n - 140);
                case "slow": return (int)(5 * n3 / 4);
                case "slow-then-very-fast":
                    if (n < 50) return (int)(n3 * (100 - n) / 50);
                    if (n < 68) return (int)(n3 * (150 - n) / 100);
                    // The inner division truncates first: at level 80, (1911 − 800) / 3 = 370, and
                    // 512,000 × 370 / 500 = 378,880.
                    if (n < 98) return (int)(n3 * ((1911 - 10 * n) / 3) / 500);
                    return (int)(n3 * (160 - n) / 100);
                case "fast-then-very-slow":
                    if (n < 15) return (int)(n3 * ((n + 1) / 3 + 24) / 50);
                    if (n < 36) return (int)(n3 * (n + 14) / 50);
                    return (int)(n3 * (n / 2 + 32) / 50);
                // An unknown growth rate name throws here, and so does LevelForXp, which calls
                // this.
                default: throw new System.ArgumentException("unknown growth rate " + growthRate);
            }
        }

        public static int LevelForXp(string growthRate, int xp)
        {
            // Scans up from 1 for the highest level whose floor the XP reaches, capped at
            // MaxLevel: 2,535 on medium-slow is level 16, 2,534 is 15.
            int level = 1;
            while (level < MaxLevel && xp >= XpForLevel(growthRate, level + 1)) level++;
            return level;
        }

        public static float CatchChance(float hp, float maxHp, int catchRate, int runeTier, int speciesTier,
            int level, int minLevel, int maxLevel, float scale = 1f)
        {
            // Zero when the rune's tier is below the species tier or maxHp is not positive.
            if (maxHp <= 0 || runeTier < speciesTier) return 0;
            int bonus = runeTier - speciesTier;
            // frac runs from 0 at minLevel to 1 at maxLevel, so levelBonus falls from 1.2 to 0.6;
            // an empty range counts as the bottom.
            float frac = maxLevel > minLevel
                ? Math.Max(0, Math.Min(1, (float)(level - minLevel) / (maxLevel - minLevel))) : 0;
            float levelBonus = 1.2f - 0.6f * frac;
            // 1/3 at full health and 1 at zero, with hp clamped into 0 to maxHp first.
            float healthBonus = (3 * maxHp - 2 * Math.Max(0, Math.Min(hp, maxHp))) / (3 * maxHp);
            // Catch rate 255, same tier, level 5 in 1 to 12, full health: levelBonus ≈ 0.982, so
            // 0.5 × 0.982 / 3 = 9/55 ≈ 0.164. Each tier past multiplies the first term by 1.5 and
            // adds 0.02 × healthBonus.
            float chance = catchRate / 255f * 0.5f * (float)Math.Pow(1.5, bonus) * levelBonus * healthBonus +
                           0.02f * bonus * healthBonus;
            return Math.Min(1, chance * scale);
        }

        public static int CatchWiggles(float chance, Func<float> random)
        {
            // The cube root makes three passes in a row happen with probability chance: 0.125
            // gives k 0.5, and rolls 0.4, 0.4, 0.6 give 2 wiggles.
            float k = (float)Math.Pow(Math.Max(0, Math.Min(1, chance)), 1.0 / 3);
            int n = 0;
            while (n < 3 && random() < k) n++;
            return n;
        }

        // ---- self test -------------------------------------------------------------------------

        private struct Check { public string fails; }
        private static void Close(string what, double got, double want, ref Check c)
        {
            // Tolerance 0.001; each failure adds one line.
            if (Math.Abs(got - want) > 1e-3) c.fails += $"{what}: got {got}, want {want}\n";
        }

        public static string SelfTest()
        {
            // SelfTest returns empty text when every check passes.
            var c = new Check { fails = "" };

            // Pokemon's own formulas, checked against Bulbapedia's worked examples
            Close("Bulbasaur L50 HP", Calc(0, 45, 31, 0, 50), 120, ref c);
            Close("Bulbasaur L50 Atk", Calc(1, 49, 31, 0, 50), 69, ref c);
            Close("Bulbasaur L100 HP 252EV", Calc(0, 45, 31, 252, 100), 294, ref c);
            Close("Garchomp Adamant Atk", Calc(1, 130, 12, 190, 78, NatureEffect("Adamant", 1)), 278, ref c);
            Close("Garchomp Adamant SpA", Calc(3, 80, 16, 48, 78, NatureEffect("Adamant", 3)), 135, ref c);
            Close("Timid raises Spe", NatureEffect("Timid", 5), 1, ref c);
            Close("Timid lowers Atk", NatureEffect("Timid", 1), -1, ref c);
            Close("Calm lowers Atk", NatureEffect("Calm", 1), -1, ref c);
            Close("Quiet raises SpA", NatureEffect("Quiet", 3), 1, ref c);
            Close("Quiet lowers Spe", NatureEffect("Quiet", 5), -1, ref c);
            Close("Docile neutral", NatureEffect("Docile", 2), 0, ref c);

            Close("medium-slow L16", XpForLevel("medium-slow", 16), 2535, ref c);

            Close("damage L50 power 80 A=D", MoveDamage(50, 80, 100, 100), 37.2, ref c);

            Close("vanilla share k1", VanillaShare(23, 80, 42, 17, 1), MoveDamage(23, 80, 42, RefStat(2, 17)) / RefStat(0, 17), ref c);
            Close("vanilla taken at mid", VanillaTaken(RefStat(0, 17), RefStat(2, 17), 17, 0.5f), 1, ref c);
            Close("vanilla taken k1", VanillaTaken(105, 42, 17, 1), RefStat(2, 17) / 42.0, ref c);
            Close("vanilla share k0.5", VanillaShare(23, 80, 42, 17, 0.5f) / VanillaShare(17, 80, RefStat(1, 17), 17, 0.5f),
                Math.Sqrt(VanillaShare(23, 80, 42, 17, 1) / VanillaShare(17, 80, RefStat(1, 17), 17, 1)), ref c);

            Close("weapon even Plains", RefStat(0, 50) * 1.5 / WeaponTaken(RefStat(0, 50), RefStat(2, 50), 50, 0.5f, 175, 1.5f), 175, ref c);
            Close("weapon even Meadows", RefStat(0, 6) * 1.5 / WeaponTaken(RefStat(0, 6), RefStat(2, 6), 6, 0.5f, 40, 1.5f), 40, ref c);
            Close("weapon floor", RefStat(0, 50) / 3.0 * 1.5 / WeaponTaken(RefStat(0, 50) / 3f, RefStat(2, 50) / 3f, 50, 0.5f, 175, 1.5f), 140, ref c);
            Close("boss hit cap", 100 * BossGuard.CapScale(100, 120, 0.25f), 30, ref c);
            Close("boss hit under cap", BossGuard.CapScale(20, 120, 0.25f), 1, ref c);

            Close("cooldown slow L28 as before",
                CooldownScale(Calc(5, 30, 15, 0, 28), 28, 20), Math.Sqrt(20.0 / Calc(5, 30, 15, 0, 28)), ref c);
            Close("cooldown average L50", CooldownScale(RefStat(5, 50), 50, 20), 0.5, ref c);
            Close("cooldown fast L50",
                CooldownScale(Calc(5, 130, 15, 0, 50), 50, 20), 0.5 * Math.Sqrt(87.0 / 142), ref c);
            Close("cooldown floor", CooldownScale(999, 50, 20), 0.35, ref c);

            Close("medium-slow L100", XpForLevel("medium-slow", MaxLevel), 1059860, ref c);
            Close("fast L100", XpForLevel("fast", MaxLevel), 800000, ref c);
            Close("medium L100", XpForLevel("medium", MaxLevel), 1000000, ref c);
            Close("slow L100", XpForLevel("slow", MaxLevel), 1250000, ref c);
            Close("erratic L10", XpForLevel("slow-then-very-fast", 10), 1800, ref c);
            Close("erratic L50", XpForLevel("slow-then-very-fast", 50), 125000, ref c);
            Close("erratic L80", XpForLevel("slow-then-very-fast", 80), 378880, ref c);
            Close("erratic L100", XpForLevel("slow-then-very-fast", MaxLevel), 600000, ref c);
            Close("fluctuating L10", XpForLevel("fast-then-very-slow", 10), 540, ref c);
            Close("fluctuating L20", XpForLevel("fast-then-very-slow", 20), 5440, ref c);
            Close("fluctuating L50", XpForLevel("fast-then-very-slow", 50), 142500, ref c);
            Close("fluctuating L100", XpForLevel("fast-then-very-slow", MaxLevel), 1640000, ref c);
            Close("level for 2535 xp", LevelForXp("medium-slow", 2535), 16, ref c);
            Close("level for 2534 xp", LevelForXp("medium-slow", 2534), 15, ref c);

            Close("catch Pidgey full", CatchChance(100, 100, 255, 0, 0, 5, 1, 12), 9.0 / 55, ref c);
            Close("catch Pidgey 25%", CatchChance(25, 100, 255, 0, 0, 5, 1, 12), 9.0 / 22, ref c);
            Close("catch rune too weak", CatchChance(1, 100, 255, 0, 1, 15, 12, 23), 0, ref c);
            Close("catch 2 tiers past", CatchChance(100, 100, 45, 3, 1, 23, 12, 23), 45 / 255.0 * 0.5 * 2.25 * 0.6 / 3 + 0.04 / 3, ref c);
            Close("catch Bloodgold 7 past", CatchChance(100, 100, 45, 7, 0, 1, 1, 12), 0.15 / 1.7 * Math.Pow(1.5, 7) * 1.2 / 3 + 0.07 / 1.5, ref c);
            // the very rarest body is genuinely hard to get
            Close("catch no floor", CatchChance(100, 100, 3, 6, 6, 78, 67, 78), 0.02 / 17, ref c);
            Close("catch cap 100%", CatchChance(1, 100, 255, 7, 0, 1, 1, 12), 1, ref c);
            Close("wiggles all pass", CatchWiggles(0.5f, () => 0), 3, ref c);
            Close("wiggles none pass", CatchWiggles(0.5f, () => 0.999f), 0, ref c);
            var rng = new Queue<float>(new[] { 0.4f, 0.4f, 0.6f });
            Close("wiggles 2 of 3", CatchWiggles(0.125f, rng.Dequeue), 2, ref c);

            Close("support BST 680 L100", SupportStrength(680, 100), 0.25, ref c);
            Close("support Butterfree L100", SupportStrength(395, 100), 0.25 * Math.Pow(395 / 600.0, 1.5), ref c);
            Close("support Arcanine L100", SupportStrength(555, 100), 0.25 * Math.Pow(555 / 600.0, 1.5), ref c);
            Close("support Caterpie L100", SupportStrength(195, 100), 0.25 * Math.Pow(195 / 600.0, 1.5), ref c);
            Close("support Caterpie L1", SupportStrength(195, 1), 0.25 * Math.Pow(195 / 600.0, 1.5) * 0.406, ref c);
            Close("support stacks x3", Stacked(new[] { 0.25f, 0.25f, 0.25f }), 1 - Math.Pow(0.75, 3), ref c);

            Close("boss special cap 200 hp", BossSpecialCap(200), 60, ref c);
            Close("boss move cap 200 hp", BossMoveCap(200), 80, ref c);
            Close("boss slam 200 hp share 0.8", BossSlamHit(200, 0.8f), 160, ref c);
            Close("boss slam capped 200 hp", BossSlamHit(200, 2), 190, ref c);
            // the 20-30 second roll
            Close("boss special delay min", BossSpecialDelay(0), 20, ref c);
            Close("boss special delay max", BossSpecialDelay(1), 30, ref c);

            return c.fails;
        }
    }

    /// <summary>Lets the host cycle Valheim's own world modifiers, the ones in the server options dialog.</summary>
    public static class WorldSettings
    {
        /// <summary>
        /// Read as a static field, since GetValue gets null as the instance; if the field is not
        /// found, All returns an empty list.
        /// </summary>
        private static readonly FieldInfo Modifiers = HarmonyLib.AccessTools.Field(typeof(ServerOptionsGUI), "m_modifiers");

        /// <summary>One row per cycling modifier.</summary>
        public static List<KeyUI> All() =>
            (Modifiers?.GetValue(null) as KeyUI[])?.Where(k => k &&
                    (k is KeySlider || k is KeyToggle { m_enabledKey: { } key } && key != ""))
                .ToList() ?? new List<KeyUI>();

        public static string Name(KeyUI k)
        {
            // Localized display name, falling back to the enum name or to the toggle's key.
            if (k is KeySlider s) return Localize(s.m_modifier.GetDisplayString(), s.m_modifier.ToString());
            string text = k.GetComponentInChildren<TMPro.TMP_Text>(true)?.text;
            return Localize(text, ((KeyToggle)k).m_enabledKey);
        }

        public static string Value(KeyUI k)
        {
            if (k is KeyToggle t) return Has(t.m_enabledKey) ? "On" : "Off";
            var setting = Current((KeySlider)k);
            if (setting == null) return "?";
            // Default reads "Normal", and "?" means no setting matched.
            return setting.m_modifierValue == WorldModifierOption.Default ? "Normal"
                : Localize(setting.m_modifierValue.GetDisplayString(), setting.m_modifierValue.ToString());
        }

        /// <summary>
        /// The setting whose keys are all set and is the most specific about it, Default is the one with none.
        /// </summary>
        private static KeySlider.SliderSetting Current(KeySlider s) =>
            s.m_settings.Where(x => x.m_keys.Count > 0 && x.m_keys.All(Has))
                .OrderByDescending(x => x.m_keys.Count).FirstOrDefault()
            ?? s.m_settings.FirstOrDefault(x => x.m_keys.Count == 0);

        private static bool Has(string key)
        {
            // A key may be "name value": it holds when the global key exists and, if a value is
            // given, both sides parse as ints and are equal.
            var parts = key.Split(' ');
            return ZoneSystem.instance.GetGlobalKey(parts[0], out string value) &&
                   (parts.Length < 2 || (int.TryParse(value, out int have) && int.TryParse(parts[1], out int want) && have == want));
        }

        /// <summary>Advances it on the server and reapplies the rates;
        /// returns an error for the host, or null when it did it.</summary>
        public static string Cycle(KeyUI k)
        {
            // Only the server may change global keys here.
            if (!ZNet.instance || !ZNet.instance.IsServer() || !ZoneSystem.instance)
                return "Only the host can change the world settings.";
            string was = Value(k);
            if (k is KeyToggle t)
            {
                if (Has(t.m_enabledKey)) ZoneSystem.instance.RemoveGlobalKey(t.m_enabledKey.ToLower());
                else ZoneSystem.instance.SetGlobalKey(t.m_enabledKey.ToLower());
            }
            else if (k is KeySlider s)
            {
                int at = s.m_settings.IndexOf(Current(s));
                // Wraps to the first setting after the last; when no setting matches, IndexOf
                // gives -1 and the first is picked.
                var next = s.m_settings[(at + 1) % s.m_settings.Count];
                // Clears the name part of every key any setting uses before setting the next
                // one's, so no key from another setting is left behind.
                foreach (string key in s.m_settings.SelectMany(x => x.m_keys).Select(x => x.Split(' ')[0].ToLower()).Distinct())
                    ZoneSystem.instance.RemoveGlobalKey(key);
                // Default has no key of its own, there is nothing to set for it
                foreach (string key in next.m_keys) ZoneSystem.instance.SetGlobalKey(key.ToLower());
            }
            ZoneSystem.instance.UpdateWorldRates();
            Jotunn.Logger.LogInfo($"[Pokeheim] world setting {Name(k)}: {was} -> {Value(k)}");
            return null;
        }

        private static string Localize(string token, string fallback)
        {
            string text = string.IsNullOrEmpty(token) ? "" : Localization.instance.Localize(token);
            // Empty text, or text starting with "[", counts as unresolved and the fallback is
            // used.
            return !string.IsNullOrEmpty(text) && !text.StartsWith("[") ? text : fallback;
        }
    }
}
