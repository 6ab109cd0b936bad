using Xunit;

[Collection("game")]
public class StartTests
{
    readonly Host _host;
    public StartTests(Host host) => _host = host;

    [Fact]
    public void PluginLoadsAndListsItsCommands()
    {
        _host.Cheats(false);
        var help = _host.Run("ph_help");
        Assert.Contains("ph_box", help);
        Assert.DoesNotContain("ph_give", help);   // cheat lines only with cheats on
        _host.Cheats(true);
        Assert.Contains("ph_give", _host.Run("ph_help"));
        Assert.Null(UnityEngine.RenderTexture.active);   // the icons tinted at load put the render target back
    }
}
