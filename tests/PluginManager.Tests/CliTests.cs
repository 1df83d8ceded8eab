/*
 * Runs the plugin manager's command line through the root command that CliHandler builds. The
 * command is fetched by reflection because BuildRootCommand is private and static, and Console.Out
 * is redirected to capture what it prints. Tests seed the shared test plugin root with manifests
 * through TestRoot. They then check the JSON listing, enabling and disabling by token, the help
 * text, and that switches the command does not own are passed to the UI unchanged.
 */
using System.CommandLine;
using System.Reflection;
using ELBELIA.PluginManager;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;

namespace PluginManager.Tests;

/// <summary>
/// The command line as Program.Main hands it to CliHandler. HandleArguments first attaches to the parent console
/// through kernel32, which Linux lacks, so the switches run through the command it then builds and invokes.
/// </summary>
public class CliTests
{
    [Fact]
    public void ListPluginsPrintsTheInstalledManifestsAsJson()
    {
        TestRoot.Clear();
        TestRoot.InstallManifest("alpha");
        TestRoot.InstallManifest("beta", disabled: true);

        Assert.Equal(0, Run(out var output, "--list-plugins"));

        // The listing is sorted by token so the checks do not depend on the order the command
        // prints in.
        var plugins = JArray.Parse(output).OrderBy(p => (string)p["token"]!).ToList();
        Assert.Equal(["alpha", "beta"], plugins.Select(p => (string)p["token"]!));
        Assert.Equal("alpha plugin", (string)plugins[0]["name"]!);
        Assert.Equal("1.2.3", (string)plugins[0]["version"]!);
        Assert.Equal([false, true], plugins.Select(p => (bool)p["disabled"]!));
    }

    [Fact]
    public void EnableAndDisableSwitchesChangeWhatTheListingShows()
    {
        TestRoot.Clear();
        TestRoot.InstallManifest("a", disabled: true);
        TestRoot.InstallManifest("b", disabled: true);
        TestRoot.InstallManifest("c", disabled: true);

        // Tokens are comma-separated and matched regardless of case, so B enables b while c stays
        // disabled.
        Assert.Equal(0, Run(out _, "--enable-plugins", "a,B"));
        Assert.Equal(["a", "b"], Listed(disabled: false));

        // The token all acts on every installed plugin.
        Assert.Equal(0, Run(out _, "--disable-plugins", "all"));
        Assert.Empty(Listed(disabled: false));

        // A token list that matches no installed plugin fails and changes nothing.
        Assert.Equal(1, Run(out _, "--enable-plugins", "zzz"));
        Assert.Empty(Listed(disabled: false));
    }

    [Fact]
    public void HelpDescribesTheManagementSwitchesAndOtherSwitchesGoToTheUi()
    {
        Assert.Equal(0, Run(out var help, "--help"));
        Assert.Contains("--list-plugins", help);
        Assert.Contains("--enable-plugins", help);
        Assert.Contains("--disable-plugins", help);

        using var loggerFactory = LoggerFactory.Create(_ => { });
        // Neither -s nor the package name is a management switch, so the UI is started with the
        // arguments exactly as given and exit code 0.
        var (startUi, exitCode, uiArgs) = CliHandler.HandleArguments(["My.mpb1", "-s"], loggerFactory);
        Assert.True(startUi);
        Assert.Equal(0, exitCode);
        Assert.Equal(["My.mpb1", "-s"], uiArgs);
    }

    private static List<string> Listed(bool disabled)
    {
        Run(out var output, "--list-plugins");
        return JArray.Parse(output).Where(p => (bool)p["disabled"]! == disabled).Select(p => (string)p["token"]!).Order().ToList();
    }

    private static int Run(out string output, params string[] args)
    {
        var build = typeof(CliHandler).GetMethod("BuildRootCommand", BindingFlags.NonPublic | BindingFlags.Static)!;
        var rootCommand = (RootCommand)build.Invoke(null, [NullLogger<PluginManifestHelper>.Instance])!;
        var console = Console.Out;
        var writer = new StringWriter();
        // Redirected so Run can return the printed text, and the finally block restores the real
        // writer and sets output even if invoking the command throws.
        Console.SetOut(writer);
        try
        {
            return rootCommand.Parse(args).Invoke();
        }
        finally
        {
            Console.SetOut(console);
            output = writer.ToString();
        }
    }
}
