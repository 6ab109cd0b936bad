/*
 * Holds Ui, the helpers these tests and the item tests share, and PanelTests. PanelTests checks
 * the Runemons panel, its tabs and socket rules, the special and stance keys, the Master's window,
 * the map's region overlay, health bars and bound-rune tooltips. Ui.Fresh resets the shared game
 * to one known state before a test. Press and Icon click what the example's click line cannot
 * name, and Approach puts the player next to a target. Each test acts with example lines through
 * Host.Run and asserts on the printed screen dump, the inventory or Unity objects.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Pokeheim;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

/// <summary>Shared steps of the panel and item tests: a known start, and the clicks the example has no word for.</summary>
static class Ui
{
    public static Player Me => Player.m_localPlayer;
    public static Inventory Inv => Me.GetInventory();

    /// <summary>
    /// A known start: cheats on, no wild Runemon, Master or dropped item near, windows closed, sockets and bag empty, cooldowns
    /// over, and nothing in the inventory but a worn Rune Belt.
    /// </summary>
    public static void Fresh(Host host)
    {
        host.Cheats(true);
        // ph_clear removes wild Runemon and Escape closes an open window.
        host.Run("ph_clear", "key Escape");
        // P toggles the panel, so it is pressed only when the panel is open.
        if (PokeHud.IsOpen) host.Run("key P");
        foreach (var m in UnityEngine.Object.FindObjectsByType<MasterNpc>(FindObjectsSortMode.None)) ZNetScene.instance.Destroy(m.gameObject);
        foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))   // or it is picked up
            if (Vector3.Distance(d.transform.position, Me.transform.position) < 10f) ZNetScene.instance.Destroy(d.gameObject);
        // The map goes back to its small mode, whatever mode a test left.
        Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        InventoryGui.instance.Hide();
        for (int i = 0; i < 3; i++)
            if (Box.InSocket(i) is { } m) { if (Party.IsOut(m)) Party.Toggle(m); Box.Unsocket(i, m); }
        Box.Data.trainer = 0;
        // The trainer field and the two remaining-time counters are zeroed, so no cooldown carries
        // over.
        Box.Data.specialLeft = Box.Data.stanceLeft = 0;
        Array.Clear(Bag.Read());
        Bag.Version++;
        // ToList iterates a snapshot, so removing items does not disturb the enumeration; every
        // item is unequipped and all but belts removed.
        foreach (var i in Inv.GetAllItems().ToList()) { Me.UnequipItem(i); if (!Belt.IsBelt(i)) Inv.RemoveItem(i); }
        if (Find("PH_Belt") == null) Add("PH_Belt");
        // The belt is worn by use only when it is not already.
        if (!Belt.Worn()) host.Run("use Rune Belt");
        // The panel opens on the tab it was left on; the Bag tab would open the inventory with it.
        host.Run("key P");
        // If the panel opened on the Bag tab, the inventory came up with it, and Tab closes that.
        if (InventoryGui.IsVisible()) host.Run("key Tab");
        // Belt is selected so the panel next opens on it, then P closes the panel.
        host.Run("click Belt", "key P");
    }

    /// <summary>
    /// Returns the added item, so callers can read its tooltip or data.
    /// </summary>
    public static ItemDrop.ItemData Add(string prefab, int n = 1) => Inv.AddItem(prefab, n, 1, 0, 0, "");
    /// <summary>
    /// Returns null when none is held, which tests use to check that an item is gone.
    /// </summary>
    public static ItemDrop.ItemData Find(string prefab) => Inv.GetAllItems().Find(i => i.m_dropPrefab?.name == prefab);

    /// <summary>A left or right click on something that shows no text (a rune socket's Runemon icon), with what it printed.</summary>
    public static string Press(GameObject go, bool right = false)
    {
        // Output is captured as Host.Run does: Console.Out is swapped for a StringWriter and
        // restored in finally even if a handler throws.
        var was = System.Console.Out;
        var sw = new StringWriter();
        System.Console.SetOut(sw);
        try
        {
            // Every IPointerClickHandler on the object gets a synthetic click with the chosen
            // button; no event system is passed.
            foreach (var h in go.GetComponents<IPointerClickHandler>())
                h.OnPointerClick(new PointerEventData(null) { button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left });
            // The frame is stepped before output is restored, so what it prints is included.
            Frames.Step();
        }
        finally { System.Console.SetOut(was); }
        return sw.ToString();
    }

    /// <summary>The Runemon icon in a filled socket (from 0) of the open panel.</summary>
    public static GameObject Icon(int socket) => GameObject.Find("PokeheimMenu").GetComponentsInChildren<Transform>()
        .Where(t => t.name == "Socket").ElementAt(socket).Find("Slot").gameObject;

    /// <summary>
    /// The first character other than the player whose hover name contains the text; First throws
    /// when none matches.
    /// </summary>
    static Character Near(string what) => Character.GetAllCharacters().First(c => c != Me && c.GetHoverName().Contains(what));

    /// <summary>Walks up to 1.5 m short of a creature or a spot and faces it (aims at a creature).</summary>
    public static void Approach(Host host, string what) { Approach(host, Near(what).transform.position); host.Run("face " + what); }
    public static void Approach(Host host, Vector3 at)
    {
        // Steps back from the target toward the player by 1.5 m: a player at (0,0,10) and a target
        // at (0,0,0) give (0,0,1.5).
        var to = at - (at - Me.transform.position).normalized * 1.5f;
        host.Run(string.Format(CultureInfo.InvariantCulture, "goto {0} {1}", to.x, to.z));
        // Faces from the stand point to the target; the name overload then also runs face to aim
        // at the creature.
        Me.SetLookDir(at - to);
    }
}

/// <summary>The Runemons panel and its keys, the Master's window, the map overlay, health bars and rune tooltips.</summary>
[Collection("game")]
public class PanelTests
{
    readonly Host _host;
    public PanelTests(Host host) => _host = host;

    [Fact]
    public void PanelKeyOpensAndClosesIt()
    {
        Ui.Fresh(_host);
        Assert.Contains("Warden socket", _host.Run("key P", "click Belt", "screen"));
        // A second P closes the panel, so the Warden socket row is gone.
        Assert.DoesNotContain("Warden socket", _host.Run("key P", "screen"));
        Assert.Contains("Runedex", _host.Run("key P", "screen"));
        // Escape closes the panel as well.
        Assert.DoesNotContain("Runedex", _host.Run("key Escape", "screen"));
    }

    [Fact]
    public void BeltTabSocketsSendsOutAndTakesAWardenRune()
    {
        Ui.Fresh(_host);
        _host.Socket("charmander", 5, 1);
        var tab = _host.Run("key P", "click Belt", "screen");
        // Two spaces separate the gender sign from the level in the tab's row.
        Assert.Matches("Charmander [♂♀]  Lv 5", tab);
        Assert.Contains("Resting", tab);
        // The socket icon shows no text, so Ui.Press clicks it: the first left click sends out and
        // the second calls back.
        Assert.Contains("sent out Charmander", Ui.Press(Ui.Icon(0)));
        Assert.Contains("Out", _host.Run("wait 1", "screen"));
        Assert.Contains("called back Charmander", Ui.Press(Ui.Icon(0)));
        // Each socket refuses the other kind of rune; the Warden socket's rune sets the level cap.
        Ui.Add("PH_TrainerRune_1");
        _host.Run("ph_give pidgey 3");
        Assert.Contains("Only a Warden Rune fits the Warden socket.", _host.Run("key Tab", "click Bound Meadows Rune", "click Socket #4", "key Tab"));
        Assert.Contains("Only a bound rune (one with a Runemon) fits a party socket.", _host.Run("key Tab", "click Warden Rune I", "click Socket #2"));
        // The Warden Rune refused by socket 2 is still on the cursor, so clicking socket 4 places
        // it.
        tab = _host.Run("click Socket #4", "key Tab", "screen");
        Assert.Contains("Warden Rune I", tab);
        Assert.Contains("Level cap 20", tab);
        // The rune left the inventory for the socket.
        Assert.Null(Ui.Find("PH_TrainerRune_1"));
        // A click on a full socket takes its rune out onto the cursor.
        Assert.Contains("socket 1 - Charmander", _host.Run("click Socket #1"));
        // The rune taken out is the inventory's last item.
        Assert.Equal("charmander", BoundRune.MonOf(Ui.Inv.GetAllItems().Last())?.species);
        _host.Run("key Escape");
    }

    [Fact]
    public void PanelTabsAndTheSummarysEvolveAndMegaButtons()
    {
        Ui.Fresh(_host);
        _host.Socket("charmander", 20, 1);
        // The bound rune from ph_givemega goes in socket 2, and its stone item stays in the
        // inventory until the Mega change.
        _host.Run("ph_givemega charizardite-y 50", "key P", "click Belt", "key Tab", "click Bound", "click Socket #2", "key Tab");
        _host.Run("click Bag");
        // The Bag tab shows 48 cells.
        Assert.Equal(48, GameObject.Find("PokeheimMenu").GetComponentsInChildren<Transform>().Count(t => t.name == "Cell"));
        _host.Run("key Tab");
        var dex = _host.Run("click Runedex", "screen");
        // The Runedex counts catches out of 36.
        Assert.Matches(@"caught \d+ of 36", dex);
        Assert.Contains("Charizard", dex);
        var missing = _host.Run("click Unincluded", "screen");
        Assert.Contains("#001 Bulbasaur", missing);
        Assert.Contains("Kanto #001-#151  ·  133 not in the mod yet", missing);
        Assert.Contains("#152 Chikorita", _host.Run("click Johto", "screen"));
        Assert.Contains("Arceus", _host.Run("click Coming Soon", "screen"));
        // The summary (right-click on a socket) offers what this Runemon can become.
        _host.Run("click Belt");
        // A right click on socket 0's icon opens its summary.
        Ui.Press(Ui.Icon(0), true);
        var summary = _host.Run("screen");
        Assert.Contains("Lv 20", summary);
        Assert.Contains("Send out", summary);
        // The evolution is announced at once and completes within the following nine-second wait.
        Assert.Contains("What? Charmander is evolving!", _host.Run("click Evolve → Charmeleon"));
        Assert.Contains("Congratulations! Your Charmander evolved into Charmeleon!", _host.Run("wait 9"));
        _host.Run("key P", "click Belt");
        Ui.Press(Ui.Icon(1), true);
        // Socket 1 holds the rune from ph_givemega; its summary offers the Mega change.
        _host.Run("click → Mega Charizard Y", "wait 5");
        Assert.Contains("Mega Charizard Y", _host.Run("ph_box"));
        Assert.Null(Ui.Find("PH_Mega_charizardite-y"));   // Charizard holds the stone now
    }

    [Fact]
    public void AltFFiresTheLegendarysSpecialThenItRecharges()
    {
        Ui.Fresh(_host);
        // Alt+F is refused first with no legendary and then while Mewtwo is only socketed.
        Assert.Contains("No legendary Runemon in your party.", _host.Run("key Alt+F"));
        _host.Socket("mewtwo", 50, 1);
        Assert.Contains("Mewtwo must be out to use Future Sight.", _host.Run("key Alt+F"));
        _host.Run("ph_summon 1", "wait 1");
        var fired = _host.Run("key Alt+F");
        Assert.Contains("Mewtwo used Future Sight!", fired);
        Assert.DoesNotContain("mythical", fired);   // the plain-F stance key stays out of it
        // The text reads 2:00 or 1:59 depending on whether a second has passed since firing.
        Assert.Matches(@"Future Sight is ready in (2:00|1:59)\.", _host.Run("key Alt+F"));
        // After five seconds the HUD box has counted down into 1:5x.
        Assert.Contains("1:5", _host.Run("wait 5", "screen"));   // the HUD box counts down
        Assert.DoesNotContain("Future Sight", _host.Run("ph_special", "key F", "key Tab", "key Alt+F", "key Tab"));
        // The next Alt+F fires again, so the cooldown no longer blocks it.
        Assert.Contains("Mewtwo used Future Sight!", _host.Run("key Alt+F"));
    }

    [Fact]
    public void FStartsTheMythicalsStanceButNotWithAltHeld()
    {
        Ui.Fresh(_host);
        Assert.Contains("No mythical Runemon in your party.", _host.Run("key F"));
        _host.Socket("mew", 30, 1);
        Assert.Contains("Mew must be out to use Genesis Supernova.", _host.Run("key F"));
        _host.Run("ph_summon 1", "wait 1");
        // Alt+F belongs to the legendary special, so the mythical's stance does not start.
        Assert.DoesNotContain("Genesis Supernova", _host.Run("key Alt+F"));
        Assert.Contains("Mew used Genesis Supernova!", _host.Run("key F"));
        // The stance shows up as a status effect on the player, found by the stable hash of its
        // name.
        Assert.NotNull(Ui.Me.GetSEMan().GetStatusEffect("PH_ST_genesis-supernova".GetStableHashCode()));
        // The stance's cooldown is three minutes.
        Assert.Contains("Genesis Supernova is ready in 3:00.", _host.Run("key F"));
    }

    [Fact]
    public void MasterSellsRevivesFossilsPinsAltarsAndTellsRiddles()
    {
        Ui.Fresh(_host);
        _host.Run("ph_master", "wait 1");
        // Single fails if another Master is in the scene; Ui.Fresh destroyed any earlier one.
        Ui.Approach(_host, UnityEngine.Object.FindObjectsByType<MasterNpc>(FindObjectsSortMode.None).Single().transform.position);
        var shop = _host.Run("interact", "screen");
        Assert.Contains("The Master's window opened", shop);
        Assert.Contains("Water Stone", shop);
        // With no coins the Water Stone's price of 120 is refused.
        Assert.Contains("Not enough coins (120 needed)", _host.Run("click Buy"));
        Ui.Add("Coins", 150);
        Assert.Contains("bought Water Stone from The Master for 120 coins", _host.Run("click Buy"));
        Assert.NotNull(Ui.Find("PH_Evo_water-stone"));
        // 150 coins minus 120 leaves 30.
        Assert.Contains("Your coins: 30", _host.Run("wait 1", "screen"));
        Assert.Contains("No fossil to revive", _host.Run("screen"));
        // Reviving consumes the ancient fossil from ph_fossil and gives a bound rune holding an
        // Omanyte.
        Assert.Contains("Omanyte lives again!", _host.Run("ph_fossil ancient 1", "wait 1", "click Revive Ancient Fossil"));
        Assert.Null(Ui.Find("PH_Fossil_ancient"));
        Assert.Equal("omanyte", BoundRune.MonOf(Ui.Inv.GetAllItems().Last(BoundRune.Is))?.species);
        Assert.Contains("Unlocks after Bonemass", _host.Run("click Mega Stones", "screen"));
        Assert.Contains("The Winged Altar: the stone sleeps until Bonemass falls", _host.Run("click Legendary shrines", "screen"));
        // The global key is removed in finally, so a failing assert does not leave Bonemass
        // defeated for later tests.
        try
        {
            // The key unlocks the Mega Stones tab and the altar pins.
            _host.Run("setkey defeated_bonemass", "click Mega Stones");
            Assert.Contains("600 coins", _host.Run("screen"));
            Assert.Contains("The Winged Altar: click to pin on your map", _host.Run("click Legendary shrines", "screen"));
            Assert.Contains("altar pinned: The Winged Altar", _host.Run("click The Winged Altar", "wait 0.1"));
            Assert.Contains("The Winged Altar: pinned on your map, click to remove", _host.Run("screen"));
            Assert.Contains("altar pin removed: The Winged Altar", _host.Run("click The Winged Altar"));
        }
        finally { ZoneSystem.instance.RemoveGlobalKey("defeated_bonemass"); }
        var riddles = _host.Run("click Mythicals", "screen");
        Assert.Contains("Riddle I", riddles);
        Assert.Contains("It plays in the meadows by day", riddles);
        // Escape closes the Master's window.
        Assert.DoesNotContain("Riddle I", _host.Run("key Escape", "screen"));
    }

    [Fact]
    public void MapShowsRegionsAndTheSpeciesOfTheOneHovered()
    {
        Ui.Fresh(_host);
        Input.mousePosition = Vector3.zero;   // the cursor on the map's middle, where it opens: over the player
        var here = _host.Run("goto 0 0", "ph_region");
        // Up to 30 one-second waits while the region data is still being built.
        for (int i = 0; i < 30 && here.Contains("still being built"); i++) here = _host.Run("wait 1", "ph_region");
        // Captures the region name, its kind and the percentage from a line like "Name (Kind, N
        // regions in this world): word 42%".
        var r = Regex.Match(here, @"\n(.+) \((\w+), \d+ regions in this world\): \w+ (\d+%)");
        Assert.True(r.Success, here);
        var map = _host.Run("key M", "wait 0.1", "screen");
        Assert.Contains("Regions", map);
        // The overlay shows the same name and kind two spaces apart, and a row ending in the same
        // percentage.
        Assert.Contains(r.Groups[1].Value + "  " + r.Groups[2].Value, map);
        Assert.Matches(@"\|\s+\S+\s+" + r.Groups[3].Value, map);
        // The Regions button toggles the overlay off, then back on.
        Assert.DoesNotContain(r.Groups[1].Value, _host.Run("click Regions", "wait 0.1", "screen"));   // overlay off
        Assert.Contains(r.Groups[1].Value, _host.Run("click Regions", "wait 0.1", "screen"));
        Assert.DoesNotContain("Regions", _host.Run("key M", "screen"));
    }

    [Fact]
    public void HealthBarsShowNameLevelCatchChanceTypesAndOneBarPerBossFight()
    {
        Ui.Fresh(_host);
        var bar = _host.Run("ph_spawn pidgey 3", "wait 1", "screen");
        Assert.Matches(@"Pidgey [♂♀] Lv 3\n\| 18%", bar);   // the first rune's chance while none is held
        Ui.Add("PH_Rune_Master");
        // Holding the Master rune raises the shown chance to 100%.
        Assert.Contains("100%", _host.Run("equip Master Rune", "wait 0.1", "screen"));
        // Skip(1) drops PH_types itself, which GetComponentsInChildren includes, leaving its
        // children's names in order.
        var types = GameObject.Find("PH_types").GetComponentsInChildren<Transform>().Skip(1).Select(t => t.name);
        Assert.Equal(new[] { "Normal", "Flying" }, types);
        _host.Run("ph_clear", "ph_shrinefight beasts", "wait 1");
        var boss = _host.Run("screen");
        // Exactly one boss bar for the altar fight, with no separate bar named Raikou.
        Assert.Single(Regex.Matches(boss, "The Beasts' Altar\n"));
        Assert.DoesNotContain("Raikou", boss);
        _host.Run("ph_clear");
    }

    [Fact]
    public void BoundRuneTooltipShowsTheRunemonAndItsPicture()
    {
        Ui.Fresh(_host);
        _host.Run("ph_give mew 30", "key Tab");
        // The inventory cell whose tooltip text mentions Mew.
        var cell = InventoryGui.instance.m_playerGrid.GetComponentsInChildren<UITooltip>().First(t => t.m_text.Contains("Mew"));
        // Hover enter and exit are called directly; the picture is read while the tooltip shows.
        cell.OnPointerEnter(null);
        var tip = _host.Run("wait 0.1", "screen");
        var pic = GameObject.Find("PokeheimPicture").GetComponent<UnityEngine.UI.Image>();
        cell.OnPointerExit(null);
        _host.Run("key Tab");
        Assert.Contains("Mew   Lv 30  (Psychic)", tip);
        // The backreference requires current HP to equal max HP.
        Assert.Matches(@"HP (\d+) / \1", tip);
        Assert.Contains("Caught by " + Ui.Me.GetPlayerName(), tip);
        // The picture is the same sprite the party overlay uses for Mew.
        Assert.Equal(PartyOverlay.IconFor(GameData.Species["mew"]), pic.sprite);
        // An unbound rune's tooltip has no Caught by line.
        Assert.DoesNotContain("Caught by", Ui.Add("PH_Rune_Meadows").GetTooltip());
    }
}
