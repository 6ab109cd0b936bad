/*
 * Tests for the console commands: loading data packs with ph_reload, the player's own info
 * commands such as ph_region and ph_dmglog, and the cheats that add Runemon, runes and items to
 * the inventory. Static helpers read the local player's inventory: Count sums an item's stacks,
 * Drop removes it, and Room frees cells by dropping loose items. Socket, which CommandDevTests
 * also uses, makes room and then has Host put a new Runemon in the first socket. Most tests
 * snapshot the inventory or scene first, diff it after the command, and remove what was added.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Pokeheim;
using UnityEngine;
using Xunit;

/// <summary>The console commands: data packs and ph_reload, the player's own commands, and the cheats that give.</summary>
[Collection("game")]
public class CommandTests
{
    readonly Host _host;
    public CommandTests(Host host) { _host = host; _host.Cheats(true); }

    static Inventory Inv => Player.m_localPlayer.GetInventory();
    /// <summary>
    /// Stacks are summed across all slots holding this prefab, and items with no drop prefab never
    /// match because of the ?. check.
    /// </summary>
    static int Count(string prefab) => Inv.GetAllItems().Where(i => i.m_dropPrefab?.name == prefab).Sum(i => i.m_stack);
    static void Drop(string prefab) { foreach (var i in Inv.GetAllItems().Where(i => i.m_dropPrefab?.name == prefab).ToList()) Inv.RemoveItem(i); }
    /// <summary>
    /// Only items that are neither equipped nor worn on the belt count as loose, and only loose
    /// items may be discarded to make room.
    /// </summary>
    static bool Loose(ItemDrop.ItemData i) => !i.m_equipped && !Belt.IsWorn(i);

    /// <summary>Frees n inventory cells by dropping what was left there.</summary>
    internal static void Room(int n)
    {
        // This is how many items must go so that n cells are free: with 32 cells, 31 items and n =
        // 3, two items are removed. A result of zero or less removes nothing, since Take then
        // yields nothing.
        var full = Inv.NrOfItems() + n - Inv.GetWidth() * Inv.GetHeight();
        // The list is copied before removal so the inventory is not changed while it is being
        // enumerated; if there are too few loose items, fewer cells are freed.
        foreach (var i in Inv.GetAllItems().Where(Loose).Take(full).ToList()) Inv.RemoveItem(i);
    }

    /// <summary>A new Runemon in socket 1 of a worn belt, with room for it (Host.Socket).</summary>
    internal static Mon Socket(Host host, string species, int level)
    {
        Room(3);
        return host.Socket(species, level, 1);
    }

    [Fact]
    public void DataPackAddsSpeciesOnReload()
    {
        // The test pack is a folder under the BepInEx plugin path, and the finally block deletes
        // it.
        var dir = Path.Combine(BepInEx.Paths.PluginPath, "tcmd-pack");
        // Pikachu is not in the shipped data, so spawning it only shows the usage text.
        Assert.Contains("Usage: ph_spawn", _host.Run("ph_spawn pikachu"));
        // The species and move counts are recorded so the reload result can be compared with them.
        var before = Regex.Match(_host.Run("ph_reload"), @"Reloaded: (\d+) species, (\d+) moves");
        Directory.CreateDirectory(dir);
        try
        {
            File.WriteAllText(Path.Combine(dir, "runemons-pack.json"), "{}");
            File.WriteAllText(Path.Combine(dir, "species.json"), """{"species":[{"dex":25,"id":"pikachu","name":"Pikachu","types":["Electric"],"baseStats":[35,55,40,50,50,90],"moves":["thunderbolt","tackle"],"body":"Wolf","growthRate":"medium","catchRate":190,"baseExp":112,"evYield":[0,0,0,0,0,2],"genderRate":4}]}""");
            File.WriteAllText(Path.Combine(dir, "moves.json"), "{ broken");   // a bad file leaves the rest of the pack loaded
            var log = _host.Run("ph_reload");
            Assert.Contains("could not read " + Path.Combine(dir, "moves.json"), log);
            // The new species file adds one species, while the move count stays the same because
            // the broken moves.json is skipped.
            Assert.Contains($"Reloaded: {int.Parse(before.Groups[1].Value) + 1} species, {before.Groups[2].Value} moves", log);
            Assert.Contains("Pikachu has no model in this build", _host.Run("ph_spawn pikachu"));
            Socket(_host, "pikachu", 10);
        }
        finally { Directory.Delete(dir, true); }
        // With the pack gone, a reload gives back exactly the starting counts.
        Assert.Contains(before.Value, _host.Run("ph_reload"));
        Assert.Contains("Usage: ph_spawn", _host.Run("ph_spawn pikachu"));
        // A socketed Runemon whose pack is gone still shows, with no max HP.
        Assert.Matches(@"1\. pikachu \w* \w+ Lv10 HP \d+/\? ", _host.Run("ph_box"));
        // Pressing P twice with the pack-less Runemon in its socket must not raise an exception.
        Assert.DoesNotContain("Exception", _host.Run("key P", "wait 0.1", "key P"));
        // The leftover pikachu is removed from socket index 0.
        Box.Unsocket(0, Box.InSocket(0));
    }

    [Fact]
    public void RegionNamesItsBiomeAndSpeciesChances()
    {
        var home = Player.m_localPlayer.transform.position;
        _host.Cheats(false);
        foreach (var (at, biome) in new[] { ("0 0", "Meadows"), ("3700 0", "Mountain") })
        {
            _host.Run("goto " + at);
            // The regions are built over frames once asked for (after ph_reload too): wait only till they are.
            var r = _host.Run("ph_region");
            // At most 100 tries of 0.2 s, or about 20 s, before the assert sees whatever text
            // remains.
            for (int i = 0; i < 100 && r.Contains("still being built"); i++) r = _host.Run("wait 0.2", "ph_region");
            Assert.Matches($@"\w+ \({biome}, \d+ regions in this world\): \w+ \d+%", r);
            // The chance percentages are rounded, so their sum may be one off 100.
            Assert.InRange(Regex.Matches(r, @" (\d+)%").Sum(m => int.Parse(m.Groups[1].Value)), 99, 101);
        }
        // The player goes back to the starting x and z.
        _host.Run(string.Format(CultureInfo.InvariantCulture, "goto {0} {1}", home.x, home.z));
    }

    [Fact]
    public void DamageLogShowsRecentHitsWhileOn()
    {
        _host.Run("ph_clear");
        // ph_dmglog toggles, so it is only called here if the panel is already showing, to start
        // with it off.
        if (DmgLog.Show) _host.Run("ph_dmglog");
        _host.Run("ph_spawn geodude 7");
        _host.Cheats(false);
        string hits = "";
        // The test waits up to 20 times 0.5 s and stops as soon as the Geodude's first attack is
        // logged.
        for (int i = 0; i < 20 && !hits.Contains("Wild Geodude used"); i++) hits += _host.Run("wait 0.5");
        Assert.DoesNotContain("damage log", _host.Run("screen"));
        // Hits are kept while the panel is off, so turning it on shows them at once.
        Assert.Contains("Runemons damage log: on", _host.Run("ph_dmglog"));
        var panel = _host.Run("screen");
        Assert.Contains("| Runemons damage log (ph_dmglog to hide)\n", panel);
        // Each panel row breaks a hit down: base times chart times roll times cut, then the cap
        // and the final damage.
        Assert.Matches(@"\n\| Geodude [\w ]+ > you: base [\d.]+ x chart [\d.]+ x roll [\d.]+ x cut [\d.]+ = [\d.]+, cap [\d.]+, final [\d.]+", panel);
        Assert.Contains("Runemons damage log: off", _host.Run("ph_dmglog"));
        Assert.DoesNotContain("damage log", _host.Run("screen"));
        // Cheats are turned back on and the Geodude cleared for the tests that follow.
        _host.Cheats(true);
        _host.Run("ph_clear");
    }

    [Fact]
    public void SelfTestPassesOnTheShippedData()
    {
        Assert.Contains("Runemons selftest: all passed", _host.Run("ph_selftest"));
    }

    [Fact]
    public void GiveHandsOverABoundRune()
    {
        _host.Cheats(false);
        Assert.Contains("'ph_give' is a cheat command", _host.Run("ph_give pidgey"));
        _host.Cheats(true);
        Assert.Contains("Usage: ph_give <species> [level]. Species: pidgey,", _host.Run("ph_give"));
        Assert.Contains("Usage: ph_give", _host.Run("ph_give missingno"));
        // Two runes are coming, so two cells are freed first.
        Room(2);
        var had = Inv.GetAllItems().ToList();
        // The backreference requires full HP, and the level-30 Charizard comes in a Deep North
        // rune.
        Assert.Matches(@"Charizard [MF] \w+ Lv30 HP (\d+)/\1 .* in a Bound Deep North Rune", _host.Run("ph_give charizard 30"));
        Assert.Matches(@"Pidgey [MF] \w+ Lv1 .* in a Bound Meadows Rune", _host.Run("ph_give pidgey"));   // default: its band's lowest level
        // Items not in the earlier snapshot are the ones the two commands added.
        var given = Inv.GetAllItems().Except(had).ToList();
        // MonOf reads the Runemon stored in each rune, and the two must appear in the order they
        // were given.
        Assert.Equal(["charizard 30", "pidgey 1"], given.Select(BoundRune.MonOf).Select(m => m.species + " " + m.level));
        given.ForEach(i => Inv.RemoveItem(i));
    }

    [Fact]
    public void GiveMegaHandsOverTheStoneAndItsUser()
    {
        // charizardite-x is not accepted, and the usage text lists the stones that are.
        Assert.Contains("Usage: ph_givemega <stone> [level]. Stones: charizardite-y", _host.Run("ph_givemega charizardite-x"));
        Room(2);
        var had = Inv.GetAllItems().ToList();
        Assert.Matches(@"Charizardite Y \+ Charizard [MF] \w+ Lv50 ", _host.Run("ph_givemega charizardite-y"));
        var given = Inv.GetAllItems().Except(had).ToList();
        // Names are sorted so the check does not depend on where the two items landed.
        Assert.Equal(["PH_Mega_charizardite-y", "PH_RuneBound_DeepNorth"], given.Select(i => i.m_dropPrefab.name).OrderBy(n => n));
        given.ForEach(i => Inv.RemoveItem(i));
    }

    [Fact]
    public void KitFillsTheInventory()
    {
        // Loose items are cleared so the whole kit fits.
        foreach (var i in Inv.GetAllItems().Where(Loose).ToList()) Inv.RemoveItem(i);
        // The expected kit is one belt, one of each trainer rune, 20 of each biome rune and
        // spirit, and 5 of each food.
        var kit = new[] { ("PH_Belt", 1) }.Concat(GameData.Items.trainerRunes.runes.Select(t => (GameData.TrainerRuneId(t.tier), 1)))
            .Concat(GameData.Items.runes.Select(r => (GameData.RuneId(r.biome), 20))).Concat(GameData.Items.spirits.Select(s => (GameData.SpiritId(s.biome), 20)))
            .Concat(GameData.Items.foods.Select(f => (f.id, 5))).ToList();
        var had = kit.Select(k => Count(k.Item1)).ToList();   // what is worn or held stays
        Assert.Contains("Kit added", _host.Run("ph_kit"));
        // Every count must rise by exactly the kit amount; with one belt already worn, two belts
        // are expected afterwards.
        Assert.Equal(kit.Select((k, i) => had[i] + k.Item2), kit.Select(k => Count(k.Item1)));
        foreach (var i in Inv.GetAllItems().Where(Loose).ToList()) Inv.RemoveItem(i);   // room for the others
    }

    [Fact]
    public void EvolutionItemsAndFossils()
    {
        // These items are removed first so the counts start at zero.
        Drop("PH_Evo_water-stone"); Drop("PH_Fossil_ancient"); Drop("PH_Fossil_archaic");
        Room(3);
        // The shipped data has one evolution item, so two water stones are given.
        Assert.Contains("gave 2 of each of 1 evolution items", _host.Run("ph_evoitems 2"));
        Assert.Equal(2, Count("PH_Evo_water-stone"));
        Assert.Contains("gave 1 of: Ancient Fossil, Archaic Fossil", _host.Run("ph_fossil"));
        Assert.Contains("gave 3 of: Archaic Fossil", _host.Run("ph_fossil Archaic 3"));
        // An unknown fossil name gives an empty list.
        Assert.Contains("gave 1 of: \n", _host.Run("ph_fossil amber"));
        // Ancient gets one from the first call; Archaic gets one plus three, for four.
        Assert.Equal((1, 4), (Count("PH_Fossil_ancient"), Count("PH_Fossil_archaic")));
        Drop("PH_Evo_water-stone"); Drop("PH_Fossil_ancient"); Drop("PH_Fossil_archaic");
    }

    [Fact]
    public void ItemsAreDroppedInFrontOfThePlayer()
    {
        var p = Player.m_localPlayer.transform;
        // n is the number of PH_ item prefabs registered in ObjectDB.
        var n = ObjectDB.instance.m_items.Count(i => i && i.name.StartsWith("PH_"));
        // Drops already in the scene are recorded so only the new ones are checked.
        var had = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
        Assert.Contains($"dropped {n} items", _host.Run("ph_items"));
        var dropped = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Except(had).ToList();
        Assert.Equal(n, dropped.Count(d => d.name.StartsWith("PH_")));
        // The dot product with the facing direction is the distance ahead of the player, and every
        // drop must land 1.5 to 6 m in front.
        Assert.All(dropped, d => Assert.InRange(Vector3.Dot(d.transform.position - p.position, p.forward), 1.5f, 6f));
        // The drops are destroyed through ZNetScene so the scene's own tracking removes them.
        dropped.ForEach(d => ZNetScene.instance.Destroy(d.gameObject));
    }
}
