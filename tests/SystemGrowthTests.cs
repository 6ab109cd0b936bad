using System.Linq;
using Pokeheim;
using UnityEngine;
using Xunit;

// A party's growth: evolving and Mega Evolving from the panel, support moves, the box across a relog.
[Collection("game")]
public class SystemGrowthTests
{
    readonly Host _host;

    public SystemGrowthTests(Host host)
    {
        _host = host;
        _host.Cheats(true);
        Sys.Home(_host);
        _host.Run("ph_clear");
    }

    /// <summary>The Runemons panel, freshly opened on its Belt tab.</summary>
    string Panel()
    {
        if (PokeHud.IsOpen) _host.Run("key P");
        return _host.Run("key P", "click Belt", "screen");
    }

    /// <summary>Takes every item of that prefab out of the inventory, so the test starts without one.</summary>
    static void Drop(string prefab)
    {
        var inv = Player.m_localPlayer.GetInventory();
        foreach (var i in inv.GetAllItems().Where(i => i.m_dropPrefab?.name == prefab).ToList()) inv.RemoveItem(i);
    }

    string Close(string log)
    {
        if (PokeHud.IsOpen) _host.Run("key P");
        return log;
    }

    [Fact]
    public void EvolvesFromThePanelAtItsLevel()
    {
        var mon = Sys.Socket(_host, "charmander", 15);
        Assert.Contains("Charmander can evolve!", _host.Run("ph_level 1 16"));
        Assert.Contains("Evolve → Charmeleon", Panel());
        var log = Close(_host.Run("click Evolve → Charmeleon", "wait 9"));
        Assert.Contains("What? Charmander is evolving!", log);
        Assert.Contains("Congratulations! Your Charmander evolved into Charmeleon!", log);
        Assert.Equal("charmeleon", mon.species);
        Assert.True(Party.IsOut(mon));
        _host.Run("ph_recall 1");
    }

    [Fact]
    public void EachWayOfEvolvingNeedsItsCondition()
    {
        var eevee = Sys.Socket(_host, "eevee", 10, 1);
        Sys.Socket(_host, "haunter", 20, 2);
        Drop("PH_Evo_water-stone");
        var env = EnvMan.instance;
        var length = env.m_dayLengthSec;
        env.m_dayLengthSec = (long)(Time.time / 0.2f);   // a clock that reads midday now
        var screen = Panel();
        foreach (var to in new[] { "Vaporeon", "Umbreon", "Glaceon", "Gengar" })
            Assert.DoesNotContain("→ " + to, screen);   // no stone, daytime, the Meadows, not traded
        _host.Run("ph_evoitems", "ph_trade 2");
        env.m_dayLengthSec = (long)(Time.time / 0.6f);   // and now late at night
        screen = Panel();
        env.m_dayLengthSec = length;
        Assert.Contains("Evolve → Vaporeon", screen);
        Assert.Contains("Evolve → Umbreon", screen);
        Assert.Contains("Evolve → Gengar", screen);
        _host.Run("goto 0 4000");   // the Mountains: only its own evolution
        screen = Panel();
        Assert.Contains("Evolve → Glaceon", screen);
        Assert.DoesNotContain("Evolve → Vaporeon", screen);
        Sys.Home(_host);

        // a recalled one stops; a stone gone by the end stops it too and is not taken
        Panel();
        var log = Close(_host.Run("click → Vaporeon", "wait 2", "ph_recall 1", "wait 1"));
        Assert.Contains("Eevee stopped evolving.", log);
        Panel();
        log = Close(_host.Run("click → Vaporeon", "wait 2"));
        var stone = Player.m_localPlayer.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "PH_Evo_water-stone");
        Player.m_localPlayer.GetInventory().RemoveItem(stone);
        log += _host.Run("wait 7");
        Assert.Contains("Eevee stopped evolving: the Water Stone is gone.", log);
        Assert.Equal("eevee", eevee.species);
        Player.m_localPlayer.GetInventory().AddItem(stone);
        Panel();
        log = Close(_host.Run("click → Vaporeon", "wait 9"));
        Assert.Contains("Your Eevee evolved into Vaporeon!", log);
        Assert.DoesNotContain(Player.m_localPlayer.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "PH_Evo_water-stone");
        _host.Run("ph_recall 1", "ph_recall 2");
    }

    [Fact]
    public void MegaEvolvesWithItsStoneAndTurnsBack()
    {
        Drop("PH_Mega_charizardite-y");
        _host.Run("ph_givemega charizardite-y");
        var mon = Sys.Socket(_host, "charizard", 50);
        Assert.Contains("→ Mega Charizard Y", Panel());
        var log = Close(_host.Run("click → Mega Charizard Y", "wait 5"));
        Assert.Contains("Charizard's Charizardite Y is reacting!", log);
        Assert.Equal(("charizard-mega-y", "charizardite-y"), (mon.species, mon.stone));
        Assert.DoesNotContain(Player.m_localPlayer.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "PH_Mega_charizardite-y");
        Assert.Contains("Turn back", Panel());
        Close(_host.Run("click Turn back", "wait 5"));
        Assert.Equal("charizard", mon.species);
        Assert.Contains("→ Mega Charizard Y", Close(Panel()));   // the held stone still serves
        _host.Run("ph_recall 1");
    }

    [Fact]
    public void SupportMovesFollowWeaponStyleAndTrigger()
    {
        Sys.Socket(_host, "charmeleon", 20);
        Assert.Contains("Send a Runemon out first.", _host.Run("ph_support swords-dance"));
        _host.Run("ph_summon 1", "wait 1");
        var inv = Player.m_localPlayer.GetInventory();
        if (!inv.GetAllItems().Any(i => i.m_dropPrefab?.name == "SpearFlint")) inv.AddItem(ZNetScene.instance.GetPrefab("SpearFlint"), 1);
        Assert.DoesNotContain("Swords Dance", _host.Run("equip SpearFlint", "face 0 0", "attack", "wait 1"));   // a rogue's weapon
        Sys.Sword(_host);
        Assert.DoesNotContain("Swords Dance", _host.Run("wait 1"));   // a bruiser's weapon, but no swing yet
        var log = _host.Run("attack", "wait 1");
        Assert.Contains("Charmeleon used Swords Dance!", log);
        Assert.Contains("your next 3 hits do", log);
        Assert.DoesNotContain("Swords Dance", _host.Run("wait 1", "attack", "wait 1"));   // recharging
        _host.Run("ph_recall 1");
    }

    [Fact]
    public void TheBoxComesBackAfterARelog()
    {
        var mon = Sys.Socket(_host, "eevee", 7);
        _host.Run("ph_xp 1 30", "ph_summon 1", "wait 1");
        var inv = Player.m_localPlayer.GetInventory();
        inv.AddItem(ZNetScene.instance.GetPrefab("PH_Rune_Swamp"), 3);
        Assert.Null(Bag.PutAnywhere(inv.GetAllItems().First(i => i.m_dropPrefab.name == "PH_Rune_Swamp"), inv));   // ctrl-move to the bag
        var bag = string.Join(",", Bag.Read().Select(e => e?.prefab + e?.stack));
        Sys.Hit(Party.Instance(mon).Character, 5f);   // hurt while out: the box takes its health from the body
        _host.Run("wait 1");
        var box = _host.Run("ph_box");
        Assert.Matches(@"1\. Eevee .* HP (\d+)/(?!\1 )\d+ ", box);

        // a relog: the player is saved, leaves, and a new local player loads the save
        _host.Run("relog", "wait 1");

        Assert.NotSame(mon, Box.InSocket(0));
        Assert.Equal(box, _host.Run("ph_box"));
        Assert.Equal(bag, string.Join(",", Bag.Read().Select(e => e?.prefab + e?.stack)));
        Assert.Equal(mon.xp, Box.InSocket(0).xp);
        _host.Run("ph_recall 1");
    }
}
