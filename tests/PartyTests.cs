/*
 * Exercises the party through console commands sent to one shared game host, checking the text
 * those commands print, the `ph_box` listing and the rendered screen. Tests in the "game"
 * collection share that host, so each one first calls Fresh to bring socket 1 back to a recalled,
 * healed Charmander on a worn belt. KnockOut builds on that state to get a fainted member, and
 * Socket1 reads socket 1's status tags back out of the box listing.
 */
using System.Linq;
using Pokeheim;
using Xunit;

/// <summary>The party: sending out and calling back, the keys, the overlay, fainting, feeding and the box.</summary>
[Collection("game")]
public class PartyTests
{
    readonly Host _host;
    public PartyTests(Host host) => _host = host;

    /// <summary>A Charmander in socket 1 of a worn belt, in and healed.</summary>
    void Fresh()
    {
        _host.Cheats(true);
        var inv = Player.m_localPlayer.GetInventory();
        // The kit is only run when no Revive is held, so repeated calls do not pile up kits.
        if (!inv.GetAllItems().Any(i => i.m_dropPrefab?.name == "PH_Revive"))
        {
            // Only the kit's belt and foods are needed; the rest would fill the inventory for others.
            var kept = inv.GetAllItems().ToList();
            _host.Run("ph_kit");
            bool belt = kept.Any(Belt.IsBelt);
            // When a belt was already held, the kit's extra belt is removed with the rest; with
            // none, the kit's belt stays. Revives and Berries are always kept.
            foreach (var i in inv.GetAllItems().Except(kept).Where(i => belt || !Belt.IsBelt(i)).ToList())
                if (i.m_dropPrefab.name is not ("PH_Revive" or "PH_Berry")) inv.RemoveItem(i);
        }
        // A belt that is held but not worn is put on with `use`.
        if (_host.Run("ph_box").Contains("NOT worn")) _host.Run("use Rune Belt");
        // An existing Charmander is reused by recalling and healing it, rather than socketing a
        // new one.
        if (Box.InSocket(0)?.species == "charmander")
        {
            _host.Run("ph_recall 1", "ph_heal");
            return;
        }
        // Otherwise a level 5 Charmander is put into socket 1.
        Assert.Equal("charmander", _host.Socket("charmander", 5, 1)?.species);
    }

    /// <summary>
    /// First throws if the listing has no line starting with "1.", which fails the test there.
    /// </summary>
    string Socket1() => _host.Run("ph_box").Split('\n').First(l => l.TrimStart().StartsWith("1."));

    // A wild Gyarados far above its level knocks it out; the wild one is cleared once it has.
    void KnockOut()
    {
        _host.Run("ph_summon 1", "ph_spawn gyarados 60");
        // Polls for at most 40 half-second waits, about 20 seconds, and the assertion below fails
        // if it never faints.
        for (int i = 0; i < 40 && !Socket1().Contains("[fainted]"); i++) _host.Run("wait 0.5");
        _host.Run("ph_clear");
        Assert.Contains("[fainted]", Socket1());
    }

    [Fact]
    public void SummonAndRecall()
    {
        Fresh();
        Assert.Contains("Go, Charmander!", _host.Run("ph_summon 1"));
        Assert.Contains("[out]", Socket1());
        Assert.Contains("Charmander, come back!", _host.Run("ph_recall 1"));
        Assert.DoesNotContain("[out]", Socket1());
    }

    [Fact]
    public void AltKeySendsOutAndCallsBack()
    {
        Fresh();
        _host.Run("key Alt+1");
        Assert.Contains("[out]", Socket1());
        _host.Run("key Alt+1");
        Assert.DoesNotContain("[out]", Socket1());
    }

    [Fact]
    public void OverlayShowsTheParty()
    {
        Fresh();
        _host.Run("ph_summon 1", "ph_xp 1 10");
        var screen = _host.Run("screen");
        Assert.Matches(@"1  Charmander  Lv \d+", screen);
        Assert.Contains("Out", screen);
        Assert.Contains("+10 XP", screen);
        _host.Run("click 1  Charmander");
        Assert.Contains("Recall", _host.Run("screen"));   // the summary opened
        _host.Run("key Escape", "ph_recall 1");
    }

    [Fact]
    public void FaintsAndRevivesOnSleep()
    {
        Fresh();
        KnockOut();
        Assert.Contains("Charmander has fainted.", _host.Run("ph_summon 1"));
        _host.Run("sleep");
        Assert.DoesNotContain("[fainted]", Socket1());
    }

    [Fact]
    public void FoodFeedsTheParty()
    {
        Fresh();
        KnockOut();
        Assert.Contains("Charmander ate the Revival Herb.", _host.Run("use Revival Herb"));
        var back = Socket1();
        Assert.DoesNotContain("[fainted]", back);
        // The backreference demands full health, so "HP 21/21 " matches and "HP 3/21 " does not.
        Assert.Matches(@"HP (\d+)/\1 ", back);
    }

    [Fact]
    public void HealRevivesAndHealsTheParty()
    {
        Fresh();
        KnockOut();
        Assert.Contains("Healed.", _host.Run("ph_heal"));
        var back = Socket1();
        Assert.DoesNotContain("[fainted]", back);
        Assert.Matches(@"HP (\d+)/\1 ", back);
    }

    [Fact]
    public void SupportAndStanceCheatsFireFromTheMemberOut()
    {
        Fresh();
        _host.Run("ph_summon 1");
        // Ember is not a support move, so the command prints the list instead.
        Assert.Contains("Support moves: ", _host.Run("ph_support ember"));   // not a support move: the list
        Assert.Contains("Charmander used Swords Dance", _host.Run("ph_support swords-dance"));
        Assert.Contains("Stance moves: genesis-supernova", _host.Run("ph_stance"));
        Assert.Contains("Charmander used Genesis Supernova.", _host.Run("ph_stance genesis-supernova"));
        _host.Run("ph_recall 1");
    }

    [Fact]
    public void BoxListsTheSockets()
    {
        Fresh();
        _host.Run("ph_summon 1");
        var box = _host.Run("ph_box");
        Assert.Contains("Belt worn", box);
        Assert.Matches(@"1\. Charmander . \w+ Lv\d+ HP \d+/\d+ .*\[out\]", box);
        _host.Run("ph_recall 1");
    }
}
