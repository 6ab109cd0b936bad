using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Pokeheim
{
    // XP and EVs: a kill is shared with every party member nearby, each getting the full share. EVs cap at 252 per stat and 510 in all.
    static class Progress
    {
        public const string KillRpc = "Pokeheim_Kill";
        public const float ShareRange = 60f;

        // A body with a Pokémon pays its species's base yield scaled by its level; any other pays by its health.
        public static int XpFor(Character victim)
        {
            var pc = PokeCreature.Of(victim);
            var mon = pc != null ? pc.Mon : null;
            // A wild body pays half as much as a trained one; for example a base of 64 at level 21
            // gives 96 wild and 192 trained.
            if (mon?.Def != null) return Mathf.Max(1, mon.Def.baseExp * mon.level / (pc.IsWild ? 14 : 7));
            return Mathf.Max(1, Mathf.RoundToInt(victim.GetMaxHealth() * Pokeheim.XpPerHealth.Value));
        }

        public static void AnnounceKill(Character victim)
        {
            var where = victim.transform.position;
            int baseXp = XpFor(victim);
            string species = PokeCreature.Of(victim)?.Mon?.Def?.id ?? "";
            // Sent to every peer, so each player's client shares the kill with its own party.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, KillRpc, where, baseXp, species);
            else OnKill(where, baseXp, species);
        }

        public static void OnKill(Vector3 where, int baseXp, string species)
        {
            Player viewer = Player.m_localPlayer;
            // Only a player within range of the kill shares it, and then only party members within
            // range of that player.
            if (!viewer || Vector3.Distance(viewer.transform.position, where) > ShareRange) return;
            int xp = Mathf.RoundToInt(baseXp * Pokeheim.XpScale.Value);
            SpeciesDef def;
            // Only a known species gives EVs; any other kill gives just XP.
            int[] yield = GameData.Species.TryGetValue(species ?? "", out def) ? def.evYield : null;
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
            for (int i = 0; i < 6 && held < 510; i++)
            {
                // For example, with 508 held, a yield of 3 adds only 2.
                int gain = Mathf.Min(yield[i], 252 - mon.evs[i], 510 - held);
                if (gain <= 0) continue;
                mon.evs[i] += gain;
                held += gain;
            }
        }

        public static void Gain(Mon mon, int xp)
        {
            if (mon.level >= 100 || xp <= 0) return;
            int cap = Belt.LevelCap;
            // Xp at the cap is discarded and not banked.
            if (mon.level >= cap) { Logger.LogInfo(string.Format("[Pokeheim] {0} at the level cap {1}: {2} XP lost", mon.Def.name, cap, xp)); return; }
            mon.xp += xp;
            int newLevel = Mathf.Min(cap, Stats.LevelForXp(mon.Def.growthRate, mon.xp));
            // Stored xp is held at the floor of the cap level, so raising the cap later starts
            // from that level's floor.
            mon.xp = Mathf.Min(mon.xp, Stats.XpForLevel(mon.Def.growthRate, cap));
            Logger.LogInfo(string.Format("[Pokeheim] {0} +{1} XP ({2})", mon.Def.name, xp, mon.xp));
            PartyOverlay.ShowXp(mon, xp);
            if (newLevel > mon.level) SetLevel(mon, newLevel);
            Box.Save();
        }

        public static void SetLevel(Mon mon, int level)
        {
            // Health keeps its fraction across the level change, and a member that hasn't fainted
            // stays at no less than 1.
            float frac = mon.MaxHp > 0 ? mon.hp / mon.MaxHp : 1f;
            int was = mon.level;
            mon.level = Mathf.Clamp(level, 1, 100);
            int floor = Stats.XpForLevel(mon.Def.growthRate, mon.level), next = Stats.XpForLevel(mon.Def.growthRate, mon.level + 1);
            // Xp outside the new level's range is reset to its floor, so a level set directly
            // keeps xp and level in step.
            if (mon.xp < floor || mon.xp >= next) mon.xp = floor;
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
            var at = pc ? pc.Character.GetCenterPoint() : Player.m_localPlayer ? ((Character)Player.m_localPlayer).GetCenterPoint() : Vector3.zero;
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
        static bool Prefix(Character __instance)
        {
            // Any error falls back to the game's normal death, so a body is never left neither
            // dead nor fainted.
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
            // Only the exact instance held in the box faints; a copy that no longer matches dies
            // normally.
            if (pc && pc.IsCompanion && pc.Mon != null && Box.Find(pc.Mon.uid) == pc.Mon)
            {
                // A second death call during fainting is swallowed and never faints twice.
                if (!pc.Fainting)
                {
                    pc.Fainting = true;
                    Party.Faint(pc);
                }
                return false;
            }
            __instance.GetComponentInChildren<PokeRig>()?.Faint();
            if (pc && pc.IsCompanion) return true;
            if (pc && pc.WildMythical) Logger.LogInfo("[Pokeheim] wild mythical " + pc.Mon.Summary() + " fainted: no drops, can be sighted again");
            else if (pc && pc.IsShrineBoss) Legendary.OnDeath(pc);
            else if (pc?.Mon != null) pc.DropSpirit();
            // A shrine boss reports through Legendary, and a companion has already returned above,
            // so neither announces a kill.
            if (!pc || !pc.IsShrineBoss) Progress.AnnounceKill(__instance);
            return true;
        }
    }
}
