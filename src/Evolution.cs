/*
 * Decides whether a party mon may evolve, and carries the evolution out. Blocker is the single
 * gate: Available, Start, OnSocketed and Announce all treat its null result as ready, and Describe
 * renders the same conditions as menu text. Start brings the mon out if needed and attaches an
 * EvolveSequence, whose callback calls Finish when the glow ends. Finish checks the item again,
 * since it may have left the inventory during the sequence. It then takes the item, swaps the
 * species while keeping the health fraction, respawns the mon and saves the box.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pokeheim;

// Evolution: level and condition thresholds, checked when evolving. Evolving is a
// deliberate action: the mon comes out and stands through a glowing sequence, and the
// target species takes its place at the end.
internal static class Evolution
{
    public const float Seconds = 8f;

    /// <summary>
    /// Null when there is no local player, so Traded is false then and FindItem returns null.
    /// </summary>
    private static Player Me => Player.m_localPlayer;

    // traded in: its original trainer is another player
    public static bool Traded(Mon mon) =>
        Me && !string.IsNullOrEmpty(mon.ot) && mon.ot != Me.GetPlayerName();

    /// <summary>
    /// Falls back to the raw id when no evo item definition has that id.
    /// </summary>
    public static string ItemName(string item) =>
        GameData.Items.evoItems.Find(i => i.id == item)?.name ?? item;

    /// <summary>
    /// Takes the first inventory stack whose drop prefab is named by GameData.EvoItemId for this
    /// item, or null.
    /// </summary>
    private static ItemDrop.ItemData FindItem(string item)
        => Me?.GetInventory().GetAllItems().Find(i =>
            i.m_dropPrefab && i.m_dropPrefab.name == GameData.EvoItemId(item));

    // why this mon can't evolve by choice, or null if it can
    public static string Blocker(Mon mon, EvolutionDef e)
    {
        // Checks run in this order and only the first failure is reported, so a mon short on both
        // level and item is told only the level.
        if (!GameData.Species.ContainsKey(e.to)) return "not in the mod yet";
        if (!string.IsNullOrEmpty(e.other)) return "a later update";
        if (mon.level < e.level) return $"Lv {e.level}";
        // The sign of Atk minus Def must match exactly: Atk 12 and Def 9 give 1, which passes only
        // when physical is 1.
        if (e.physical is int sign && System.Math.Sign(mon.Stat(Stat.Attack) - mon.Stat(Stat.Defense)) != sign)
            return sign > 0 ? "Atk above Def" : sign < 0 ? "Atk below Def" : "Atk equal to Def";
        if (e.time == "day" && !EnvMan.IsDay()) return "daytime";
        if (e.time == "night" && EnvMan.IsDay()) return "night";
        // Null with no local player, so any evolution tied to a biome is blocked then.
        string here = Me ? Me.GetCurrentBiome().ToString() : null;
        if (!string.IsNullOrEmpty(e.biome) && e.biome != here) return Place(e.biome);
        // An evolution with no biome is blocked while the player stands in a biome another of this
        // species' evolutions asks for. If another option lists Swamp, standing in the Swamp gives
        // "to be outside the Swamp".
        if (string.IsNullOrEmpty(e.biome) && mon.Def.evolutions.FirstOrDefault(x => x.biome == here) is EvolutionDef outdoor)
            return "to be outside " + Place(outdoor.biome);
        if (e.trade && !Traded(mon)) return "a trade";
        if (!string.IsNullOrEmpty(e.item) && FindItem(e.item) == null) return "a " + ItemName(e.item);
        return null;
    }

    /// <summary>
    /// Joins the parts with spaces: level 16 with time night gives "at Lv 16 at night". No
    /// conditions give an empty string.
    /// </summary>
    public static string Describe(EvolutionDef e)
    {
        if (!string.IsNullOrEmpty(e.other)) return "(a later update)";
        var parts = new List<string>();
        if (e.level > 0) parts.Add($"at Lv {e.level}");
        if (e.physical is int sign) parts.Add(sign > 0 ? "if Atk > Def" : sign < 0 ? "if Atk < Def" : "if Atk = Def");
        // A trade with an item folds the item into the trade phrase, so the item is not listed
        // twice.
        if (e.trade) parts.Add(string.IsNullOrEmpty(e.item) ? "by trade" : "by trade holding a " + ItemName(e.item));
        else if (!string.IsNullOrEmpty(e.item)) parts.Add("with a " + ItemName(e.item));
        if (!string.IsNullOrEmpty(e.time)) parts.Add(e.time == "day" ? "by day" : "at night");
        if (!string.IsNullOrEmpty(e.biome)) parts.Add("in " + Place(e.biome));
        return string.Join(" ", parts);
    }

    /// <summary>
    /// "Mountain" gives "the Mountains"; any other name gets only "the", as in "the Swamp".
    /// </summary>
    private static string Place(string biome) => biome == "Mountain" ? "the Mountains" : "the " + biome;

    /// <summary>
    /// Falls back to the id for a species that is not loaded, the same case Blocker reports first.
    /// </summary>
    public static string TargetName(EvolutionDef e)
        => GameData.Species.TryGetValue(e.to, out SpeciesDef def) ? def.name : e.to;

    // options whose conditions are all met right now
    public static IEnumerable<EvolutionDef> Available(Mon mon)
        => mon?.Def == null ? Enumerable.Empty<EvolutionDef>()
            : mon.Def.evolutions.Where(e => Blocker(mon, e) == null);

    /// <summary>
    /// A running sequence is recognised only by the component on the mon's out instance.
    /// </summary>
    public static bool Evolving(Mon mon)
    {
        PokeCreature pc = Party.Instance(mon);
        return pc && pc.GetComponent<EvolveSequence>();
    }

    // start evolving now; on refusal the reason, null on success
    public static string Start(Mon mon, EvolutionDef e)
    {
        if (Blocker(mon, e) is string blocker)
            return $"{mon.Def.name} needs {blocker} to evolve into {TargetName(e)}.";
        // Already evolving counts as success, so a repeated request does not stack a second
        // sequence.
        if (Evolving(mon)) return null;
        // Toggle returns an error string when bringing the mon out fails.
        if (!Party.IsOut(mon) && Party.Toggle(mon) is string outError)
            return outError;
        PokeCreature pc = Party.Instance(mon);
        if (!pc) return $"{mon.Def.name} couldn't come out.";
        pc.gameObject.AddComponent<EvolveSequence>().Begin(pc, mon, e);
        return null;
    }

    // a traded mon brought into the world: evolve on the spot if it can
    public static void OnSocketed(Mon mon)
    {
        if (!Traded(mon) || mon.Def == null) return;
        // Takes the first trade evolution whose conditions all hold now. A refusal from Start is
        // shown centre screen.
        if (mon.Def.evolutions.FirstOrDefault(x => x.trade && Blocker(mon, x) == null) is not EvolutionDef e) return;
        Jotunn.Logger.LogInfo($"[Pokeheim] traded {mon.Summary()} (OT {mon.ot}) can evolve into {e.to}: starting");
        if (Start(mon, e) is string reason) Message(reason);
    }

    // a level-up crossing a threshold that could resolve: prompt for a deliberate evolve
    public static void Announce(Mon mon, int oldLevel)
    {
        // Only thresholds in the range from just above oldLevel up to the new level count. Going
        // from 15 to 17 announces a Lv 16 evolution but not a Lv 15 one, and only if every other
        // condition also holds.
        EvolutionDef e = mon.Def?.evolutions.FirstOrDefault(
            x => x.level > oldLevel && x.level <= mon.level && Blocker(mon, x) == null);
        if (e != null)
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                $"{mon.Def.name} can evolve! (Evolve in the party menu)");
    }

    // the item is consumed only now, at the moment of evolving
    public static bool Finish(Mon mon, EvolutionDef e)
    {
        // The old species is kept for the messages after mon.species changes.
        SpeciesDef from = mon.Def;
        ItemDrop.ItemData stone = null;
        // On a missing item the mon is respawned as it was. False makes the sequence remove itself
        // without a cancel message.
        if (!string.IsNullOrEmpty(e.item) && (stone = FindItem(e.item)) == null)
        {
            Message($"{from.name} stopped evolving: the {ItemName(e.item)} is gone.");
            Jotunn.Logger.LogInfo($"[Pokeheim] evolution of {mon.Summary()} cancelled: no {e.item} at the end");
            Party.Respawn(mon);
            return false;
        }
        if (stone != null) Me.GetInventory().RemoveItem(stone, 1);
        SpeciesDef to = GameData.Species[e.to];
        // Health keeps its fraction, with MaxHp read again after the species switch: 30 of 40 is
        // 0.75, and a new max of 60 gives 45. Fainted mons keep their hp, and Max keeps a living
        // mon at 1 or more.
        float frac = mon.MaxHp > 0 ? mon.hp / mon.MaxHp : 1f;
        mon.species = to.id;
        if (!mon.fainted) mon.hp = Mathf.Max(1f, frac * mon.MaxHp);
        Jotunn.Logger.LogInfo($"[Pokeheim] evolved {from.name} -> {mon.Summary()}" +
            (stone != null ? $" (used a {e.item})" : ""));
        Pokedex.Caught(to.id);
        // The respawn rebuilds the out instance. The instance is fetched again afterwards so the
        // effects play on it.
        Party.Respawn(mon);
        Box.Save();
        Message($"Congratulations! Your {from.name} evolved into {to.name}!");
        PokeCreature pc = Party.Instance(mon);
        if (pc) { Fx.Play(Fx.Evolved, pc.Character.GetCenterPoint()); Fx.Cry(to, pc.transform.position); }
        return true;
    }

    public static void Message(string text) =>
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text);
}
