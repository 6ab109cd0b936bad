using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Log = Jotunn.Logger;

namespace Pokeheim;

// eating a known food feeds it to the party instead
[HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
internal static class FeedPatch
{
    private static bool Prefix(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
    {
        var food = GameData.Items.foods.Find(f => f.id == item?.m_dropPrefab?.name);
        // Unknown foods and other players fall through to normal eating.
        if (food == null || __instance != Player.m_localPlayer) return true;
        var fed = Party.FeedParty(food);
        __result = fed != null;
        // One item is taken only when someone was fed; returning false skips the game's own
        // consumption either way.
        if (fed != null) inventory.RemoveItem(item, 1);
        __instance.Message(MessageHud.MessageType.Center,
            fed != null ? $"{fed.Def.name} ate the {food.name}."
            : food.effect == "revive" ? "Nobody in your party has fainted."
            : "Your party is already at full health.");
        return false;
    }
}

// the party is mirrored into the box and the box saved whenever the local player is saved
[HarmonyPatch(typeof(Player), "Save")]
internal static class SaveBoxPatch
{
    private static void Prefix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        // The party is mirrored before the box is saved, so the saved box holds the members'
        // current state.
        Party.MirrorAll();
        Box.Save();
    }
}

// a companion can't be hit while its trainer is dodging
[HarmonyPatch(typeof(Character), nameof(Character.IsDodgeInvincible))]
internal static class PartyDodgePatch
{
    private const float MissGap = 0.8f;
    private static readonly Dictionary<Character, float> LastMiss = new();

    private static void Postfix(Character __instance, ref bool __result)
    {
        // An already invincible hit, players and non-companions keep the game's answer.
        if (__result || __instance.IsPlayer() || PokeCreature.Of(__instance) is not { } pc || !pc.IsCompanion) return;
        var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
        // The owner is read from the creature's ZDO, so this works on any client that sees both.
        var owner = zdo != null ? Player.GetPlayer(zdo.GetLong("ph_owner", 0L)) : null;
        __result = owner && owner.IsDodgeInvincible();
        if (__result && owner == Player.m_localPlayer && pc.Mon?.Def != null)
        {
            // Within MissGap of the last shown miss nothing is shown again, so one dodge over many
            // hits shows one miss.
            if (LastMiss.TryGetValue(__instance, out var t) && Time.time - t < MissGap) return;
            // The whole table is cleared past 32 entries, which only resets the spacing of misses.
            if (LastMiss.Count > 32) LastMiss.Clear();
            LastMiss[__instance] = Time.time;
            PartyOverlay.ShowMiss(pc.Mon);
            Log.LogInfo($"[Pokeheim] {pc.Mon.Def.name} dodged a hit with its trainer");
        }
    }
}

// when the local player starts a dodge, the party hops along
[HarmonyPatch(typeof(Player), "UpdateDodge")]
internal static class PartyHopPatch
{
    private static bool _wasDodging;

    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        var on = __instance.InDodge();
        // Only the rising edge starts a hop; holding a dodge doesn't restart it every frame.
        if (on && !_wasDodging)
            foreach (var pc in Party.OutNow()) PartyHop.Begin(pc, __instance.transform.forward);
        _wasDodging = on;
    }
}

// A transform-only offset over the visual's pose, rebuilt from the rest position every LateUpdate,
// after the animator has posed the visual.
public class PartyHop : MonoBehaviour
{
    private const float Duration = 0.45f;       
    private const float Side = 1f;              // m, along the dodge direction
    private const float Height = 0.5f;          // m, peak of the arc

    private static readonly AccessTools.FieldRef<Character, GameObject> Visual =
        AccessTools.FieldRefAccess<Character, GameObject>("m_visual");

    private Transform _visual;
    private Vector3 _base;
    private Vector3 _dir;
    private float _t;

    public static void Begin(PokeCreature pc, Vector3 dir)
    {
        var go = Visual(pc.Character);
        if (!go || !go.transform.parent) return;               // nothing to lift
        var hop = pc.GetComponent<PartyHop>();
        // The rest position is recorded only when the component is first added; a new dodge during
        // a hop restarts the arc without taking the lifted pose as its rest.
        if (!hop) { hop = pc.gameObject.AddComponent<PartyHop>(); hop._visual = go.transform; hop._base = go.transform.localPosition; }
        hop._dir = dir;
        hop._t = 0;
    }

    private void LateUpdate()
    {
        _t += Time.deltaTime;
        var n = Mathf.Clamp01(_t / Duration);
        var wave = Mathf.Sin(n * Mathf.PI);                    // up and back over the roll
        // The offset is built in world space and converted into the parent's local space, so the
        // hop goes along the dodge direction whatever way the model faces.
        _visual.localPosition = _base + _visual.parent.InverseTransformVector((_dir * Side + Vector3.up * Height) * wave);
        if (n >= 1f) Destroy(this);
    }

    // put the visual back where it was
    private void OnDestroy() { if (_visual) _visual.localPosition = _base; }
}

// Console switches and timings for the boss fight's characters.
internal static class Perf
{
    public static readonly string[] Switches = { "animators", "renderers", "shadows", "flight", "specials", "event" };
    private static readonly HashSet<string> Off = new();
    private static readonly Dictionary<string, double> Ms = new();
    public static bool Logging;
    private static float _nextLog;

    /// <summary>
    /// With nothing switched off the lookup is skipped.
    /// </summary>
    public static bool IsOff(string name) => Off.Count > 0 && Off.Contains(name);

    public static long Begin() => System.Diagnostics.Stopwatch.GetTimestamp();
    public static void End(string name, long start)
    {
        var ms = (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        Ms.TryGetValue(name, out var t);
        Ms[name] = t + ms;
    }

    public static string Drain(float seconds)
    {
        var line = string.Join(", ", Ms.OrderByDescending(p => p.Value).Take(8)
            .Select(p => $"{p.Key} {p.Value / Mathf.Max(0.1f, seconds):0.00}"));
        Ms.Clear();
        return line.Length == 0 ? "nothing timed" : line;
    }

    // every 5 s while Logging is on
    public static void Tick()
    {
        var player = Player.m_localPlayer;
        if (!Logging || !player || Time.unscaledTime < _nextLog) return;
        _nextLog = Time.unscaledTime + 5;
        Legendary.LogPerf(player.transform.position);
    }
    public static string Active() => Off.Count == 0 ? "all on" : "off: " + string.Join(" ", Off);

    public static string Toggle(string name)
    {
        if (!Switches.Contains(name)) return "Switches: " + string.Join(", ", Switches) + ". Now: " + Active();
        // Add returns false when the name is already off, which turns the switch back on.
        var off = Off.Add(name);
        if (!off) Off.Remove(name);
        Apply();
        return name + " " + (off ? "OFF" : "on") + " for the altar birds. Now: " + Active();
    }

    // animators, renderers and shadows of the fight's models follow the switches
    public static void Apply()
    {
        foreach (var c in BossFight.Characters)
        {
            foreach (var a in c.GetComponentsInChildren<Animator>(true)) a.enabled = !IsOff("animators");
            foreach (var r in c.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.GetComponentInParent<ModelPart>()) continue;   // only the models' own renderers
                if (r is ParticleSystemRenderer) continue;             // particles stay
                r.enabled = !IsOff("renderers");
                r.shadowCastingMode = IsOff("shadows") ? UnityEngine.Rendering.ShadowCastingMode.Off
                    : UnityEngine.Rendering.ShadowCastingMode.On;
            }
        }
    }

    // one line per character not described yet: skinned meshes under model parts, with triangle and
    // bone counts, animators, and the skinning settings in use
    private static readonly HashSet<Character> Described = new();
    public static void DescribeNew()
    {
        foreach (var c in BossFight.Characters)
        {
            if (!Described.Add(c)) continue;
            var tris = 0; var bones = 0; var n = 0;
            var skins = new List<string>();
            foreach (var sk in c.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!sk.GetComponentInParent<ModelPart>()) continue;
                n++;
                // Index counts are divided by three, which assumes triangle topology for each
                // submesh.
                if (sk.sharedMesh) for (var s = 0; s < sk.sharedMesh.subMeshCount; s++) tris += (int)(sk.sharedMesh.GetIndexCount(s) / 3);
                bones += sk.bones.Length;
                skins.Add($"quality {sk.quality}, offscreen {sk.updateWhenOffscreen}, shadows {sk.shadowCastingMode}");
            }
            var anim = c.GetComponentsInChildren<Animator>(true).Length;
            Log.LogInfo($"[Pokeheim] ph_perf model {CreatureFactory.SpeciesOf(c.gameObject)}: " +
                $"{n} skinned meshes, {tris} triangles, {bones} bones, {anim} animators, " +
                (skins.Count > 0 ? string.Join(" | ", skins.Distinct()) : "no skinned mesh found"));
        }
    }
}

// with the "event" switch off, no forced random event is reported
[HarmonyPatch(typeof(RandEventSystem), "GetForcedEvent")]
internal static class PerfEventPatch
{
    private static bool Prefix(ref string __result)
    {
        if (!Perf.IsOff("event")) return true;
        __result = null;
        return false;
    }
}
