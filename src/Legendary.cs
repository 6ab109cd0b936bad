using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Pokeheim;

/// <summary>
/// The altar legendaries: their tiers and groups, spawning a group as shrine bosses, turning a
/// body into a boss on every peer, and what a member's fall sets off: the kill, the members that
/// come after it, and once the whole group has fallen, the reward for the member picked at the
/// offering.
/// </summary>
internal static class Legendary
{
    /// <summary>
    /// The member the reward is for and the player who woke the group, on each member's ZDO.
    /// </summary>
    private const string ZdoPick = "ph_pick";
    private const string ZdoWho = "ph_who";
    private const string RewardRpc = "PH_LegendReward";

    public static LegendaryTierDef Tier(string tierId) =>
        tierId == null ? null : GameData.Items.legendaryTiers.Find(t => t.id == tierId);

    public static AltarDef GroupOf(string species) => Altars.All.Find(a => a.members.Any(m => m.species == species));

    public static LegendaryTierDef TierOf(string species) => Tier(GroupOf(species)?.tier);

    public static string[] Members(AltarDef group) =>
        group == null ? new string[0] : group.members.Select(m => m.species).ToArray();

    /// <summary>A won legendary is a world key, so every player sees it claimed.</summary>
    private static string ClaimKey(string species) => "ph_legend_" + species;

    public static bool Claimed(string species) =>
        ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(ClaimKey(species));

    /// <summary>Living altar bosses within r of c.</summary>
    public static Character[] Alive(Vector3 c, float r) =>
        Character.GetAllCharacters().Where(ch => ch && !ch.IsDead() && PokeCreature.Of(ch) is { IsShrineBoss: true }
            && Vector3.Distance(ch.transform.position, c) <= r).ToArray();

    private static int Level(LegendaryTierDef tier, SpeciesDef def) =>
        tier != null && tier.level > 0 ? tier.level : GameData.BandFor(def).maxLevel;

    /// <summary>The member's share of its tier's health; members without a share split it evenly.</summary>
    internal static float PlannedHp(AltarDef group, AltarMemberDef m)
    {
        float health = Tier(group.tier)?.health ?? 0f;
        return health * (m.share > 0f ? m.share : 1f / group.members.Count);
    }

    /// <summary>
    /// Spawns one member as a shrine boss at the tier's level, with its share of the tier's health
    /// (the wild health of its Mon when the tier gives none).
    /// </summary>
    public static bool Spawn(SpeciesDef def, AltarDef group, Vector3 pos, string pick, string who)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(CreatureFactory.PrefabName(def));
        AltarMemberDef m = group.members.Find(x => x.species == def.id);
        if (!prefab || m == null)
        {
            Logger.LogWarning($"[Pokeheim] altar {group.id}: cannot spawn {def.id} ({(prefab ? "not a member" : "no prefab")})");
            return false;
        }
        Mon mon = Mon.Roll(def, Level(Tier(group.tier), def));
        float hp = PlannedHp(group, m);
        if (hp <= 0f) hp = mon.MaxHp * Pokeheim.HpScale.Value * Pokeheim.WildHealth.Value;
        GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
        // written before the body starts, so its Start reads it as a boss (PokeCreature)
        ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
        zdo.Set(PokeCreature.ZdoMon, mon.ToJson());
        zdo.Set(PokeCreature.ZdoBoss, true);
        zdo.Set(PokeCreature.ZdoBossHp, hp);
        zdo.Set(ZdoPick, pick ?? "");
        zdo.Set(ZdoWho, who ?? "");
        Logger.LogInfo($"[Pokeheim] altar {group.id}: {def.id} Lv {mon.level} spawns at {pos:F0} with {hp:0} HP");
        return true;
    }

    /// <summary>
    /// On every peer, when a shrine boss starts: the game's boss flag, its size and stagger, its
    /// mechanic, flight and special, and its place in the fight.
    /// </summary>
    public static void Setup(PokeCreature pc)
    {
        string id = pc.Mon.Def.id;
        AltarDef group = GroupOf(id);
        AltarMemberDef m = group?.members.Find(x => x.species == id);
        pc.Character.m_boss = true;
        if (m == null)
        {
            Logger.LogWarning($"[Pokeheim] shrine boss {id} is in no altar group: fights as a plain boss");
            return;
        }
        pc.BossScale = m.bossScale;
        pc.transform.localScale *= m.bossScale;
        pc.Character.m_staggerDamageFactor = m.staggerFactor;
        BossMechanic.Add(pc, group);
        if (m.role == "flight" && !pc.GetComponent<BirdFlight>()) pc.gameObject.AddComponent<BirdFlight>();
        if (!pc.GetComponent<BossSpecial>()) pc.gameObject.AddComponent<BossSpecial>();
        ZDO zdo = pc.GetComponent<ZNetView>().GetZDO();
        BossFight fight = BossFight.Join(pc, group, m, zdo.GetString(ZdoPick), zdo.GetString(ZdoWho));
        if (!pc.GetComponent<BossLoop>()) pc.gameObject.AddComponent<BossLoop>();
        Logger.LogInfo($"[Pokeheim] altar {group.id}: {id} joins the fight at {fight.Spot:F0}" +
            $"{(m.role != "" ? " as " + m.role : "")} (x{m.bossScale:0.#} size, {(fight.Looped ? "attack loop" : "turns")})");
    }

    /// <summary>
    /// A shrine boss fell (on its owner): the kill pays the party, the others hear of it, members
    /// that come after it spawn, and the last fall ends the fight with the reward.
    /// </summary>
    public static void OnDeath(PokeCreature pc)
    {
        BossFight fight = BossFight.Of(pc.Character);
        if (fight != null && !fight.Fall(pc)) return;
        Progress.AnnounceKill(pc.Character);
        if (fight == null) return;
        string id = pc.Mon?.Def?.id ?? "";
        AltarDef group = fight.Group;
        Logger.LogInfo($"[Pokeheim] altar {group.id}: {id} falls ({fight.Fallen}/{group.members.Count})");
        foreach (PokeCreature other in fight.Members.Where(fight.Standing))
            other.GetComponent<BossMechanic>()?.OnMemberDeath(id);
        bool coming = false;
        foreach (AltarMemberDef m in group.members)
        {
            if (m.after.Length == 0 || !m.after.All(fight.HasFallen) || !GameData.Species.TryGetValue(m.species, out SpeciesDef def)
                || !fight.Call(m.species)) continue;
            coming |= Spawn(def, group, fight.Spot + Vector3.up, fight.Pick, fight.Who);
        }
        if (fight.Fallen < group.members.Count && (coming || fight.Members.Any(fight.Left))) return;
        fight.End();
        bool won = fight.Fallen >= group.members.Count;
        Player local = Player.m_localPlayer;
        if (won && local && Vector3.Distance(local.transform.position, fight.Spot) < 100f)
            local.Message(MessageHud.MessageType.Center, $"{group.title}: defeated!");
        if (!won || fight.Pick == "" || Claimed(fight.Pick))
        {
            Logger.LogInfo($"[Pokeheim] altar {group.id}: the fight is over, no reward ({(!won ? "not every member came" : fight.Pick == "" ? "all claimed" : fight.Pick + " already claimed")})");
            return;
        }
        ZoneSystem.instance.SetGlobalKey(ClaimKey(fight.Pick));
        Logger.LogInfo($"[Pokeheim] altar {group.id}: defeated, {fight.Pick} is won by {fight.Who}");
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RewardRpc, fight.Pick, fight.Who, Level(Tier(group.tier), GameData.Species[fight.Pick]));
    }

    public static void RegisterRpcs()
    {
        ZRoutedRpc.instance.Register<string, string, int>(RewardRpc, OnReward);
        // the boss fights' own RPCs (and BossLoop.Kinds) come with the altars'
        BossAttacks.RegisterRpcs();
        BossMotion.RegisterRpcs();
        Slam.RegisterRpcs();
    }

    /// <summary>The player who woke the group gets the won legendary in a bound rune of its tier.</summary>
    private static void OnReward(long sender, string species, string who, int level)
    {
        Player p = Player.m_localPlayer;
        if (!p || p.GetPlayerName() != who || !GameData.Species.TryGetValue(species, out SpeciesDef def)) return;
        string biome = TierOf(species)?.biome;
        RuneDef rune = GameData.Items.runes.Find(r => r.biome == biome) ?? GameData.Items.runes[0];
        Mon mon = Mon.Roll(def, level);
        mon.rune = rune.biome;
        mon.ot = who;
        BoundRune.Give(p, rune, mon, who);
        Pokedex.Caught(def.id);
        p.Message(MessageHud.MessageType.Center, $"{def.name} joins you!");
        Logger.LogInfo($"[Pokeheim] altar reward: {mon.Summary()} in a Bound {rune.name}");
    }

    /// <summary>
    /// ph_shrinefight: the group (the first by default, or the group of a named member, who is
    /// then the reward) spawns around the player.
    /// </summary>
    public static string Command(string arg, Vector3 at, string playerName)
    {
        AltarDef group = arg == "" ? Altars.All.FirstOrDefault() : Altars.Get(arg) ?? GroupOf(arg);
        if (group == null)
            return "Usage: ph_shrinefight [group|member]. Groups: " +
                string.Join("; ", Altars.All.Select(a => a.id + " (" + string.Join(", ", Members(a)) + ")"));
        List<string> open = Members(group).Where(s => !Claimed(s)).ToList();
        string pick = Members(group).Contains(arg) ? arg : open.Count > 0 ? open[Random.Range(0, open.Count)] : "";
        List<AltarMemberDef> first = group.members.Where(m => m.after.Length == 0).ToList();
        var spawned = new List<string>();
        for (int i = 0; i < first.Count; i++)
        {
            if (!GameData.Species.TryGetValue(first[i].species, out SpeciesDef def)) continue;
            float a = i * Mathf.PI * 2f / first.Count;
            Vector3 p = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 10f;
            p.y = ZoneSystem.instance.GetSolidHeight(p) + 1f;
            if (Spawn(def, group, p, pick, playerName)) spawned.Add(def.name);
        }
        Logger.LogInfo($"[Pokeheim] ph_shrinefight {group.id}: {spawned.Count} spawned, pick {(pick == "" ? "none" : pick)}");
        return spawned.Count == 0 ? $"{group.title}: no member could spawn (no model in this build)."
            : $"{group.title}: {string.Join(", ", spawned)} around you. Reward: {(pick == "" ? "none (all claimed)" : pick)}.";
    }

    /// <summary>
    /// ph_bosscheck &lt;id&gt;: the member's level and health, and what its special (and slam) does to
    /// the local player, as MoveRunner works out a shrine boss's hit on a player.
    /// </summary>
    public static string Check(string speciesId)
    {
        AltarDef group = GroupOf(speciesId);
        LegendaryTierDef tier = Tier(group?.tier);
        if (tier == null || !GameData.Species.TryGetValue(speciesId, out SpeciesDef def))
            return "Usage: ph_bosscheck <species id>. Altar members: " + string.Join(", ", Altars.All.SelectMany(Members));
        AltarMemberDef m = group.members.Find(x => x.species == speciesId);
        Mon mon = Mon.Roll(def, Level(tier, def));
        float hp = PlannedHp(group, m);
        string head = $"{def.name} ({group.title}, tier {tier.id}): Lv {mon.level}, " +
            $"{(hp > 0f ? hp : mon.MaxHp * Pokeheim.HpScale.Value * Pokeheim.WildHealth.Value):0} HP";
        Player p = Player.m_localPlayer;
        if (!p || !GameData.Moves.TryGetValue(def.special ?? "", out MoveDef move)) return head + ", no special move.";
        BiomeDef band = GameData.BandForBiome(WorldGenerator.instance.GetBiome(p.transform.position)) ?? GameData.BandFor(def);
        int lv = mon.level;
        float hit = band.mobHit * Stats.MoveDamage(lv, move.power, mon.Stat(move.physical ? 1 : 3), Stats.RefStat(2, lv))
            / Stats.MoveDamage(lv, 80f, Stats.RefStat(1, lv), Stats.RefStat(2, lv)) * Pokeheim.WildDamage.Value;
        float max = p.GetMaxHealth();
        float cap = Mathf.Min(max * 0.5f, move.IsSpecial ? Stats.BossSpecialCap(max) : Stats.BossMoveCap(max));
        return head + $"; {move.name} (power {move.power:0}) hits you for {hit * 0.85f:0}-{hit:0} before types, " +
            $"capped at {cap:0} of your {max:0} HP" + (m.slamShare > 0f ? $"; its slam hits for {Stats.BossSlamHit(max, m.slamShare):0}" : "") + ".";
    }

    private static float _perfAt;
    private static int _perfFrame;

    /// <summary>ph_perf, every 5 s: fps, players, Runemon near, fights, and our code's ms per second.</summary>
    public static void LogPerf(Vector3 at)
    {
        float seconds = Mathf.Max(0.1f, Time.unscaledTime - _perfAt);
        int frames = Time.frameCount - _perfFrame;
        _perfAt = Time.unscaledTime;
        _perfFrame = Time.frameCount;
        List<PokeCreature> near = Character.GetAllCharacters().Select(PokeCreature.Of)
            .Where(pc => pc && Vector3.Distance(pc.transform.position, at) < 100f).ToList();
        Logger.LogInfo($"[Pokeheim] ph_perf: {frames / seconds:0} fps, {Player.GetAllPlayers().Count} players, " +
            $"{near.Count} Runemon within 100 m ({near.Count(pc => pc.IsCompanion)} party, {near.Count(pc => pc.IsShrineBoss)} altar bosses), " +
            $"{BossFight.Count} fights; ms per s: {Perf.Drain(seconds)}; switches {Perf.Active()}");
        Perf.DescribeNew();
    }
}
