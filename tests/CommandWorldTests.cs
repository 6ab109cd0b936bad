/*
 * Drives world cheat commands through the shared Host and checks their printed replies against the
 * live scene. The commands covered are spawning one wild Runemon or a ring of every Runedex
 * species, clearing wild ones while a summoned party member stays, a mythical sighting, placing
 * the Master, and ph_find pins for world sites. Each test runs lines with _host.Run, which returns
 * only what those lines printed. It then queries Unity objects (PokeCreature, MasterNpc, minimap
 * pins, ZDOs) for positions and counts. All tests share one game, so several clear wild Runemon
 * first or send the player back to the saved start afterwards.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Pokeheim;
using UnityEngine;
using Xunit;

/// <summary>The cheats for the world: spawning and clearing Runemon, the mythical, the Master, finding places.</summary>
[Collection("game")]
public class CommandWorldTests
{
    readonly Host _host;
    /// <summary>
    /// xUnit builds a new instance per test while the game is shared, so cheats are forced on here
    /// whatever an earlier test left.
    /// </summary>
    public CommandWorldTests(Host host) { _host = host; _host.Cheats(true); }

    static Transform Me => Player.m_localPlayer.transform;
    /// <summary>
    /// Only creatures that are wild and not dead count, so a corpse left from an earlier test does
    /// not change the counts below.
    /// </summary>
    static List<PokeCreature> Wild() => Object.FindObjectsByType<PokeCreature>(FindObjectsSortMode.None).Where(p => p.IsWild && !p.Character.IsDead()).ToList();
    /// <summary>
    /// InvariantCulture keeps a dot as the decimal point, so the line parses the same under any
    /// locale; only x and z are sent.
    /// </summary>
    string Goto(Vector3 p) => _host.Run(string.Format(CultureInfo.InvariantCulture, "goto {0} {1}", p.x, p.z));

    [Fact]
    public void SpawnPutsAWildOneAheadAndClearRemovesItButNotTheParty()
    {
        // Leftovers from an earlier test would break Assert.Single on Wild(), so the area is
        // cleared first.
        _host.Run("ph_clear");
        Assert.Contains("Usage: ph_spawn <species> [level]. Species: pidgey,", _host.Run("ph_spawn"));
        Assert.Matches(@"Spawned Geodude [MF] \w+ Lv7 HP", _host.Run("ph_spawn geodude 7"));
        var g = Assert.Single(Wild());
        Assert.Equal(("geodude", 7), (g.speciesId, g.Mon.level));
        // Projecting the offset on the player's forward vector checks the creature is ahead, not
        // just near: one 3 m behind gives about -3 and fails the 2.5 to 3.5 band.
        Assert.InRange(Vector3.Dot(g.transform.position - Me.position, Me.forward), 2.5f, 3.5f);
        var mate = CommandTests.Socket(_host, "eevee", 5);
        Assert.Contains("Go, Eevee!", _host.Run("ph_summon 1"));
        // The reply must count exactly one removed, so the summoned Eevee is not among them.
        Assert.Contains("Removed 1 wild Runemon", _host.Run("ph_clear", "wait 0.1"));
        Assert.Empty(Wild());
        Assert.True(Party.Instance(mate));   // the companion stays
        _host.Run("ph_recall 1");
    }

    [Fact]
    public void SpawnAllRingsEverySpecies()
    {
        _host.Run("ph_clear");
        // The expected count is every species flagged InDex, so a species added with that flag
        // raises the number the command must report.
        var n = GameData.Species.Values.Count(d => d.InDex);
        Assert.Contains($"Spawned {n} creatures at level 3.", _host.Run("ph_spawnall 3"));
        var all = Wild();
        // Comparing distinct ids with n catches both a missing species and one spawned twice.
        Assert.Equal(n, all.Select(p => p.speciesId).Distinct().Count());
        Assert.All(all, p => Assert.Equal(3, p.Mon.level));
        // Every creature must lie 7.5 to 8.5 m from the player, which checks a ring of one radius
        // rather than a scatter.
        Assert.All(all, p => Assert.InRange(Vector3.Distance(p.transform.position, Me.position), 7.5f, 8.5f));
        Assert.Contains($"Removed {n} wild Runemon", _host.Run("ph_clear"));
    }

    [Fact]
    public void MythicalSightingNearby()
    {
        var home = Me.position;
        Goto(Vector3.zero);
        _host.Run("ph_clear");
        Assert.Contains("Usage: ph_mythical <species>. Mythicals: mew", _host.Run("ph_mythical pidgey"));
        var log = _host.Run("ph_mythical mew");
        Assert.Contains("Something small and pink watches you from the grass...", log);
        var mew = Assert.Single(Wild());
        Assert.Equal("mew", mew.speciesId);
        Assert.InRange(Vector3.Distance(mew.transform.position, Me.position), 29f, 51f);
        _host.Run("ph_clear");
        Goto(home);
    }

    [Fact]
    public void MasterAppearsInFront()
    {
        Assert.Contains("The Master is here (revived fossils come at level 5)", _host.Run("ph_master"));
        // The nearest MasterNpc is taken, so another one elsewhere in the scene is not picked.
        var m = Object.FindObjectsByType<MasterNpc>(FindObjectsSortMode.None).OrderBy(x => Vector3.Distance(x.transform.position, Me.position)).First();
        Assert.InRange(Vector3.Dot(m.transform.position - Me.position, Me.forward), 3.5f, 4.5f);
        ZNetScene.instance.Destroy(m.gameObject);
    }

    [Fact]
    public void FindPinsTheNearestPlaceAndCampListsItsParts()
    {
        var home = Me.position;
        // m_pins is private, so Harmony's FieldRefAccess returns the minimap's live list; removing
        // from it below removes real pins.
        var pins = HarmonyLib.AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins")(Minimap.instance);
        static Vector3 Flat(Vector3 v) => new(v.x, 0, v.z);
        // Find runs ph_find, parses the site's x and z and its whole-metre distance, checks that
        // the newest pin lies within 1 m of that spot, then removes that pin so the next call's
        // newest pin is its own.
        Vector3 Find(string what, string name)
        {
            var f = Regex.Match(_host.Run("ph_find " + what), name + @" at \(([-\d.]+), [-\d.]+, ([-\d.]+)\), (\d+) m away \(pinned");
            Assert.True(f.Success, what);
            var at = new Vector3(float.Parse(f.Groups[1].Value, CultureInfo.InvariantCulture), 0, float.Parse(f.Groups[2].Value, CultureInfo.InvariantCulture));
            Assert.InRange(Vector3.Distance(Flat(pins.Last().m_pos), at), 0f, 1f);
            // The reply gives whole metres, so the flat distance must fall within one either way:
            // a reply of 42 m accepts 41 to 43.
            Assert.InRange(Vector3.Distance(at, Flat(Me.position)), int.Parse(f.Groups[3].Value) - 1, int.Parse(f.Groups[3].Value) + 1);
            pins.RemoveAt(pins.Count - 1);
            return at;
        }
        // The sites are placed once the world is a second old.
        for (int i = 0; i < 4 && _host.Run("ph_find master").Contains("no PH_MasterCamp known"); i++) _host.Run("wait 0.5");
        // Camp pins from earlier runs are dropped so pins.Last() in Find is the one this call
        // adds.
        pins.RemoveAll(p => p.m_name == "PH_MasterCamp");
        var camp = Find("master", "PH_MasterCamp");
        var monument = Find("monument", "PH_FossilMonument");
        var all = new List<ZDO>();
        // The loop repeats until the call returns true, carrying skip between calls, so all ends
        // up holding every monument ZDO.
        for (int skip = 0; !ZDOMan.instance.GetAllZDOsWithPrefabIterative("PH_FossilMonument", all, ref skip);) { }
        // The pinned monument must be the nearest one: its distance may differ from the smallest
        // ZDO distance by at most a metre.
        Assert.InRange(Vector3.Distance(monument, Flat(Me.position)) - all.Min(z => Vector3.Distance(Flat(z.GetPosition()), Flat(Me.position))), -1f, 1f);
        Find("altar", "PH_Altar_birds");
        Find("altar golems", "PH_Altar_golems");
        Assert.Contains("Unknown group. Groups: birds, beasts,", _host.Run("ph_find altar nope"));
        Goto(camp);
        // The wait gives the camp's pieces time to appear near the player before ph_camp lists
        // them.
        _host.Run("wait 1");
        var parts = _host.Run("ph_camp");
        Assert.Matches(@"PH_camp_trader_wagon at \([-\d., ]+\): 1/1 renderers on, 0 meshes missing", parts);
        Assert.Contains("PH_camp_playground at", parts);
        Goto(home);
    }
}
