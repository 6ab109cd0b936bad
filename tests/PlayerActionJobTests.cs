/*
 * Triggers party moves from player actions: each test sockets a species, performs the action
 * through host commands, and collects the printed log or screen. Cleanup such as recalling,
 * unequipping, clearing wild creatures and dropping added items runs before the assertions, so a
 * failed assertion still leaves the shared host tidy. The constructor runs for every test, turning
 * cheats on, returning home and clearing wild creatures.
 */
using System.Linq;
using Pokeheim;
using Xunit;

// Jobs reached through what the player does: hovering a bound rune, right-clicking a socket, dodging, blocking,
// crouching, sitting and drawing a bow.
[Collection("game")]
public class PlayerActionJobTests
{
    readonly Host _host;

    public PlayerActionJobTests(Host host)
    {
        _host = host;
        _host.Cheats(true);
        Sys.Home(_host);
        _host.Run("ph_clear");
    }

    static Inventory Inv => Player.m_localPlayer.GetInventory();

    /// <summary>Takes every item of that prefab (or every bound rune) out of the inventory, so others find room.</summary>
    static void Drop(string prefab) =>
        Inv.GetAllItems().Where(i => prefab == null ? BoundRune.Is(i) : i.m_dropPrefab?.name == prefab).ToList().ForEach(i => Inv.RemoveItem(i));

    [Fact]
    public void ABoundRunesTooltipShowsItsRunemon()
    {
        // Removing older bound runes first leaves "hover Bound" one rune to land on.
        Drop(null);
        if (PokeHud.IsOpen) _host.Run("key P");
        _host.Run("ph_give eevee 7");
        if (!InventoryGui.IsVisible()) _host.Run("key Tab");
        var screen = _host.Run("hover Bound", "screen");
        _host.Run("key Tab");
        Drop(null);
        // The backreference requires current HP to equal max HP.
        Assert.Matches(@"\| Eevee .  Lv 7  \(Normal\)\n\| HP (\d+) / \1\n\| Caught by Player\n", screen);
    }

    [Fact]
    public void ARightClickOnASocketOpensItsSummary()
    {
        Sys.Socket(_host, "charmander", 10);
        // Closing the panel first makes the next "key P" open it fresh.
        if (PokeHud.IsOpen) _host.Run("key P");
        var screen = _host.Run("key P", "click Belt", "click Right+Socket", "screen");
        _host.Run("key P");
        Assert.Contains("‹ Back", screen);
        Assert.Contains("Evolves into Charmeleon at Lv 16", screen);
    }

    [Fact]
    public void AWildMoveMissesAMemberWhileItsTrainerDodges()
    {
        Sys.Socket(_host, "charmander", 10);
        _host.Run("ph_summon 1", "ph_spawn geodude 5");
        var log = "";
        // Alternates a dodge and a half-second wait, at most 20 times, stopping once the dodge
        // message shows up.
        for (int i = 0; i < 20 && !log.Contains("dodged a hit"); i++) log += _host.Run("dodge", "wait 0.5");
        var screen = _host.Run("screen");
        _host.Run("ph_clear", "ph_recall 1");
        Assert.Contains("Charmander dodged a hit with its trainer", log);
        Assert.Contains("| Miss", screen);
    }

    [Fact]
    public void BlockingWithAShieldFiresIronDefense()
    {
        Sys.Socket(_host, "aggron", 10);
        Inv.AddItem(ZNetScene.instance.GetPrefab("ShieldBanded"), 1);
        _host.Run("ph_summon 1", "wait 1", "equip ShieldBanded");
        // Iron Defense must not fire from merely holding the shield; only the block below counts.
        Assert.DoesNotContain("Iron Defense", _host.Run("wait 1"));
        var log = _host.Run("block", "wait 1", "block");
        _host.Run("use ShieldBanded", "ph_recall 1");
        Drop("ShieldBanded");
        Assert.Contains("Aggron used Iron Defense!", log);
    }

    [Fact]
    public void CrouchingWithASpearInAFightFiresSmokescreen()
    {
        Sys.Socket(_host, "charmander", 10);
        Inv.AddItem(ZNetScene.instance.GetPrefab("SpearFlint"), 1);
        _host.Run("equip SpearFlint", "ph_summon 1", "ph_spawn geodude 5");
        // Waits up to 8 seconds for the wild Geodude to wind up, so the crouch happens during a
        // fight.
        Assert.Contains("Wild Geodude winds up", Sys.Until(_host, "Wild Geodude winds up", 8));
        var log = _host.Run("crouch", "wait 1", "crouch");
        _host.Run("ph_clear", "ph_recall 1", "use SpearFlint");
        Drop("SpearFlint");
        Assert.Contains("Charmander used Smokescreen!", log);
    }

    [Fact]
    public void SittingGathersThePartyAround()
    {
        Sys.Socket(_host, "eevee", 7);
        _host.Run("ph_summon 1", "wait 1");
        var log = _host.Run("sit", "wait 2");
        log += _host.Run("sit", "wait 2");
        _host.Run("ph_recall 1");
        Assert.Contains("party cuddles up: Eevee", log);
        Assert.Contains("party stops cuddling", log);
    }

    [Fact]
    public void DrawingABowFiresTailwind()
    {
        Sys.Socket(_host, "pidgey", 20);
        Inv.AddItem(ZNetScene.instance.GetPrefab("Bow"), 1);
        _host.Run("ph_summon 1", "wait 1", "equip Bow", "face 0 0");
        // Equipping the bow alone must not fire Tailwind; only the draw below counts.
        Assert.DoesNotContain("Tailwind", _host.Run("wait 1"));
        var log = _host.Run("hold", "wait 1", "release");
        _host.Run("use Bow", "ph_recall 1");
        Drop("Bow");
        Assert.Contains("Pidgey used Tailwind!", log);
    }
}
