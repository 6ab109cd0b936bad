using System;
using System.IO;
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
