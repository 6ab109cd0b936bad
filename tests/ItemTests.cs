/*
 * Checks items end to end through the shared Host. The items covered are runes thrown to catch a
 * wild Runemon or failing to, which items have recipes and where, wearing the Rune Belt and what
 * taking it off locks, the Warden Rune's level cap and evolution by trade, runes moved into the
 * belt's bag, and the fossil map stone leading to caches that are dug out. Most tests start from
 * Ui.Fresh, act through example lines, then read inventory counts, bound-rune data and Box
 * sockets. Count and Goto are the small helpers they share.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Pokeheim;
using UnityEngine;
using Xunit;

/// <summary>Catching, crafting, the belt and its bag, and the fossil map at the Master's camp.</summary>
[Collection("game")]
public class ItemTests
{
    readonly Host _host;
    public ItemTests(Host host) => _host = host;

    /// <summary>
    /// Totals the stacks of one prefab across all inventory cells.
    /// </summary>
    static int Count(string prefab) => Ui.Inv.GetAllItems().Where(i => i.m_dropPrefab?.name == prefab).Sum(i => i.m_stack);
    /// <summary>
    /// Only builds the goto line, with a dot decimal, so it can be joined with other lines in one
    /// Run.
    /// </summary>
    static string Goto(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "goto {0} {1}", p.x, p.z);

    [Fact]
    public void ThrownRuneCatchesAWeakenedRunemon()
    {
        Ui.Fresh(_host);
        Ui.Add("SpearFlint");
        Ui.Add("PH_Rune_Master", 2);
        _host.Run("ph_spawn pidgey 3", "wait 0.5");
        Ui.Approach(_host, "Pidgey");
        // The catch chance on the health bar, the first percent in the screen dump, is kept as the
        // baseline.
        var full = int.Parse(Regex.Match(_host.Run("screen"), @"\| (\d+)%").Groups[1].Value);
        _host.Run("equip SpearFlint", "attack", "wait 0.5");
        Assert.True(int.Parse(Regex.Match(_host.Run("screen"), @"\| (\d+)%").Groups[1].Value) > full);   // weaker: likelier
        _host.Run("equip Master Rune");
        _host.Run("face Pidgey");
        // Nine seconds covers the throw and the catch before the result is read.
        var caught = _host.Run("attack", "wait 9");
        Assert.Contains("Gotcha! Pidgey was caught!", caught);
        // The Pidgey is now bound to the Master rune; ?. turns a rune with no Runemon into a
        // failed assert rather than an exception.
        Assert.Equal("pidgey", BoundRune.MonOf(Ui.Find("PH_RuneBound_Master"))?.species);
        // Two Master runes minus the one thrown leaves one.
        Assert.Equal(1, Count("PH_Rune_Master"));
    }

    [Fact]
    public void TooWeakARuneComesBackAndACatchCanBreakFree()
    {
        Ui.Fresh(_host);
        Ui.Add("PH_Rune_Meadows", 5);
        Ui.Add("PH_Rune_BlackForest", 5);
        _host.Run("ph_spawn charmander 22", "wait 0.5");
        _host.Run("equip Meadows Rune");
        _host.Run("face Charmander");
        // The Meadows rune is refused for this Charmander.
        Assert.Contains("A Meadows Rune is too weak for Charmander", _host.Run("attack", "wait 1"));
        Assert.Equal(5, Count("PH_Rune_Meadows"));   // it dropped back and was picked up again
        Random.InitState(1);   // a 2% chance at full health: it breaks free
        _host.Run("equip Black Forest Rune");
        _host.Run("face Charmander");
        var thrown = _host.Run("attack", "wait 7");
        Assert.Contains("Oh no! Charmander broke free!", thrown);
        Assert.Contains("is back out at 100 % health", thrown);
        // The Black Forest rune is spent even though the catch failed: 5 becomes 4.
        Assert.Equal(4, Count("PH_Rune_BlackForest"));
        _host.Run("ph_clear");
    }

    [Fact]
    public void RunesBeltAndFoodsAreCraftedTheRestIsFoundOrBought()
    {
        // Enabled recipes tied to a station, keyed by the item they make; ToDictionary throws if
        // two such recipes make the same item.
        var recipes = ObjectDB.instance.m_recipes.Where(r => r.m_enabled && r.m_craftingStation).ToDictionary(r => r.m_item.name);
        // Renders a recipe as amount, station and resources joined by +, for example "5 at
        // piece_workbench: 1 Stone + 1 Resin", or null when the item has no recipe.
        string Made(string id) => recipes.TryGetValue(id, out var r) ? $"{r.m_amount} at {r.m_craftingStation.name}: " +
            string.Join(" + ", r.m_resources.Select(q => $"{q.m_amount} {q.m_resItem.name}")) : null;
        Assert.Equal("5 at piece_workbench: 1 Stone + 1 Resin", Made("PH_Rune_Meadows"));
        Assert.Equal("5 at piece_workbench: 1 Stone + 1 PH_Spirit_Meadows", Made("PH_Rune_BlackForest"));
        Assert.Equal("1 at forge: 5 PH_Spirit_DeepNorth + 5 PH_Spirit_Ocean", Made("PH_Rune_Master"));
        // Every rune in the game data has a recipe under the id built from its biome.
        Assert.All(GameData.Items.runes, r => Assert.NotNull(Made(GameData.RuneId(r.biome))));
        Assert.Equal("1 at piece_workbench: 4 LeatherScraps + 2 DeerHide", Made("PH_Belt"));
        Assert.Equal("2 at piece_cauldron: 4 Raspberry + 1 Honey", Made("PH_Berry"));
        Assert.Equal("1 at piece_cauldron: 4 Blueberries + 2 Dandelion", Made("PH_Revive"));
        // Spirits drop from Runemon, evolution items and stones are bought, fossils dug: none has a recipe.
        foreach (var id in new[] { "PH_Spirit_Meadows", "PH_Evo_water-stone", "PH_Mega_charizardite-y", "PH_Fossil_ancient", "PH_RuneBound_Meadows", "PH_TrainerRune_1" })
        {
            // The prefab must exist, so that a null from Made means no recipe rather than an
            // unknown item.
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(id));
            Assert.Null(Made(id));
        }
    }

    [Fact]
    public void BeltIsWornByUseLocksWhenOffAndComesOffAtDeath()
    {
        Ui.Fresh(_host);
        var belt = Ui.Find("PH_Belt");
        // Ui.Fresh leaves the belt worn, so its tooltip ends with Worn.
        Assert.EndsWith("Worn</color>", belt.GetTooltip());
        Assert.Contains("Rune Belt taken off: your sockets and bag are locked.", _host.Run("use Rune Belt"));
        Assert.Contains("Not worn (right-click to wear)", belt.GetTooltip());
        // A Pidgey rune is given and picked up on the Belt tab, ready for a socket attempt with
        // the belt off.
        _host.Run("ph_give pidgey 3", "key P", "click Belt", "key Tab", "click Bound Meadows Rune");
        Assert.Contains("Wear a Rune Belt (right-click it) to use your sockets.", _host.Run("click Socket #1", "key Tab"));
        // The refused socket stays empty.
        Assert.Null(Box.InSocket(0));
        Assert.Contains("Your bag is locked", _host.Run("click Bag", "screen"));
        Assert.Contains("Rune Belt worn", _host.Run("key Escape", "key Tab", "use Rune Belt"));
        // Death takes the belt off, as ph_box then reports.
        Assert.Contains("died: PH_Belt taken off", _host.Run("die", "wait 0.1"));
        Assert.Contains("Belt NOT worn", _host.Run("ph_box"));
    }

    [Fact]
    public void WardenRuneRaisesTheLevelCapAndATradedRunemonEvolves()
    {
        Ui.Fresh(_host);
        _host.Socket("pidgey", 5, 1);
        // The large XP grant raises the level only as far as the cap in force.
        Assert.Contains("Pidgey", _host.Run("ph_xp 1 100000"));
        Assert.Equal(12, Box.InSocket(0).level);   // no Warden Rune: the base cap
        Ui.Add("PH_TrainerRune_2");
        // The Warden Rune II goes in socket 4, the Warden socket.
        _host.Run("key P", "click Belt", "key Tab", "click Warden Rune II", "click Socket #4", "key Tab", "key Escape");
        Assert.Contains("Warden Rune 2 (level cap 30)", _host.Run("ph_box"));
        _host.Run("ph_xp 1 100000");
        // The same grant now stops at the new cap of 30.
        Assert.Equal(30, Box.InSocket(0).level);
        // A rune caught by another player: its Haunter evolves by trade once socketed; one's own does not.
        _host.Socket("haunter", 30, 3);
        _host.Run("ph_give haunter 30");
        // Setting the value under BoundRune.OtKey to another name makes this rune count as caught
        // by someone else.
        Ui.Inv.GetAllItems().Last(BoundRune.Is).m_customData[BoundRune.OtKey] = "Trader";
        var traded = _host.Run("key P", "click Belt", "key Tab", "click Bound", "click Socket #2", "key Tab", "key Escape", "wait 9");
        Assert.Contains("Congratulations! Your Haunter evolved into Gengar!", traded);
        Assert.Equal("gengar", Box.InSocket(1).species);
        // The Haunter from _host.Socket, in socket 3, stays a Haunter.
        Assert.Equal("haunter", Box.InSocket(2).species);
    }

    [Fact]
    public void RunesGoIntoTheBagByTheBeltByMoveClickAndWhenTheInventoryIsFull()
    {
        Ui.Fresh(_host);
        // Dropping a held rune on the Rune Belt item puts it in the bag's first cell.
        Assert.Contains("Put in your bag.", _host.Run("ph_give pidgey 3", "key Tab", "click Bound Meadows Rune", "click Rune Belt"));
        Assert.Equal("PH_RuneBound_Meadows", Bag.Read()[0]?.prefab);
        Ui.Add("PH_Rune_Meadows", 10);
        Ui.Add("SwordIron");
        _host.Run("key Tab", "key P", "click Bag");   // the Bag tab opens the inventory beside it
        _host.Run("click ctrl+Meadows Rune x10");
        // The ctrl-click moved the whole stack of ten into the next bag cell.
        Assert.Equal(("PH_Rune_Meadows", 10), (Bag.Read()[1]?.prefab, Bag.Read()[1].stack));
        Assert.Contains("Only runes go in the bag.", _host.Run("click ctrl+SwordIron"));
        // The refused sword stays in the inventory.
        Assert.NotNull(Ui.Find("SwordIron"));
        // A full inventory sends a new catch to the bag; with the belt off it drops at the player's feet.
        while (Ui.Inv.HaveEmptySlot()) Ui.Add("SwordIron");
        Assert.Contains("Inventory full: Pidgey went into your bag", _host.Run("key Escape", "key Tab", "ph_give pidgey 3"));
        // The bag holds three entries: the first Pidgey, the ten runes and the Pidgey caught into
        // a full inventory.
        Assert.Equal(3, Bag.Read().Count(e => e != null));
        // Using the belt takes it off, so this catch cannot go to the bag.
        Assert.Contains("Inventory full: it dropped at your feet", _host.Run("use Rune Belt", "ph_give pidgey 3"));
    }

    [Fact]
    public void FossilMapPinsTheNearestMonumentWithFossilsAndItsCachesAreDug()
    {
        Ui.Fresh(_host);
        // The wait lets the sites be placed before ph_find master; the groups keep the camp's x
        // and z.
        var camp = Regex.Match(_host.Run("wait 2", "ph_find master"), @"PH_MasterCamp at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
        _host.Run($"goto {camp.Groups[1].Value} {camp.Groups[2].Value}", "wait 2");
        var stone = Object.FindObjectsByType<FossilMapStone>(FindObjectsSortMode.None).First();
        var read = _host.Run(Goto(stone.transform.position), "wait 0.1", "interact");
        // The reply gives the pinned monument's x and z, read by the two groups.
        var pin = Regex.Match(read, @"fossil pin: nearest of \d+ monuments with fossils left at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
        Assert.True(pin.Success, read);
        Assert.Contains("$msg_pin_added: Carved stone", read);
        Assert.True(Minimap.IsOpen());   // shown on the map
        // M closes the map before the walk to the monument, and the wait lets its caches appear.
        _host.Run($"goto {pin.Groups[1].Value} {pin.Groups[2].Value}", "key M", "wait 2");
        var caches = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Where(c => c.name.StartsWith(FossilSites.CachePrefix)).ToList();
        Assert.NotEmpty(caches);
        foreach (var cache in caches)
        {
            _host.Run(Goto(cache.transform.position), "wait 0.1", "interact");
            // Single requires each cache to hold exactly one item.
            var fossil = cache.GetInventory().GetAllItems().Single();
            // Onto the cursor (the chest's cell comes after any fossil the inventory holds), then into a free cell.
            _host.Run("click " + fossil.m_shared.m_name + (Ui.Find(fossil.m_dropPrefab.name) != null ? " #2" : ""));
            // Scans the first 32 cells, eight to a row, for an empty one: index 9 is cell (1, 1).
            var free = Enumerable.Range(0, 32).Select(i => new Vector2i(i % 8, i / 8)).First(c => Ui.Inv.GetItemAt(c.x, c.y) == null);
            // Selecting an empty cell with no item puts the fossil held on the cursor there.
            InventoryGui.instance.OnSelectedItem(InventoryGui.instance.m_playerGrid, null, free, InventoryGrid.Modifier.Select);
            _host.Run("key Tab", "wait 0.1");
        }
        // Each cache gave one fossil, so the fossils held add up to the number of caches.
        Assert.Equal(caches.Count, Ui.Inv.GetAllItems().Where(i => GameData.Fossil(i.m_dropPrefab.name) != null).Sum(i => i.m_stack));
        // The pin is removed once the monument's fossils are dug out, within the wait.
        Assert.Contains("fossil pin removed (dug out)", _host.Run("wait 6"));
    }
}
