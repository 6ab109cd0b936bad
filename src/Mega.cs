using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Pokeheim;

internal static class Mega
{
    public const float Seconds = 4f;

    private static Player Me => Player.m_localPlayer;

    // The rule is one special of a kind per party:
    // whatever holds the kind other than `replaced` (for a swap) is the obstacle.
    public static bool IsSpecial(SpeciesDef d) => Kind(d) != null;
    public static string Kind(SpeciesDef d) => d == null ? null : d.IsMega ? "mega" : d.rank;

    public static Mon OtherSpecial(Mon mon, Mon replaced = null, string kind = null)
    {
        kind ??= Kind(mon.Def);
        // Nothing blocks when the kind is null or there is no box data. The mon itself and
        // `replaced` never count.
        var other = kind == null ? null : Box.Data?.mons.Find(m => m.uid != mon.uid && m != replaced && Kind(m.Def) == kind);
        if (other != null) Logger.LogInfo($"[Pokeheim] party rule: {mon.Def.name} blocked, {other.Def.name} is already the party's {kind}");
        return other;
    }

    public static string OnlyOne(Mon other) =>
        $"Only one {Kind(other.Def)} per party: {other.Def.name} is one already.";

    public static string StoneName(string id) => GameData.Items.megaStones.Find(s => s.id == id)?.name ?? id;
    private static ItemDrop.ItemData FindStone(string id) =>
        Me?.GetInventory().GetAllItems().Find(i => i.m_dropPrefab && i.m_dropPrefab.name == GameData.MegaStoneId(id));

    public static IEnumerable<SpeciesDef> Forms(Mon mon) =>
        mon?.Def == null || mon.Def.IsMega || !GameData.Megas.TryGetValue(mon.species, out var forms)
            ? Enumerable.Empty<SpeciesDef>()
            : forms.Where(f => mon.stone == f.stone || FindStone(f.stone) != null);

    public static string Start(Mon mon, SpeciesDef form)
    {
        // A null form means turning back, which only a current Mega can do.
        if (form == null ? !mon.Def.IsMega : !Forms(mon).Contains(form)) return null;      // gone / not megable
        // The party rule is checked before the mon is brought out, so a blocked request leaves the
        // party as it was.
        if (form != null && OtherSpecial(mon, kind: "mega") is { } other) return OnlyOne(other); // party rule first
        if (Evolution.Evolving(mon)) return null;
        // The sequence runs on the live body, so a stored mon is brought out first. Any error from
        // that is returned as is.
        if (!Party.IsOut(mon)) { var onErr = Party.Toggle(mon); if (onErr != null) return onErr; }
        var pc = Party.Instance(mon);
        if (!pc) return $"{mon.Def.name} couldn't come out.";
        if (form != null)
            pc.gameObject.AddComponent<EvolveSequence>().Begin(pc, mon, Seconds, $"{mon.Def.name}'s {StoneName(form.stone)} is reacting!",
                $"is Mega Evolving into {form.id}", () => Finish(mon, form), "stopped Mega Evolving");
        else
            pc.gameObject.AddComponent<EvolveSequence>().Begin(pc, mon, Seconds, $"{mon.Def.name} is turning back...",
                "is turning back", () => TurnBack(mon, "Mega button"), "stopped turning back");
        return null;
    }

    // At the end of the sequence: another Mega may have appeared meanwhile, or the stone may
    // have left the bag; either stops here and the mon respawns.
    // The stone is taken only once nothing else stands in the way.
    private static bool Finish(Mon mon, SpeciesDef form)
    {
        // The check runs again at the end, because the party may have changed during the
        // Seconds-long sequence.
        if (OtherSpecial(mon, kind: "mega") is { } other)
        {
            Evolution.Message($"{mon.Def.name} stopped Mega Evolving: {other.Def.name} is a Mega too.");
            Logger.LogInfo($"[Pokeheim] Mega Evolution of {mon.Summary()} cancelled at the end: {other.Def.name} is a Mega too");
            Party.Respawn(mon);
            return false;
        }
        // A stone the mon already holds needs no bag copy and is not taken again.
        if (mon.stone != form.stone)
        {
            var stone = FindStone(form.stone);
            if (stone == null) { Evolution.Message($"{mon.Def.name} stopped Mega Evolving: the {StoneName(form.stone)} is gone."); Logger.LogInfo($"[Pokeheim] Mega Evolution of {mon.Summary()} cancelled at the end: the {StoneName(form.stone)} is gone"); Party.Respawn(mon); return false; }
            // The bag stone is removed first. The old held stone is returned next, while mon.stone
            // still names it, and is only then overwritten.
            Me.GetInventory().RemoveItem(stone, 1);
            if (mon.stone != null) GiveStone(mon.stone);   // the old stone goes back to the inventory
            Logger.LogInfo($"[Pokeheim] {mon.Def.name} now holds the {form.stone}" + (mon.stone != null ? $" ({mon.stone} back to the inventory)" : ""));
            mon.stone = form.stone;
        }
        var fromName = mon.Def.name;
        // The current species is stored before SetSpecies so TurnBack can restore it.
        mon.baseSpecies = mon.species;
        SetSpecies(mon, form.id);
        Logger.LogInfo($"[Pokeheim] Mega Evolved {fromName} -> {mon.Summary()} (stone {mon.stone})");
        NewBody(mon);
        return true;
    }

    public static bool TurnBack(Mon mon, string why)
    {
        // Returns false for a mon that is not transformed.
        if (string.IsNullOrEmpty(mon.baseSpecies)) return false;
        var fromName = mon.Def?.name ?? mon.species;
        SetSpecies(mon, mon.baseSpecies);
        mon.baseSpecies = null;
        Logger.LogInfo($"[Pokeheim] {fromName} turned back ({why}) -> {mon.Summary()}");
        NewBody(mon);
        return true;
    }

    private static void SetSpecies(Mon mon, string id)
    {
        // The share is taken before the species changes, because MaxHp follows the species.
        // Example: 30 of 60 hp is 0.5, so with a new max of 90 the mon has 45.
        var share = mon.Def != null && mon.MaxHp > 0 ? mon.hp / mon.MaxHp : 1f;
        mon.species = id;
        // A fainted mon keeps its hp as it is. A live one never drops below 1 from the change.
        if (!mon.fainted) mon.hp = Mathf.Max(1, share * mon.MaxHp);   // keep the same share of the new max
    }

    private static void NewBody(Mon mon)
    {
        // Respawning builds the body for the new species, so Instance is looked up only
        // afterwards.
        Party.Respawn(mon);
        Box.Save();
        if (Party.Instance(mon) is { } pc)
        {
            Fx.Play(Fx.Evolved, pc.Character.GetCenterPoint());
            Fx.Cry(mon.Def, pc.transform.position);
        }
    }

    private static void GiveStone(string id)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(GameData.MegaStoneId(id));
        if (!prefab || !Me) return;
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;   // stamp the clone's origin
        item.m_stack = 1;
        BoundRune.AddOrDrop(Me, item);
    }
}

// Marks the model's own renderers so HideVanilla leaves them alone.
public class ModelPart : MonoBehaviour { }

// While a mon is out, the dummy renders nothing of its own: humanoid gear would clip through the model.
// Checked every 0.5s.
public class HideVanilla : MonoBehaviour
{
    private float _next;

    private void LateUpdate()
    {
        // Checked every 0.5s, since scanning all child renderers each frame costs time.
        if (Time.time < _next) return;
        _next = Time.time + 0.5f;
        var sw = Perf.Begin();
        foreach (var r in GetComponentsInChildren<Renderer>())
            if ((r is MeshRenderer || r is SkinnedMeshRenderer) && r.enabled && !r.GetComponentInParent<ModelPart>()) r.enabled = false;
        Perf.End("hidevanilla", sw);
    }
}
