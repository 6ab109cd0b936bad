using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Pokeheim
{
    /// <summary>
    /// The local player's party out in the world. Box.Data holds who is socketed (party), who is out
    /// (active) and every Mon; this keeps the live body of each member that is out, and the slow loop
    /// that revives, heals and gathers them.
    /// </summary>
    internal static class Party
    {
        private static readonly Dictionary<string, PokeCreature> Bodies = new Dictionary<string, PokeCreature>();
        private static Vector3 _stillAt;
        private static float _stillSince;
        private static bool _stacked;

        private static IEnumerable<Mon> Members
            => Box.Data?.party.Select(Box.Find).Where(m => m?.Def != null) ?? Enumerable.Empty<Mon>();

        /// <summary>A fresh list each call, so callers may summon or recall while walking it.</summary>
        public static IEnumerable<PokeCreature> OutNow()
            => Box.Data?.active.Select(uid => Bodies.TryGetValue(uid, out var pc) && pc ? pc : null)
                   .Where(pc => pc).ToList() ?? new List<PokeCreature>();

        public static bool IsOut(Mon mon) => mon != null && Box.Data != null && Box.Data.active.Contains(mon.uid);

        public static PokeCreature Instance(Mon mon)
            => mon != null && Bodies.TryGetValue(mon.uid, out var pc) && pc ? pc : null;

        /// <summary>Sends the mon out, or calls it back when it is out. The refusal, or null.</summary>
        public static string Toggle(Mon mon)
        {
            var data = Box.Data;
            var player = Player.m_localPlayer;
            if (mon?.Def == null || data == null || !player) return "No Runemon to send out.";
            if (IsOut(mon))
            {
                var pc = Instance(mon);
                if (pc)
                {
                    // Mirrored first: the body's health is the only record of the fight it was in.
                    pc.MirrorHealth();
                    Fx.Play(Fx.BallIn, pc.transform.position);
                    Despawn(pc);
                }
                Bodies.Remove(mon.uid);
                data.active.Remove(mon.uid);
                Box.Save();
                Logger.LogInfo($"[Pokeheim] called back {mon.Summary()}");
                return null;
            }
            if (!data.party.Contains(mon.uid)) return $"{mon.Def.name} is not in a belt socket.";
            if (!Belt.Worn()) return Belt.LockedText;
            if (mon.fainted) return $"{mon.Def.name} has fainted." + (Healing.Countdown(mon) is string left ? $" {left}." : "");
            var at = SpotNear(player);
            var body = Spawn(mon, at, player.transform.rotation);
            if (!body) return $"{mon.Def.name} has no model in this build.";
            data.active.Add(mon.uid);
            Box.Save();
            Fx.Play(Fx.BallOut, at);
            Fx.Cry(mon.Def, at);
            // Sent out into a boss fight, it gets the same grace as one that just arrived.
            PartyGrace.Start(body.Character, mon.Def.name);
            Logger.LogInfo($"[Pokeheim] sent out {mon.Summary()}");
            return null;
        }

        /// <summary>A new body for a mon that is out, where the old one stood: after a species change, or
        /// to undo a cancelled evolution (the new body has its AI back).</summary>
        public static void Respawn(Mon mon)
        {
            var old = Instance(mon);
            if (!old) return;
            Bodies.Remove(mon.uid);
            Vector3 at = old.transform.position;
            Quaternion rot = old.transform.rotation;
            Despawn(old);
            if (Spawn(mon, at, rot)) return;
            Box.Data.active.Remove(mon.uid);
            Box.Save();
            Logger.LogWarning($"[Pokeheim] {mon.Summary()} has no model in this build: called back");
        }

        public static void MirrorAll()
        {
            foreach (var pc in OutNow()) pc.MirrorHealth();
        }

        /// <summary>Stats after a level change, onto the body.</summary>
        public static void Refresh(Mon mon) => Instance(mon)?.ApplyFromMon();

        /// <summary>A companion's death: it faints, goes back in its rune and gets back up after
        /// Healing.ReviveSeconds.</summary>
        public static void Faint(PokeCreature pc)
        {
            var mon = pc.Mon;
            mon.fainted = true;
            mon.hp = 0f;
            mon.reviveIn = Healing.ReviveSeconds;
            pc.GetComponentInChildren<PokeRig>()?.Faint();
            Bodies.Remove(mon.uid);
            Box.Data?.active.Remove(mon.uid);
            Despawn(pc);
            Box.Save();
            Evolution.Message($"{mon.Def.name} fainted!");
            Logger.LogInfo($"[Pokeheim] {mon.Summary()} fainted, back on its feet in {Healing.ReviveSeconds:0} s");
        }

        /// <summary>The trainer's death: every member faints, with no countdown; sleep or Rested brings
        /// them back.</summary>
        public static void FaintAll()
        {
            var members = Members.ToList();
            if (members.Count == 0) return;
            foreach (var mon in members)
            {
                if (Instance(mon) is PokeCreature pc) Despawn(pc);
                mon.fainted = true;
                mon.hp = 0f;
                mon.reviveIn = 0f;
            }
            Bodies.Clear();
            Box.Data.active.Clear();
            Box.Save();
            Logger.LogInfo("[Pokeheim] you died: the party fainted");
        }

        public static void ReviveAll() => ReviveFainted("Rested");
        public static void ReviveAfterSleep() => ReviveFainted("slept");

        private static void ReviveFainted(string why)
        {
            var back = Members.Where(m => m.fainted).ToList();
            if (back.Count == 0) return;
            foreach (var mon in back) Revive(mon, 1f);
            Box.Save();
            string names = string.Join(", ", back.Select(m => m.Def.name));
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, $"{names} got back on {(back.Count == 1 ? "its" : "their")} feet.");
            Logger.LogInfo($"[Pokeheim] {why}: revived {names}");
        }

        private static void Revive(Mon mon, float share)
        {
            mon.fainted = false;
            mon.reviveIn = 0f;
            mon.hp = Mathf.Max(1f, mon.MaxHp * share);
        }

        private static void HealFull(Mon mon)
        {
            mon.hp = mon.MaxHp;
            if (Instance(mon) is PokeCreature pc) pc.Character.SetHealth(pc.Character.GetMaxHealth());
        }

        /// <summary>A revive food brings back the first fainted member, any other food fully heals the
        /// most hurt one. The member fed, or null when nobody needed it.</summary>
        public static Mon FeedParty(FoodDef food)
        {
            MirrorAll();
            var members = Members.ToList();
            Mon fed = food.effect == "revive"
                ? members.FirstOrDefault(m => m.fainted)
                : members.Where(m => !m.fainted && Mathf.CeilToInt(m.hp) < m.MaxHp).OrderBy(m => m.hp / m.MaxHp).FirstOrDefault();
            if (fed == null) return null;
            if (fed.fainted) Revive(fed, 1f);
            else HealFull(fed);
            Box.Save();
            Logger.LogInfo($"[Pokeheim] fed {food.name} to {fed.Summary()}");
            return fed;
        }

        /// <summary>Once a second: revive countdowns, bodies brought back, health mirrored, resting heal,
        /// shared meads, cuddles, boss grace, and where the members stand.</summary>
        public static void Tick()
        {
            var player = Player.m_localPlayer;
            var data = Box.Data;
            if (!player || data == null) return;
            foreach (var mon in Members.Where(m => m.fainted && m.reviveIn > 0f).ToList())
            {
                mon.reviveIn = Mathf.Max(0f, mon.reviveIn - 1f);
                if (mon.reviveIn > 0f) continue;
                Revive(mon, Healing.TimerRevive);
                Box.Save();
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, $"{mon.Def.name} got back on its feet.");
                Logger.LogInfo($"[Pokeheim] {mon.Summary()} got back on its feet");
            }
            if (player.IsDead()) return;
            // A member out whose body is gone (unloaded with its zone, or a loaded save) comes back
            // beside you; one no longer socketed or fainted is out no more.
            foreach (var uid in data.active.ToList())
            {
                var mon = Box.Find(uid);
                if (mon?.Def == null || mon.fainted || !data.party.Contains(uid)) data.active.Remove(uid);
                else if (!Instance(mon) && !Spawn(mon, SpotNear(player), player.transform.rotation)) data.active.Remove(uid);
            }
            MirrorAll();
            Rest(player);
            Meads.Tick(player);
            Cuddle.Tick(player);
            PartyGrace.Tick();
            Gather(player);
        }

        // While the trainer is Rested every member heals a share of its max HP a second, faster once
        // the fight is over.
        private static void Rest(Player player)
        {
            if (!player.GetSEMan().GetStatusEffects().Any(se => se is SE_Rested)) return;
            float share = Healing.RestedPerSecond * (Healing.Calm ? Healing.CalmFactor : 1f);
            foreach (var mon in Members.Where(m => !m.fainted))
            {
                var pc = Instance(mon);
                if (pc) { if (!pc.Character.IsDead()) pc.Character.Heal(share * pc.Character.GetMaxHealth(), false); }
                else mon.hp = Mathf.Min(mon.MaxHp, mon.hp + share * mon.MaxHp);
            }
        }

        // Sitting, the party takes the cuddle spots around you; standing still long enough outside a
        // fight, it piles up behind you; one stuck at the leash's wall is brought back.
        private static void Gather(Player player)
        {
            Vector3 you = player.transform.position;
            if (Vector3.Distance(you, _stillAt) > 0.5f || !Healing.Calm) { _stillAt = you; _stillSince = Time.time; }
            var members = OutNow().OrderBy(p => Box.Data.party.IndexOf(p.Mon.uid)).ToList();
            float idle = Pokeheim.StackIdleSeconds.Value;
            bool cuddle = Cuddle.On(player) && Healing.Calm;
            bool stack = members.Count > 0 && idle > 0f && Time.time - _stillSince >= idle && !cuddle && !Boats.On;
            if (stack != _stacked)
            {
                _stacked = stack;
                Logger.LogInfo(stack ? "[Pokeheim] party piles up behind you" : "[Pokeheim] party stops piling up");
            }
            if (Boats.On) return;
            float height = 0f;
            foreach (var pc in members)
            {
                if (pc.GetComponent<ZNetView>() is not ZNetView nview || !nview.IsOwner()) continue;
                if (cuddle) Put(pc, Cuddle.Spot(pc, player), you);
                else if (stack)
                {
                    Put(pc, you - player.transform.forward * 1.5f + Vector3.up * height, you);
                    height += pc.Character.GetHeight();
                }
                else if (Leash.Stuck(pc) && FireSafety.Spot(you - player.transform.forward * 2f, you) is Vector3 back)
                {
                    Put(pc, back, you);
                    Logger.LogInfo($"[Pokeheim] {pc.Mon.Def.name} was stuck: back beside you");
                }
            }
        }

        private static void Put(PokeCreature pc, Vector3 at, Vector3 face)
        {
            if (Vector3.Distance(pc.transform.position, at) < 0.3f) return;
            Vector3 look = face - at;
            look.y = 0f;
            Quaternion rot = look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look) : pc.transform.rotation;
            pc.transform.SetPositionAndRotation(at, rot);
            if (pc.GetComponent<Rigidbody>() is Rigidbody body)
            {
                body.position = at;
                body.linearVelocity = Vector3.zero;
            }
        }

        // Two metres ahead of you, or the nearest spot around you outside a fire.
        private static Vector3 SpotNear(Player player)
        {
            Vector3 you = player.transform.position;
            return (FireSafety.Spot(you + player.transform.forward * 2f, you) ?? you) + Vector3.up * 0.5f;
        }

        private static PokeCreature Spawn(Mon mon, Vector3 at, Quaternion rot)
        {
            var player = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(CreatureFactory.PrefabName(mon.Def)) : null;
            if (!prefab || !player) return null;
            GameObject go = Object.Instantiate(prefab, at, rot);
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            // Not kept with the world: the active list brings the body back, so a saved one would be a twin.
            zdo.Persistent = false;
            zdo.Set(PokeCreature.ZdoMon, mon.ToJson());
            zdo.Set(PokeCreature.ZdoOwner, player.GetPlayerID());
            var pc = go.GetComponent<PokeCreature>();
            // The box's own Mon, so the body's changes are the box's and DeathPatch knows it.
            pc.Mon = mon;
            pc.Character.SetTamed(true);
            if (pc.Character.GetBaseAI() is MonsterAI ai) ai.SetFollowTarget(player.gameObject);
            pc.ApplyFromMon();
            go.AddComponent<SummonTween>();
            Bodies[mon.uid] = pc;
            return pc;
        }

        private static void Despawn(PokeCreature pc)
        {
            var nview = pc.GetComponent<ZNetView>();
            if (nview && nview.IsValid())
            {
                nview.ClaimOwnership();
                ZNetScene.instance.Destroy(pc.gameObject);
            }
            else Object.Destroy(pc.gameObject);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class PlayerDeathPatch
    {
        /// <summary>
        /// Only the local player's own death faints the party; other players' deaths on this client
        /// do nothing.
        /// </summary>
        private static void Prefix(Player __instance)
        { if (__instance == Player.m_localPlayer) Party.FaintAll(); }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "SetSleeping")]
    internal static class SleepPatch
    {
        /// <summary>
        /// The field holds the state before the call, so this fires only on the change from
        /// sleeping to awake, not on every SetSleeping(false).
        /// </summary>
        private static void Prefix(Player __instance, bool sleep, bool ___m_sleeping)
        {
            if (__instance == Player.m_localPlayer && ___m_sleeping && !sleep) Party.ReviveAfterSleep();
        }
    }
}
