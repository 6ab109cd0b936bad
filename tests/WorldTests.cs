/*
 * Tests for the world around the player that drive the running game through console commands sent
 * to the shared host, then check the returned log text and the objects in the scene. The
 * constructor runs before each test: it turns cheats on, sends the player home and runs ph_clear,
 * so every test starts from the same place. Tests that change a chance or volume setting keep the
 * old value and put it back before their asserts, so a failing assert does not leave the change
 * for the next test.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Pokeheim;
using UnityEngine;
using Xunit;

// The world around the player: mythical sightings, the fossil sites and the Master's camp, the
// Master, trader pals, stones in chests, the main menu and the cries.
[Collection("game")]
public class WorldTests
{
    readonly Host _host;

    public WorldTests(Host host)
    {
        _host = host;
        _host.Cheats(true);
        Sys.Home(_host);
        _host.Run("ph_clear");
    }

    /// <summary>
    /// Counts the saved world objects of one prefab. The call fills ids in steps, with skip
    /// carrying its position from one call to the next, and the loop repeats until the call returns
    /// true.
    /// </summary>
    static int Zdos(string prefab)
    {
        var ids = new System.Collections.Generic.List<ZDO>();
        int skip = 0;
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, ids, ref skip)) { }
        return ids.Count;
    }

    [Fact]
    public void AMythicalIsSightedInItsBiomeAndVanishes()
    {
        var mew = GameData.Species["mew"].sighting;
        var chance = mew.chance;
        // The sighting chance is put back straight after the wait, so the forced roll only affects
        // this wait.
        mew.chance = 1f;   // the next roll sees it
        // Collects the log until a line containing "mythical sighting" appears, with 31 as the
        // limit.
        var log = Sys.Until(_host, "mythical sighting", 31);
        mew.chance = chance;
        Assert.Contains("Something small and pink watches you from the grass...", log);
        Assert.Matches(@"mythical sighting: Mew .*Lv22 .* m from Player", log);
        var body = PokeCreature.Of(Sys.Near("PH_mew"));
        Assert.True(body.WildMythical && body.Passive);
        Assert.Contains("No dry ground in its biome 30-50 m away.", _host.Run("goto 0 4000", "ph_mythical mew"));   // not in the Mountains
        Assert.Contains("vanished (no player near)", Sys.Until(_host, "vanished", 31));
        // A destroyed Unity object compares as false, so this checks the creature was removed.
        Assert.False(body);

        // The global key is set before the wait and removed after it, so only this wait sees Mew
        // as caught.
        ZoneSystem.instance.SetGlobalKey(Sightings.CaughtPrefix + "mew");   // caught once: no more sightings
        Sys.Home(_host);
        mew.chance = 1f;
        // Waits the same 31 as the first sighting did, so a roll of 1 would have had time to show.
        log = _host.Run("wait 31");
        mew.chance = chance;
        ZoneSystem.instance.RemoveGlobalKey(Sightings.CaughtPrefix + "mew");
        Assert.DoesNotContain("mythical sighting", log);
    }

    [Fact]
    public void FossilSitesAndTheCampArePlacedOncePerWorld()
    {
        // Placing may not have finished, so this waits in 1-step ticks, up to 20 times, for the
        // camp to exist.
        for (int i = 0; i < 20 && Zdos(FossilSites.Camp) == 0; i++) _host.Run("wait 1");
        Assert.Matches(@"PH_MasterCamp at \(.*\), \d+ m away", _host.Run("ph_find master"));
        Assert.Equal(1, Zdos(FossilSites.Camp));
        Assert.Equal(3 * GameData.Items.fossils.Count, Zdos(FossilSites.Monument));   // three per fossil biome

        // placing runs again, as on the next start of this world: it finds them and adds none
        typeof(FossilSites).GetField("_placedFor", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        // The wait gives the placing step one tick to run again and log what it found.
        Assert.Contains("fossil sites: this world has them already", _host.Run("wait 1"));
        Assert.Equal(1, Zdos(FossilSites.Camp));
        Assert.Equal(3 * GameData.Items.fossils.Count, Zdos(FossilSites.Monument));
    }

    [Fact]
    public void TheMasterGreetsTalksAndSaysGoodbye()
    {
        // Captures the x and z of the "at (x, y, z)" position that ph_find reports, skipping y.
        var camp = Regex.Match(_host.Run("ph_find master"), @"at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
        _host.Run($"goto {camp.Groups[1].Value} {camp.Groups[2].Value}", "wait 0.5", "goto 0 0", "wait 0.5");   // load the camp, then leave
        var at = new Vector3(Sys.F(camp.Groups[1].Value), 0, Sys.F(camp.Groups[2].Value));
        // Takes the Master closest to the reported camp, in case more than one is loaded.
        var master = Object.FindObjectsByType<MasterNpc>(FindObjectsSortMode.None).Select(m => m.transform.position)
            .OrderBy(p => Vector3.Distance(p, at)).First();
        // Stands 2.5 m south of the Master, facing it, and waits 1 so the greeting can fire.
        var log = _host.Run(Sys.Fmt("goto {0} {1}", master.x, master.z - 2.5f), Sys.Fmt("face {0} {1}", master.x, master.z), "wait 1");
        Assert.Matches(@"The Master: (Ah, a rune-bearer\. Come closer\.|Back again\? Show me your belt\.)", log);
        Assert.Contains("The Master: Stones and fossils, for coin.", _host.Run("interact"));
        Assert.True(MasterHud.IsOpen);
        // Escape closes the shop, then a 31 wait leaves time for one of the idle lines.
        Assert.Matches(@"The Master: (Every biome hides its own Runemon\.|Weaken them before you throw\.)", _host.Run("key Escape", "wait 31"));
        // Moving 20 m away should bring one of the goodbye lines.
        Assert.Matches(@"The Master: (Walk with your Runemon\.|Come back stronger\.)", _host.Run(Sys.Fmt("goto {0} {1}", master.x, master.z - 20), "wait 1"));
        Sys.Home(_host);
    }

    [Fact]
    public void TheVanillaTraderGetsAPal()
    {
        ZoneSystem.instance.FindClosestLocation("Vendor_BlackForest", Vector3.zero, out var vendor);
        _host.Run(Sys.Fmt("goto {0} {1}", vendor.m_position.x, vendor.m_position.z), "wait 1");
        // Single throws unless exactly one loaded trader is named Haldor.
        var haldor = Object.FindObjectsByType<Trader>(FindObjectsSortMode.None).Single(t => t.m_name == "Haldor");
        var pal = haldor.transform.Find("PH_Decor_eevee");
        Assert.True(pal && pal.GetComponentInChildren<ModelPart>(true));
        var at = pal.position;
        // For example, with the pal 1 m from the trader, the player stands 1.5 m further out along
        // that line, 2.5 m from the trader.
        var from = at + (at - haldor.transform.position).normalized * 1.5f;   // on the far side from the trader's own pet
        var log = _host.Run(Sys.Fmt("goto {0} {1}", from.x, from.z), Sys.Fmt("face {0} {1}", at.x, at.z), "wait 0.2", "interact");
        Assert.Contains("Eevee purrs", log);   // petted, with the trader's own pet's lines
        Sys.Home(_host);
    }

    [Fact]
    public void ATreasureChestMayHoldAnEvolutionStoneOnce()
    {
        GameObject Chest(string prefab, float chance)
        {
            // The chance is set before the chest is created, so the chest's roll uses it.
            Pokeheim.Pokeheim.EvoChestChance.Value = chance;
            // The chest is placed 3 m to the player's right.
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Player.m_localPlayer.transform.position + Vector3.right * 3, Quaternion.identity);
            // Waits so the new chest gets its tick before the chance is changed again.
            _host.Run("wait 0.1");
            return go;
        }
        bool Stone(GameObject c) => c.GetComponent<Container>().GetInventory().GetAllItems().Any(i => i.m_dropPrefab.name == "PH_Evo_water-stone");
        var was = Pokeheim.Pokeheim.EvoChestChance.Value;
        var sure = Chest("TreasureChest_meadows_buried", 1f);
        var none = Chest("TreasureChest_meadows_buried", 0f);
        var cache = Chest("PH_FossilCache_ancient", 1f);   // a fossil cache is not a treasure chest
        _host.Run("wait 0.5");
        // The old chance is restored before any assert can fail.
        Pokeheim.Pokeheim.EvoChestChance.Value = was;
        Assert.True(Stone(sure));
        Assert.False(Stone(none));   // its one roll is spent
        Assert.False(Stone(cache));
        foreach (var c in new[] { sure, none, cache }) ZNetScene.instance.Destroy(c);
    }

    [Fact]
    public void TheMainMenuShowsXerneas()
    {
        var menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();   // back to the main menu
        _host.Run("wait 1");
        var xerneas = menu.transform.Find("PH_MenuXerneas");
        // The seal's state is read before the menu is destroyed.
        bool seal = menu.transform.Find("Menu_Seal").gameObject.activeSelf;
        Object.Destroy(menu.gameObject);
        Assert.True(xerneas && xerneas.GetComponentInChildren<SkinnedMeshRenderer>() && xerneas.GetComponent<MenuXerneasFx>());
        Assert.False(seal);
    }

    [Fact]
    public void CriesFollowTheirVolumeSettings()
    {
        // Finds the audio sources of every cry object for that species, matched by the start of
        // the root's name.
        static AudioSource[] All(string id) => Object.FindObjectsByType<ZSFX>(FindObjectsSortMode.None)
            .Where(z => z.transform.root.name.StartsWith("PH_cry_" + id)).Select(z => z.GetComponent<AudioSource>()).ToArray();
        // the cries of that species that this brought, the last one
        AudioSource Cry(string id, System.Action act)
        {
            var before = All(id);
            act();
            // Last throws if the action brought no new cry, so a missing cry fails here.
            return All(id).Except(before).Last();
        }
        var body = ZNetScene.instance.GetPrefab("PH_pidgey");   // its body's own sounds make way for its cry
        Assert.Empty(body.GetComponentsInChildren<ZSFX>(true));
        Assert.Contains(body.GetComponent<Character>().m_hitEffects.m_effectPrefabs, e => e.m_prefab.name == "PH_cry_pidgey");
        var (wild, party) = (Pokeheim.Pokeheim.WildVolume.Value, Pokeheim.Pokeheim.PartyVolume.Value);
        Pokeheim.Pokeheim.WildVolume.Value = 0.5f;
        _host.Run("ph_spawn pidgey 30", "wait 3");
        // Hits the nearest Pidgey with 1, which plays its cry through the hit effects.
        var hurt = Cry("pidgey", () => Sys.Hit(Sys.Near("PH_pidgey"), 1f));   // its hit cry
        Assert.True(hurt.isPlaying);
        // The expected 0.4 is 0.8 times the wild volume of 0.5, compared to three decimal places.
        Assert.Equal(0.8f * 0.5f, hurt.volume, 3);

        Sys.Socket(_host, "charmander", 5);
        Pokeheim.Pokeheim.PartyVolume.Value = 0f;
        // With the party volume at 0 the summon cry still appears, but should not play.
        var silent = Cry("charmander", () => _host.Run("ph_summon 1"));   // it cries as it comes out
        Pokeheim.Pokeheim.PartyVolume.Value = 0.25f;
        _host.Run("ph_recall 1");
        // The earlier recall lets the same slot be summoned again, now at a volume of 0.25.
        var soft = Cry("charmander", () => _host.Run("ph_summon 1"));
        _host.Run("ph_recall 1", "ph_clear");
        (Pokeheim.Pokeheim.WildVolume.Value, Pokeheim.Pokeheim.PartyVolume.Value) = (wild, party);
        Assert.False(silent.isPlaying);
        Assert.True(soft.isPlaying);
        // The expected 0.2 is 0.8 times the party volume of 0.25.
        Assert.Equal(0.8f * 0.25f, soft.volume, 3);
    }
}
