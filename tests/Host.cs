using System;
using System.IO;
using System.Linq;
using Pokeheim;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Boots the stand-in game with the plug-in once, as the example does, and runs example lines
/// (console commands and player actions), returning what they printed.
/// </summary>
public sealed class Host
{
    static bool _booted;

    public Host()
    {
        if (_booted) return;
        _booted = true;
        Run(Play.Start);
    }

    /// <summary>Turns cheats on or off (devcommands toggles them), whatever an earlier test left.</summary>
    public void Cheats(bool on)
    {
        if (global::Console.instance.IsCheatsEnabled() != on) Run("devcommands");
    }

    /// <summary>
    /// A new Runemon in belt socket n (from 1), put there as a player does: its bound rune picked up
    /// on the inventory screen, then the socket clicked on the panel's Belt tab. A belt is worn
    /// first, and the socket's old Runemon called back if it is out.
    /// </summary>
    public Mon Socket(string species, int level, int n)
    {
        Cheats(true);
        var inv = Player.m_localPlayer.GetInventory();
        if (!inv.GetAllItems().Any(Belt.IsBelt)) inv.AddItem(ZNetScene.instance.GetPrefab("PH_Belt"), 1);
        if (!Belt.Worn()) Run("use Rune Belt");
        if (Box.InSocket(n - 1) is { } old && Party.IsOut(old)) Run($"ph_recall {n}");
        var had = inv.GetAllItems().ToList();
        Run($"ph_give {species} {level}");
        var rune = inv.GetAllItems().Except(had).Single(BoundRune.Is);
        if (InventoryGui.IsVisible()) Run("key Tab");   // the tab first: "Belt" is also the worn belt's cell
        if (!PokeHud.IsOpen) Run("key P");
        if (InventoryGui.IsVisible()) Run("key Tab");   // the Bag tab opens it too
        Run("click Belt", "key Tab");
        InventoryGui.instance.OnSelectedItem(InventoryGui.instance.m_playerGrid, rune, rune.m_gridPos, InventoryGrid.Modifier.Select);
        Run($"click Socket #{n}", "key Escape", "key Tab");
        return Box.InSocket(n - 1);
    }

    public string Run(params string[] lines) => Run(() => { foreach (var l in lines) Play.Line(l); });

    static string Run(Action act)
    {
        var was = System.Console.Out;
        var sw = new StringWriter();
        System.Console.SetOut(sw);
        try { act(); }
        finally { System.Console.SetOut(was); }
        return sw.ToString();
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<Host> { }
