using System.Linq;
using System.Text.RegularExpressions;
using Pokeheim;
using UnityEngine;
using Xunit;

// Steps the system and world tests share: a Runemon in a socket, a creature by name, a blow from the player.
static class Sys
{
    static Player Me => Player.m_localPlayer;

    /// <summary>A new Runemon in that socket of a worn belt (Host.Socket), earlier tests' bound runes dropped.</summary>
    public static Mon Socket(Host host, string species, int level, int socket = 1)
    {
        var inv = Me.GetInventory();
        foreach (var left in inv.GetAllItems().Where(BoundRune.Is).ToList()) inv.RemoveItem(left);
        return host.Socket(species, level, socket);
    }

    /// <summary>The nearest living character whose name holds the text.</summary>
    public static Character Near(string name) => Character.GetAllCharacters()
        .Where(c => c && !c.IsDead() && c.name.Contains(name))
        .OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position)).FirstOrDefault();

    public static void Hit(Character c, float damage)
    {
        var hit = new HitData { m_point = c.GetCenterPoint() };
        hit.m_damage.m_slash = damage;
        hit.SetAttacker(Me);
        c.Damage(hit);
    }

    /// <summary>The player's own iron sword, in hand.</summary>
    public static void Sword(Host host)
    {
        if (!Me.GetInventory().GetAllItems().Any(i => i.m_dropPrefab?.name == "SwordIron"))
            Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("SwordIron"), 1);
        host.Run("equip SwordIron");
    }

    /// <summary>Stands 1.5 m short of the creature, facing it.</summary>
    public static string Step(Host host, Character c) =>
        host.Run(Fmt("goto {0} {1}", c.transform.position.x, c.transform.position.z - 1.5f), "face " + c.name.Replace("(Clone)", ""));

    public static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    public static string Fmt(string f, params object[] a) => string.Format(System.Globalization.CultureInfo.InvariantCulture, f, a);

    /// <summary>Runs the world a second at a time until what it printed holds the text, at most that long.</summary>
    public static string Until(Host host, string text, int seconds)
    {
        var log = "";
        for (int i = 0; i < seconds && !log.Contains(text); i++) log += host.Run("wait 1");
        return log;
    }

    /// <summary>Back near the start, in the Meadows, with full health.</summary>
    public static void Home(Host host)
    {
        host.Run("goto -50 80");
        Me.SetHealth(Me.GetMaxHealth());
    }
}

// Wild Runemon: their bodies, spawning and despawning, how they fight, what beating them pays.
[Collection("game")]
public class SystemTests
{
    readonly Host _host;

    public SystemTests(Host host)
    {
        _host = host;
        _host.Cheats(true);
        Sys.Home(_host);
        _host.Run("ph_clear");
    }

    [Fact]
    public void EachSpeciesGetsABodyWithItsModelAndChart()
    {
        foreach (var d in GameData.Species.Values.Where(d => d.included))
        {
            var p = ZNetScene.instance.GetPrefab(CreatureFactory.PrefabName(d));
            Assert.True(p, d.id);
            Assert.True(p.GetComponent<PokeCreature>() && p.GetComponent<MoveRunner>() && p.GetComponentInChildren<ModelPart>(true), d.id);
            Assert.Empty(p.GetComponent<CharacterDrop>().m_drops);   // no body loot
        }
        var aggron = ZNetScene.instance.GetPrefab("PH_aggron").GetComponent<Character>().m_damageModifiers;
        Assert.Equal(HitData.DamageModifier.VeryResistant, aggron.m_slash);   // Steel/Rock
        Assert.Equal(HitData.DamageModifier.Immune, aggron.m_poison);
        _host.Run("ph_spawn charmander 7", "wait 1", "face charmander");
        Assert.Matches(@"\| Charmander . Lv 7", _host.Run("screen"));
    }

    [Fact]
    public void WildOnesSpawnInTheRegionAroundYou()
    {
        for (int i = 0; i < 30 && _host.Run("ph_region").Contains("still being built"); i++) _host.Run("wait 5");
        var region = Regex.Match(_host.Run("ph_region"), @"(\w+) \(Meadows, \d+ regions in this world\): (.*)");
        Assert.True(region.Success);
        string log = "";
        for (int i = 0; i < 20 && !log.Contains("spawned wild"); i++) log += _host.Run("wait 5");
        var spawned = Regex.Match(log, $@"spawned wild (\w+) in {region.Groups[1].Value} \(Meadows\)");
        Assert.True(spawned.Success, log);
        Assert.Contains(GameData.Species[spawned.Groups[1].Value].name, region.Groups[2].Value);
        var d = Vector3.Distance(Sys.Near("PH_" + spawned.Groups[1].Value).transform.position, Player.m_localPlayer.transform.position);
        Assert.InRange(d, 35f, 85f);
        _host.Run("ph_spawn pidgey 3", "ph_spawn pidgey 3");   // the Meadows' cap of 3 within 80 m
        Assert.DoesNotContain("spawned wild", _host.Run("wait 40"));
    }

    [Fact]
    public void WildOnesLeaveFarFromPlayersOrNearABoss()
    {
        _host.Run("ph_spawn pidgey 3");
        var pidgey = Sys.Near("PH_pidgey");
        var log = _host.Run("goto -50 -100", "wait 190");   // 180 m away
        Assert.Contains("despawned wild pidgey (over 100 m from every player for 3 min)", log);
        Assert.False(pidgey);

        Sys.Home(_host);
        _host.Run("ph_spawn geodude 3", "ph_mythical mew");
        var boss = Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyr"), new Vector3(-50, 34, 200), Quaternion.identity);
        log = _host.Run("wait 6");
        ZNetScene.instance.Destroy(boss);
        Assert.Contains("removed wild geodude (boss fight nearby)", log);
        Assert.True(Sys.Near("PH_mew"));   // a mythical stays through a boss fight
        _host.Run("ph_clear");
    }

    [Fact]
    public void MeadowsOnesFightOnlyOnceProvoked()
    {
        Sys.Socket(_host, "charmander", 10);
        _host.Run("ph_summon 1", "wait 1", "ph_spawn pidgey 40");
        var calm = _host.Run("wait 4");
        Assert.DoesNotContain("winds up", calm);
        Assert.DoesNotContain("Charmander used", calm);   // a tame one leaves an unprovoked wild one alone too
        Sys.Sword(_host);
        Sys.Step(_host, Sys.Near("PH_pidgey"));
        var log = _host.Run("attack", "wait 4");
        Assert.Matches(@"Wild Pidgey winds up \w+ on [\s\S]*Wild Pidgey used \w+ on .*\(\d", log);
        Assert.Contains("Charmander used Ember on Pidgey", log);
        _host.Run("ph_clear", "ph_recall 1", "ph_spawn geodude 5", "ph_spawn pidgey 5");
        var rough = _host.Run("wait 6");
        Assert.Contains("Wild Geodude winds up", rough);   // a Black Forest species fights unprovoked,
        Assert.DoesNotContain("on Pidgey", rough);          // but never another wild one
    }

    [Fact]
    public void MovesScaleByTypesAndLevels()
    {
        Sys.Socket(_host, "charmander", 30);
        DmgLog.Show = true;
        _host.Run("ph_summon 1", "wait 1");
        string Ember(string species, int level)
        {
            Sys.Home(_host);
            _host.Run("ph_clear", "ph_heal", $"ph_spawn {species} {level}", "wait 0.5");
            Sys.Hit(Sys.Near("PH_" + species), 0.1f);   // provoked, so the party joins in
            return Sys.Until(_host, "Charmander used Ember", 8);
        }
        string strong = Ember("geodude", 40), weak = Ember("geodude", 5), ice = Ember("glaceon", 5);
        _host.Run("ph_clear", "ph_heal", "ph_recall 1");
        DmgLog.Show = false;
        Assert.Contains("It's not very effective.", weak);   // Fire on Rock/Ground
        Assert.Contains("It's super effective!", ice);
        // the same Ember does less to a stronger Geodude
        float Base(string log) => Sys.F(Regex.Match(log, @"dmg Charmander Ember > Geodude .*: base ([\d.]+)").Groups[1].Value);
        Assert.True(Base(weak) > 1.5f * Base(strong), weak + strong);

        // a weapon blow is weighed against the monsters of the biome the body stands in
        float Blow()
        {
            _host.Run("ph_clear", "ph_spawn pidgey 40", "wait 0.5");
            var c = Sys.Near("PH_pidgey");
            Sys.Hit(c, 10f);
            return c.GetMaxHealth() - c.GetHealth();
        }
        float meadows = Blow();
        _host.Run("goto 0 5000");   // the Plains
        float plains = Blow();
        Sys.Home(_host);
        Assert.True(meadows > 2 * plains, meadows + " vs " + plains);
        _host.Run("ph_clear");
    }

    [Fact]
    public void BeatingAWildOnePaysThePartyOut()
    {
        var mon = Sys.Socket(_host, "charmander", 3);
        _host.Run("ph_summon 1", "wait 1", "ph_spawn pidgey 12");
        var pidgey = Sys.Near("PH_pidgey");
        Sys.Hit(pidgey, 0.1f);   // provoked, so the member out joins in
        var log = Sys.Until(_host, "Charmander used Ember on Pidgey", 8);
        Sys.Sword(_host);
        Sys.Step(_host, pidgey);
        for (int i = 0; i < 5 && pidgey && !pidgey.IsDead(); i++) log += _host.Run("attack", "wait 1.5");
        _host.Run("ph_recall 1");
        Assert.Contains("Charmander used Ember on Pidgey", log);
        Assert.Contains("wild pidgey L12 dropped 1 PH_Spirit_Meadows", log);
        Assert.Contains("Charmander +42 XP", log);
        Assert.Contains("Charmander grew to Lv 4!", log);
        Assert.Equal(4, mon.level);
        Assert.Equal(1, mon.evs[5]);   // Pidgey yields a Speed EV
    }

    [Fact]
    public void AVanillaBossDropsItsWardenRune()
    {
        var boss = Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyr"), Player.m_localPlayer.transform.position + new Vector3(0, 0, 8), Quaternion.identity);
        _host.Run("wait 0.1");
        Sys.Hit(boss.GetComponent<Character>(), 1e6f);
        var log = _host.Run("wait 1");
        ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
        Assert.Contains("boss died: Eikthyr, drops 1 x Warden Rune I", log);
        var rune = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(i => i.name.StartsWith("PH_TrainerRune_1"));
        ZNetScene.instance.Destroy(rune.gameObject);
    }
}
