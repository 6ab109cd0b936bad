/*
 * Tests for the altar boss fights, run against a live game: each test sends console commands
 * through _host.Run and asserts on the log text it returns, or on live characters and items.
 * Because xUnit builds a new instance of the class for every test, the constructor turns cheats on
 * and runs ph_clear before each one. DefeatAll skips the commands and damages bosses directly,
 * after which a test waits so the deaths can play out. The tests share one game world, so those
 * that move the player or swap the loadout put things back themselves.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Pokeheim;
using UnityEngine;
using Xunit;

// Altar fights: waking a group at its stone, the cheats that spawn and inspect them, the attack
// loop and the reward for defeating a group.
[Collection("game")]
public class BossTests
{
    readonly Host _host;

    public BossTests(Host host)
    {
        _host = host;
        // Every test here uses ph_ cheat commands, so they must be enabled before anything else
        // runs.
        _host.Cheats(true);
        _host.Run("ph_clear");
    }

    // Every altar boss around the player takes a killing hit from the player.
    static void DefeatAll()
    {
        // The list is copied with ToList before any damage is dealt, so deaths during the loop
        // cannot change the sequence being enumerated. The bare c test uses Unity's object truth
        // check, which drops destroyed characters, and already dead bosses are skipped.
        foreach (var c in Character.GetAllCharacters().Where(c => c && !c.IsDead() && c.IsBoss()).ToList())
        {
            var hit = new HitData();
            // A million damage is far above any boss HP these tests show (regigigas has 2500), so
            // one hit kills it.
            hit.m_damage.m_damage = 1e6f;
            // The kill is credited to the local player, as the reward and XP tests below expect.
            hit.SetAttacker(Player.m_localPlayer);
            c.Damage(hit);
        }
    }

    [Fact]
    public void ShrineFightSpawnsAGroupThatFightsByItsMechanic()
    {
        // The wait lets the group spawn and pick its mechanic, so the "fights by" lines are in the
        // returned log.
        var log = _host.Run("ph_shrinefight beasts", "wait 3");
        Assert.Contains("Raikou, Entei around you", log);
        Assert.Contains("raikou fights by PackHunt", log);
        Assert.Contains("entei fights by PackHunt", log);
    }

    [Fact]
    public void BossCheckReportsTheFightsNearAndAMembersHit()
    {
        _host.Run("ph_shrinefight golems", "wait 3");
        var near = _host.Run("ph_bosscheck");
        // The beasts group has two members, so nothing fallen reads 0/2.
        Assert.Contains("(golems, turns): health 100%, fallen 0/2", near);
        Assert.Contains("regigigas Lv 55 HP 2500/2500, dormant, SlowStart: dormant (Slow Start)", near);
        // The cap number is not fixed, so only its shape is matched.
        Assert.Matches(@"Articuno \(The Winged Altar, tier bronze\): Lv 40, 1500 HP; Blizzard .* capped at \d+ of your", _host.Run("ph_bosscheck articuno"));
    }

    [Fact]
    public void LoopedFightPicksItsAttacks()
    {
        // Twenty seconds lets the loop run long enough to choose and fire at least one attack.
        var log = _host.Run("ph_shrinefight rainbow", "wait 20");
        Assert.Contains("(x2 size, attack loop)", log);
        Assert.Matches(@"boss loop: ho-oh uses [\w-]+ \(\w+\) on", log);
        Assert.Matches(@"boss attack ho-oh/[\w-]+ \(\w+\)", log);
    }

    [Fact]
    public void TornAltarPullsAndVanishes()
    {
        var log = _host.Run("ph_shrinefight creation", "wait 20");
        Assert.Contains("palkia's spacial_rend pulls players toward it", log);
        Assert.Contains("altar: giratina vanishes", log);
        // The character class takes any coordinate text of digits, signs, dots, commas and spaces.
        Assert.Matches(@"giratina marks \([-\d., ]+\) behind Player", log);
        Assert.Contains("altar: giratina reappears at", log);
    }

    [Fact]
    public void GroundedMembersLeaveASpecialItsTurn()
    {
        var log = _host.Run("ph_shrinefight beasts", "wait 35");
        Assert.Matches(@"altar boss (raikou|entei) winds up", log);
    }

    [Fact]
    public void BossAttackDryNamesEachAttack()
    {
        _host.Run("ph_shrinefight lunar", "wait 1");
        // Sixty seconds gives the dry run time to reach every kind, and the loop checks that each
        // of the eleven kinds was named.
        var log = _host.Run("ph_bossattack all dry", "wait 60");
        foreach (var kind in new[] { "projectile", "lob", "strike", "zone", "wave", "charge", "leap", "beam", "slam", "bite", "rift" })
            Assert.Contains($"cresselia fires {kind} (dry)", log);
        Assert.DoesNotContain("Exception", log);
    }

    [Fact]
    public void FlyTakesTheBirdsUp()
    {
        _host.Run("ph_shrinefight birds", "wait 1");
        // The birds group has two members, and both must leave the ground.
        Assert.Contains("2 altar boss(es) taking off.", _host.Run("ph_fly on"));
    }

    [Fact]
    public void FlyingBirdsLandWhenEveryoneLeaves()
    {
        // The start point is saved so the test can send the player back to it at the end.
        var home = Player.m_localPlayer.transform.position;
        _host.Run("ph_shrinefight birds", "wait 1", "ph_fly on");
        // The boss references are copied before the player leaves, so they can still be checked
        // after the fight is gone from range.
        var birds = BossFight.Characters.ToList();
        Assert.All(birds, b => Assert.True(BirdFlight.IsAirborne(b)));
        // InvariantCulture keeps a dot as the decimal separator whatever the locale. The player
        // moves 300 m along x and waits for the birds to land.
        _host.Run(string.Format(CultureInfo.InvariantCulture, "goto {0} {1}", home.x + 300, home.z), "wait 10");
        Assert.All(birds, b => Assert.False(BirdFlight.IsAirborne(b)));
        _host.Run(string.Format(CultureInfo.InvariantCulture, "goto {0} {1}", home.x, home.z));
    }

    [Fact]
    public void PerfLogsFightsAndTimings()
    {
        _host.Run("ph_shrinefight birds", "wait 1");
        var log = _host.Run("ph_perf on", "wait 6", "ph_perf off");
        Assert.Matches(@"ph_perf: \d+ fps, 1 players, 2 Runemon within 100 m \(0 party, 2 altar bosses\), 1 fights; ms per s: ", log);
    }

    [Fact]
    public void OfferingAtTheStoneWakesTheGroup()
    {
        ZoneSystem.instance.SetGlobalKey("defeated_bonemass");   // the tier's vanilla boss is down
        _host.Run("ph_kit");
        // Only x and z are captured from the "at (x, y, z)" text; y is matched and thrown away.
        var found = Regex.Match(_host.Run("ph_find altar beasts"), @"at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
        Assert.True(found.Success);
        string x = found.Groups[1].Value, z = found.Groups[2].Value;
        // The player stands 4 m short of the stone along z and faces it, so interact reaches it;
        // with the stone at z 100 the player goes to z 96.
        _host.Run($"goto {x} {float.Parse(z, CultureInfo.InvariantCulture) - 4}", "wait 2", $"face {x} {z}", "wait 1");
        var log = _host.Run("interact", "wait 20");
        Assert.Contains("The stone awakens!", log);
        Assert.Matches(@"altar beasts: (raikou|entei) Lv 40 spawns", log);
        Assert.Contains("fights by PackHunt", log);
    }

    [Fact]
    public void DefeatingTheGroupRewardsItsMember()
    {
        _host.Run("ph_shrinefight zapdos", "wait 2");
        DefeatAll();
        var log = _host.Run("wait 1");   // the deaths play out on the next frames
        Assert.Contains("The Winged Altar: defeated!", log);
        Assert.Contains("Zapdos joins you!", log);
        Assert.Matches(@"altar reward: Zapdos .* Lv40 .* in a Bound \w+ Rune", log);
        // Once the group is beaten, no boss from it is left near the player.
        Assert.Contains("No altar boss near you", _host.Run("ph_bosscheck"));
        var next = _host.Run("ph_shrinefight birds");
        Assert.Contains("Reward: ", next);
        Assert.DoesNotContain("Reward: zapdos", next);   // won once per world
    }

    [Fact]
    public void BossTestGivesTheTierLoadoutAndRestores()
    {
        // ph_box lists the sockets, so the loadout's first Runemon shows as out.
        var log = _host.Run("ph_bosstest birds", "wait 3", "ph_box");
        Assert.Contains("teleporting to the altar", log);
        Assert.Contains("Tier bronze loadout given", log);
        Assert.Matches(@"1\. \w+ .*Lv40 .*\[out\]", log);
        Assert.Contains("Your own inventory and party are back.", _host.Run("ph_bosstest restore", "wait 1"));
    }

    [Fact]
    public void DefeatedMembersPayThePartyXp()
    {
        // The tier loadout is given first, and then the beasts fight starts next to the player.
        _host.Run("ph_bosstest beasts", "wait 3", "ph_shrinefight beasts", "wait 2");
        DefeatAll();
        var log = _host.Run("wait 1");
        // The restore runs before the asserts, so a failed assert cannot leave the test loadout in
        // place for later tests.
        _host.Run("ph_bosstest restore", "wait 1");
        Assert.Contains("raikou falls", log);
        // Either result passes: XP gained, or XP dropped at the level cap.
        Assert.Matches(@"\+\d+ XP|level cap \d+: \d+ XP lost", log);   // the party is at its Warden cap
    }
}
