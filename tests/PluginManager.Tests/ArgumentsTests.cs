/*
 * Parses the plugin manager's start-up switches through Arguments and checks the action, package
 * path, data directories and output path it reports. Paths come back made absolute against the
 * current directory.
 */
using ELBELIA.PluginManager;
using Microsoft.Extensions.Logging.Abstractions;
using static ELBELIA.PluginManager.Arguments;

namespace PluginManager.Tests;

/// <summary>The switches the plugin manager's window reads at start (MainWindowViewModel.Load).</summary>
public class ArgumentsTests
{
    [Theory]
    [InlineData("-i", StartupAction.Install)]
    [InlineData("-u", StartupAction.Uninstall)]
    [InlineData("-r", StartupAction.Repair)]
    [InlineData("-a", StartupAction.Active)]
    [InlineData("-V", StartupAction.Validate)]
    public void ActionSwitchSetsTheActionForTheNamedPackage(string flag, StartupAction action)
    {
        var arguments = Parse(flag, "My.mpb1");

        Assert.Equal(action, arguments.Action);
        Assert.Equal(Path.GetFullPath("My.mpb1"), arguments.ManifestFile);
    }

    [Fact]
    public void PackageAloneInstallsAndOutputAndDataDirectoriesAreCollected()
    {
        Assert.Equal(StartupAction.Install, Parse("My.mpb1").Action);
        Assert.Equal(StartupAction.None, Parse().Action);

        // The -o switch turns the action into Output, and of several values after -o only the last
        // becomes OutputPath, while every value after -d is kept in order.
        var arguments = Parse("My.mpb1", "-d", "data1", "data2", "-o", "out1", "out2");
        Assert.Equal(StartupAction.Output, arguments.Action);
        Assert.Equal([Path.GetFullPath("data1"), Path.GetFullPath("data2")], arguments.DataFiles);
        Assert.Equal(Path.GetFullPath("out2"), arguments.OutputPath);
    }

    [Fact]
    public void ValuesAfterARepeatedDataDirectorySwitchAreDataDirectories()
    {
        // The -i switch ends the first -d's values, so My.mpb1 is taken as the package, and the
        // second -d adds to the same list.
        var arguments = Parse("-d", "data1", "-i", "My.mpb1", "-d", "data2");

        Assert.Equal(Path.GetFullPath("My.mpb1"), arguments.ManifestFile);
        Assert.Equal([Path.GetFullPath("data1"), Path.GetFullPath("data2")], arguments.DataFiles);
    }

    [Fact]
    public void TwoDifferentActionsConflict()
    {
        // Repeating the same action is allowed, and only a second, different action throws with a
        // message naming both.
        Assert.Equal(StartupAction.Install, Parse("-i", "-i", "My.mpb1").Action);

        var error = Assert.Throws<InvalidOperationException>(() => Parse("-i", "My.mpb1", "-u"));
        Assert.Contains("'Install' and 'Uninstall'", error.Message);
    }

    private static Arguments Parse(params string[] args) => new(args, NullLogger<Arguments>.Instance);
}
