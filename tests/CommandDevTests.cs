/*
 * Tests for the party-member cheats (level, XP, trade, special move) and the developer tools that
 * show models, attack looks, tints and prefab dumps. Each test uses the shared Host to run console
 * commands and then checks the returned log, the "screen" text of the on-screen panels, or live
 * objects such as display-only creatures and renderer materials. CommandTests.Socket puts a fresh
 * Runemon in the first belt socket for the party tests. Tests that start parades, galleries or
 * summons stop or recall them before they finish.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Pokeheim;
using UnityEngine;
using Xunit;

/// <summary>The cheats on a party member (level, XP, trade, special) and the dev tools (parades, looks, tint, dumps).</summary>
[Collection("game")]
public class CommandDevTests
{
    readonly Host _host;
    public CommandDevTests(Host host)
    {
        _host = host;
        _host.Cheats(true);
        _host.Run("ph_recall 1", "ph_recall 2", "ph_recall 3");   // looks start from the first one out, tint picks the nearest
    }

    /// <summary>
    /// Counts creatures spawned only for display, which is what the parades put out; the search is
    /// unsorted because only the number matters.
    /// </summary>
    static int Shown() => Object.FindObjectsByType<PokeCreature>(FindObjectsSortMode.None).Count(p => p.DisplayOnly);

    [Fact]
    public void LevelSetsASocketedRunemonsLevel()
    {
        CommandTests.Socket(_host, "charmander", 5);
        Assert.Contains("Usage: ph_level <socket #> ... See ph_box for the sockets.", _host.Run("ph_level"));
        var log = _host.Run("ph_level 1 16");
        // The backreference \1 requires current HP to equal max HP, so setting the level leaves
        // the Runemon at full health.
        Assert.Matches(@"Charmander [MF] \w+ Lv16 HP (\d+)/\1 ", log);
        Assert.Contains("Charmander can evolve! (Evolve in the party menu)", log);
        Assert.Matches(@"Charmander [MF] \w+ Lv3 ", _host.Run("ph_level 1 3"));
        // Socket 1 in the commands is index 0 here, and lowering the level must also change the
        // stored Mon.
        Assert.Equal(3, Box.InSocket(0).level);
    }

    [Fact]
    public void XpLevelsUpToTheCap()
    {
        var mon = CommandTests.Socket(_host, "charmander", 5);
        Assert.Matches(@"Charmander .* Lv5 .* XP \d+", _host.Run("ph_xp 1 20"));
        // A million XP is more than enough to reach the cap.
        _host.Run("ph_xp 1 1000000");
        Assert.Equal(Belt.LevelCap, mon.level);
        // The XP total is saved so the test can check that extra XP at the cap is thrown away
        // rather than added.
        var xp = mon.xp;
        Assert.Contains($"at the level cap {Belt.LevelCap}: 50 XP lost", _host.Run("ph_xp 1 50"));
        Assert.Equal(xp, mon.xp);
    }

    [Fact]
    public void TradeUnlocksTheTradeEvolution()
    {
        CommandTests.Socket(_host, "haunter", 30);
        _host.Run("ph_summon 1", "click 1  Haunter");
        // "screen" returns the visible UI text; before the trade, the menu must not offer Gengar.
        Assert.DoesNotContain("Evolve → Gengar", _host.Run("screen"));
        _host.Run("key Escape");
        Assert.Matches(@"Haunter .* Lv30 .* now has OT Trader: trade evolutions show its Evolve button", _host.Run("ph_trade 1"));
        _host.Run("click 1  Haunter");
        Assert.Contains("Evolve → Gengar", _host.Run("screen"));
        // The menu is closed and the Runemon recalled so later tests start without it.
        _host.Run("key Escape", "ph_recall 1");
    }

    [Fact]
    public void SpecialIsReadyAgain()
    {
        CommandTests.Socket(_host, "articuno", 40);
        _host.Run("ph_summon 1", "key Alt+F", "wait 0.5");
        // Just after the special is used, its panel shows Blizzard with a m:ss cooldown on the
        // next line.
        Assert.Matches(@"\| Blizzard\n\| \d:\d\d", _host.Run("screen"));
        Assert.Contains("Special move ready.", _host.Run("ph_special"));
        Assert.DoesNotMatch(@"\| Blizzard\n\| \d:\d\d", _host.Run("screen"));
        Assert.Contains("Articuno used special Blizzard", _host.Run("key Alt+F"));
        // ph_special resets the cooldown just used, and then the Runemon is recalled and the field
        // cleared.
        _host.Run("ph_special", "ph_recall 1", "ph_clear");
    }

    [Fact]
    public void ParadeShowsEveryModelThreeAtATime()
    {
        // Any parade still running is stopped first, so the second stop must report that none is
        // running.
        _host.Run("ph_parade stop");
        Assert.Contains("ph_parade is not running.", _host.Run("ph_parade stop"));
        // n is every Dex species plus every Mega, so n + 1 is just out of range and gives the
        // usage text.
        var n = GameData.Species.Values.Count(d => d.InDex || d.IsMega);
        Assert.Contains($"Usage: ph_parade [<1-{n}> [seconds]] | pause | stop", _host.Run($"ph_parade {n + 1}"));
        var log = _host.Run("ph_parade 1 0.5");
        Assert.Contains($"ph_parade: #1 to #{n}, 3 every 0.5 s", log);
        Assert.Contains("#1 charmander   |   #2 charmeleon   |   #3 charizard", log);   // Dex order
        // Three models are shown at a time.
        Assert.Equal(3, Shown());
        Assert.Contains("#4 charizard-mega-y   |   #5 pidgey", _host.Run("wait 0.5"));   // a Mega right after its base
        Assert.Contains("ph_parade paused", _host.Run("ph_parade pause"));
        // Unpaused, 0.5 s batches would pass #7 within a second, so its absence shows the pause
        // holds.
        Assert.DoesNotContain("#7 ", _host.Run("wait 1"));
        Assert.Contains("ph_parade stopped.", _host.Run("ph_parade stop"));
        // Stopping removes every display model.
        Assert.Equal(0, Shown());
    }

    [Fact]
    public void AttackParadeFiresEachModelsMoveAtThePlayer()
    {
        // Attack parades show one model at a time.
        var log = _host.Run("ph_attackparade 1 3");
        Assert.Contains("ph_attackparade: #1 to #", log);
        Assert.Equal(1, Shown());
        // 3.2 s is just past the 3 s per model, so the next model is up and the first one's attack
        // is in the log.
        log = _host.Run("wait 3.2");
        Assert.Matches(@"Wild Charmander used Ember on you \([\d.]+ Fire\)", log);
        Assert.Matches(@"attackparade #1 charmander \(level \d+\): attack ember, support smokescreen", log);
        Assert.Contains("#2 charmeleon", log);
        Assert.Contains("ph_attackparade stopped.", _host.Run("ph_attackparade stop"));
        Assert.Equal(0, Shown());
    }

    [Fact]
    public void MoveLooksPlayAhead()
    {
        // An unknown move is answered with the list of known moves.
        Assert.Contains("Moves: tackle, gust,", _host.Run("ph_movefx splash-dance"));
        Assert.Contains("Ember: look fireball (projectile), lands after 0.40s", _host.Run("ph_movefx ember"));
        Assert.Contains("Tailwind has no vfx (vanilla effects only)", _host.Run("ph_movefx tailwind"));
        Assert.Contains("Looks: fireball, iceshard, bolt, quake, glow, bite", _host.Run("ph_look sparkle"));
        Assert.Contains("look glow (aura) tint #ffc0e0: lands after 0.00s", _host.Run("ph_look glow"));
        Assert.Contains("look gallery: 6 looks, one every 2.5s", _host.Run("ph_lookgallery"));
        // 2.6 s is just past one 2.5 s step, so the gallery has moved on to its second look.
        Assert.Contains("look 2/6: iceshard (projectile)", _host.Run("wait 2.6"));
        Assert.Contains("look gallery stopped", _host.Run("ph_lookgallery"));
        // After the gallery stops, another full step brings no third look.
        Assert.DoesNotContain("look 3/6", _host.Run("wait 2.6"));
    }

    [Fact]
    public void TintRecolorsTheNearestCreature()
    {
        // The field is cleared so no creature is near and the first tint is refused.
        _host.Run("ph_clear");
        Assert.Contains("Stand within 15 m of a creature.", _host.Run("ph_tint 0.2 0.3 0"));
        _host.Run("ph_spawn pidgey 5");
        Assert.Contains("Usage: ph_tint <hue> <saturation> <value>", _host.Run("ph_tint 0.2 0.3"));
        Assert.Contains("pidgey: \"hue\": 0.2, \"saturation\": 0.3, \"value\": 0", _host.Run("ph_tint 0.2 0.3 0"));
        // After the clear and one spawn there is exactly one wild creature, and only materials
        // with a _Hue property are checked.
        var mats = Object.FindObjectsByType<PokeCreature>(FindObjectsSortMode.None).Single(p => p.IsWild)
            .GetComponentsInChildren<Renderer>().SelectMany(r => r.materials).Where(m => m.HasProperty("_Hue")).ToList();
        Assert.NotEmpty(mats);
        // All three values are compared as one tuple, and each must match exactly.
        Assert.All(mats, m => Assert.Equal((0.2f, 0.3f, 0f), (m.GetFloat("_Hue"), m.GetFloat("_Saturation"), m.GetFloat("_Value"))));
        _host.Run("ph_clear");
    }

    [Fact]
    public void AnimInfoAndDumpsDescribeTheBodies()
    {
        Assert.Contains("No prefab Nessie", _host.Run("ph_animinfo Nessie"));
        Assert.Contains("clip attack 1.00s loop=False -> attack events [OnAttackTrigger@0.50]", _host.Run("ph_animinfo"));   // default: Boar
        // A species' own clip takes every vanilla state, carrying the vanilla events.
        Assert.Contains("clip xerneas_idle 1.00s loop=False -> idle events [OnAttackTrigger@0.50]", _host.Run("ph_animinfo xerneas"));
        var all = _host.Run("ph_dumpprefabs");
        Assert.Contains("projectile\tspear_projectile", all);
        // The dump lists only vanilla prefabs, so no PH_ names appear in it.
        Assert.DoesNotContain("PH_", all);
        var fx = Regex.Match(_host.Run("ph_dumpprefabs iceshard"), @"Logged (\d+) vanilla prefab names");
        Assert.Equal("3", fx.Groups[1].Value);   // fx_iceshard_hit, fx_iceshard_launch and the projectile
        // The file is written next to the plugin assembly.
        var path = Path.Combine(Path.GetDirectoryName(typeof(Commands).Assembly.Location), "vanilla-attacks.md");
        Assert.Contains("Wrote " + path, _host.Run("ph_dumpattacks"));
        var md = File.ReadAllText(path);
        // The file is deleted before the asserts, so a failed check does not leave it behind.
        File.Delete(path);
        Assert.Matches(@"### Boar\n- item Boar_attack: damage blunt=[\d.]+", md);
        Assert.Contains("- staff_iceshard_projectile: hitEffects=fx_iceshard_hit;", md);
        Assert.DoesNotContain("PH_", md);
    }
}
