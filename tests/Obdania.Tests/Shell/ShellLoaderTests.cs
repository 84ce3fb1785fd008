/*
 * Loads a shell definition file into the static ShellFeatures.Current and checks which feature
 * flags end up on. Current is shared, so it is reset in the constructor and Dispose, and the
 * collection attribute keeps other users of it from running alongside. A failed load does not
 * throw; ShellState.Logged captures what is logged.
 */
using Obdania.Configuration;

namespace Obdania.Tests.Shell;

[Collection(ShellState.Name)]
public sealed class ShellLoaderTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("obdania-shell-");

    public ShellLoaderTests() => ShellFeatures.Current = new ShellFeatures();

    public void Dispose()
    {
        ShellFeatures.Current = new ShellFeatures();
        _folder.Delete(recursive: true);
    }

    [Fact]
    public void AShellDefinitionSwitchesOffTheFeaturesItNames()
    {
        var path = Path.Combine(_folder.FullName, ShellLoader.DefinitionFileName);
        // Entries in "Off" are ShellFeatureFlag member names. Flags left unnamed stay on.
        File.WriteAllText(path, """{ "Features": { "Off": [ "AutoStartToggle", "AdvancedPanel" ] } }""");

        ShellLoader.Load(path);

        Assert.False(ShellFeatures.Current.IsOn(ShellFeatureFlag.AutoStartToggle));
        Assert.False(ShellFeatures.Current.IsOn(ShellFeatureFlag.AdvancedPanel));
        Assert.True(ShellFeatures.Current.IsOn(ShellFeatureFlag.AddAnotherFolder));
    }

    /// <summary>
    /// A missing file, an unknown flag name and truncated JSON each leave every flag on and log
    /// exactly one line.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ \"Features\": { \"Off\": [ \"NoSuchFeature\" ] } }")]
    [InlineData("{ \"Features\": ")]
    public void AnAbsentOrUnreadableDefinitionKeepsEveryFeatureOnAndIsLogged(string? content)
    {
        var path = Path.Combine(_folder.FullName, ShellLoader.DefinitionFileName);
        if (content is not null)
            File.WriteAllText(path, content);

        var lines = ShellState.Logged(() => ShellLoader.Load(path));

        Assert.All(Enum.GetValues<ShellFeatureFlag>(), flag => Assert.True(ShellFeatures.Current.IsOn(flag)));
        Assert.Single(lines);
    }
}
