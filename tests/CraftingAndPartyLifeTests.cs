/*
 * Plays crafting and party scenarios as a player would: runes and the Rune Belt made at a
 * workbench, a staff cast setting off a party member's support move, a mead shared with the
 * Runemon out, the party kept off a fire, anchoring on a boat deck, and the HUD's ready boxes.
 * Each party test sockets a Runemon with _host.Socket, summons it and acts through example lines.
 * Several read the values they need, then recall and destroy what they spawned before asserting,
 * so a failed assert leaves nothing behind. SettingsFileTests instead starts a separate process of
 * the example with a written config file and checks that a changed panel key takes effect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Pokeheim;
using UnityEngine;
using Xunit;

/// <summary>Crafting at a station, a staff's support move, and party life: shared meads, fire safety, boats, the HUD boxes.</summary>
[Collection("game")]
public class CraftingAndPartyLifeTests
{
    readonly Host _host;

    public CraftingAndPartyLifeTests(Host host)
    {
        _host = host;
        Sys.Home(_host);
        // Each test starts with only a worn belt in the inventory, empty sockets and bag, and
        // closed windows.
        Ui.Fresh(_host);
    }

    /// <summary>
    /// Sums stack sizes over every item of the prefab, so split stacks count together; items with
    /// no drop prefab are skipped by the null-conditional.
    /// </summary>
    static int Count(string prefab) => Ui.Inv.GetAllItems().Where(i => i.m_dropPrefab?.name == prefab).Sum(i => i.m_stack);

    /// <summary>
    /// Picks the instance of T nearest the player, which is the one a spawn command just placed;
    /// First throws if there is none.
    /// </summary>
    static T Spawned<T>() where T : Component => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None)
        .OrderBy(c => Vector3.Distance(c.transform.position, Ui.Me.transform.position)).First();

    [Fact]
    public void ARuneAndTheBeltAreCraftedAtTheWorkbenchOnlyWithTheirResources()
    {
        _host.Run("spawn piece_workbench");
        var bench = Spawned<CraftingStation>();
        var list = _host.Run("key Tab", "screen");
        Assert.Contains("| Meadows Rune x5", list);
        Assert.DoesNotContain("Oran Berry", list);   // a cauldron's recipe
        _host.Run("click Meadows Rune", "click Craft");
        Assert.Equal(0, Count("PH_Rune_Meadows"));   // no Stone, no Resin: nothing made
        Ui.Add("Stone", 2);
        Ui.Add("Resin");
        // Stone 2/1 means two held against one needed; the short wait lets the list refresh after
        // the items are added.
        Assert.Contains("| Stone 2/1", _host.Run("wait 0.1", "screen"));
        _host.Run("click Craft");
        // One craft yields five runes for one Stone and one Resin: Stone goes from 2 to 1 and
        // Resin from 1 to 0.
        Assert.Equal(5, Count("PH_Rune_Meadows"));
        Assert.Equal(1, Count("Stone"));
        Assert.Equal(0, Count("Resin"));
        _host.Run("click Rune Belt", "click Craft");
        Assert.Equal(1, Count("PH_Belt"));   // only the worn one
        Ui.Add("LeatherScraps", 4);
        Ui.Add("DeerHide", 2);
        // The wait lets the belt's requirement rows update after the leather and hides are added,
        // before Craft is clicked.
        _host.Run("wait 0.1", "click Craft", "key Tab");
        // The bench is destroyed before the belt checks, so a failing assert does not leave it for
        // later tests.
        ZNetScene.instance.Destroy(bench.gameObject);
        Assert.Equal(2, Count("PH_Belt"));
        Assert.Equal(0, Count("LeatherScraps") + Count("DeerHide"));
    }

    [Fact]
    public void AStaffCastFiresTheMagesSupportMove()
    {
        _host.Socket("haunter", 10, 1);
        _host.Run("ph_summon 1", "wait 1");
        Ui.Add("StaffIceShards");
        Ui.Add("MushroomMagecap");   // a staff casts with eitr
        // The Magecap is eaten before the staff is equipped, and the one-second wait lets the
        // support move print before the recall.
        var log = _host.Run("use MushroomMagecap", "equip StaffIceShards", "face 0 0", "attack", "wait 1");
        _host.Run("ph_recall 1");
        Assert.Contains("Haunter used Calm Mind!", log);
    }

    [Fact]
    public void AResistanceMeadIsSharedWithThePartyOut()
    {
        _host.Socket("charmander", 10, 1);
        _host.Run("ph_summon 1", "wait 1");
        // Single fails unless exactly one party member is out, so the summoned Charmander is the
        // one checked.
        var mon = Party.OutNow().Single().Character;
        Ui.Add("MeadPoisonResist");
        var log = _host.Run("use MeadPoisonResist", "wait 2");
        // Status effects are looked up by the stable hash of their name, here on both the Runemon
        // and the player.
        int mead = "Potion_poisonresist".GetStableHashCode();
        // Read before the cleanup below changes the status effects.
        bool shared = mon.GetSEMan().HaveStatusEffect(mead);
        Ui.Me.GetSEMan().RemoveStatusEffect(mead);
        Assert.Contains("shared mead ended on Charmander", _host.Run("wait 2", "ph_recall 1"));
        Assert.Contains("shares Potion_poisonresist with Charmander", log);
        Assert.True(shared);
    }

    [Fact]
    public void ThePartyIsPushedOutOfAFire()
    {
        _host.Socket("charmander", 10, 1);
        _host.Run("ph_summon 1", "wait 1");
        var mon = Party.OutNow().Single().Character;
        _host.Run("spawn fire_pit_haldor");   // where the party stands
        var fire = Spawned<Piece>();
        _host.Run("wait 1");
        // The Burning EffectArea marks the flames; Single fails if the pit has none or several.
        var flames = fire.GetComponentsInChildren<EffectArea>().Single(a => a.m_type == EffectArea.Type.Burning).transform.position;
        // Measured on the ground plane, so the height between the Runemon and the flames does not
        // count.
        float away = Utils.DistanceXZ(mon.transform.position, flames);
        _host.Run("ph_recall 1");
        ZNetScene.instance.Destroy(fire.gameObject);
        // The Runemon must end at least 1.45 m from the flames; the message gives the measured
        // distance on failure.
        Assert.True(away >= 1.45f, $"{away} m from the flames");
    }

    [Fact]
    public void BoardingABoatAnchorsThePartyOnItsDeck()
    {
        _host.Socket("charmander", 10, 1);
        _host.Run("ph_summon 1", "wait 1");
        Assert.DoesNotContain("boat:", _host.Run("goto 0 5750", "face 100 5750", "spawn Karve", "wait 1"));   // swimming beside it
        var ship = Spawned<Ship>();
        // The goto lands 2 m along z from the ship's position, putting the player aboard.
        var log = _host.Run(Sys.Fmt("goto {0} {1}", ship.transform.position.x, ship.transform.position.z + 2f), "wait 1");
        // The Runemon's position and the deck bounds are read while still aboard, before leaving
        // and destroying the ship.
        var mon = Party.OutNow().Single().Character.transform.position;
        var deck = ship.GetComponent<Collider>().bounds;
        // Going this far away takes the player off the boat, which must let the party go.
        var off = _host.Run("goto -50 80", "wait 1");
        _host.Run("ph_recall 1");
        ZNetScene.instance.Destroy(ship.gameObject);
        Assert.Contains("boat: you're on Karve", log);
        // The one line that reports a deck spot must name Charmander; Single fails if there are
        // none or several.
        Assert.Contains("Charmander", log.Split('\n').Single(l => l.Contains("anchored at deck spot")));
        // On the deck means standing on the collider's top within 0.1 m and inside its z extent.
        Assert.InRange(mon.y, deck.max.y, deck.max.y + 0.1f);
        Assert.InRange(mon.z, deck.min.z, deck.max.z);
        Assert.Contains("party Runemon let go (you left the boat)", off);
    }

    [Fact]
    public void TheLegendaryAndStanceBoxesReadReady()
    {
        // A legendary and a mythical go in sockets 1 and 2 and are both summoned, so both special
        // boxes show on the HUD.
        _host.Socket("articuno", 40, 1);
        _host.Socket("mew", 30, 2);
        var hud = _host.Run("ph_summon 1", "ph_summon 2", "wait 1", "screen");
        _host.Run("ph_recall 1", "ph_recall 2");
        // The screen dump prints each box's name on one row and its state on the next.
        Assert.Contains("| Blizzard\n| Ready", hud);
        Assert.Contains("| Genesis Supernova\n| Ready", hud);
    }
}

/// <summary>The plug-in's settings, as a player changes them in its config file before starting the game.</summary>
public class SettingsFileTests
{
    [Fact]
    public void AChangedPanelKeyInTheConfigFileOpensThePanel()
    {
        // A copy of the start: the plug-in and the example in a plug-ins folder, the config folder beside it.
        var root = Path.Combine(Path.GetTempPath(), "pokeheim-" + Guid.NewGuid().ToString("N"));
        var plugins = Path.Combine(root, "plugins");
        var from = AppContext.BaseDirectory;
        // Data, Models and Runemons keep their paths relative to the test output, so the copied
        // plug-in finds them beside it.
        foreach (var dir in new[] { "Data", "Models", "Runemons" })
            foreach (var f in Directory.GetFiles(Path.Combine(from, dir), "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(plugins, Path.GetRelativePath(from, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
        // The example program, its runtime files, the plug-in and its libraries go in one folder
        // so dotnet can run Example.dll from there.
        foreach (var f in new[] { "Example.dll", "Example.runtimeconfig.json", "Example.deps.json", "Pokeheim.dll", "Stubs.dll", "0Harmony.dll", "Newtonsoft.Json.dll" })
            File.Copy(Path.Combine(from, f), Path.Combine(plugins, f));
        Directory.CreateDirectory(Path.Combine(root, "config"));
        // Written before the start, since the player's change must be in the file when the game
        // reads it.
        File.WriteAllText(Path.Combine(root, "config", "com.velmeza.pokeheim.cfg"), "## Settings file\n\n[UI]\n\n# Setting type: KeyboardShortcut\nPanelKey = K\n");
        string output;
        try
        {
            // DOTNET_HOST_PATH names the dotnet executable when the runner sets it; otherwise
            // dotnet is looked up on the path.
            var dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
            using var game = Process.Start(new ProcessStartInfo(dotnet, Path.Combine(plugins, "Example.dll"))
                { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false });
            // Presses P, dumps the screen, presses K, dumps again; closing input ends the script,
            // so ReadToEnd collects everything printed until exit.
            game.StandardInput.Write("key P\nscreen\nkey K\nscreen\n");
            game.StandardInput.Close();
            output = game.StandardOutput.ReadToEnd();
            game.WaitForExit();
        }
        finally { Directory.Delete(root, true); }
        // The echo of the K line splits the output: before it only P was pressed. The assert
        // prints the whole output if it is missing.
        int k = output.IndexOf("> key K", StringComparison.Ordinal);
        Assert.True(k > 0, output);
        Assert.DoesNotContain("| Runemons", output.Substring(0, k));   // P is no longer the panel's key
        Assert.Contains("| Runemons", output.Substring(k));
    }
}
