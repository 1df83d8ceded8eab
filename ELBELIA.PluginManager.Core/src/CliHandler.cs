using System.CommandLine;
using System.CommandLine.Parsing;
using System.Runtime.InteropServices;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.PluginManager.Core.Properties;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ELBELIA.PluginManager;

/// <summary>
/// Provides System.CommandLine-based CLI handling for the Plugin Manager.
/// </summary>
public static class CliHandler
{
    [DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
    private static extern bool AttachConsole(int dwProcessId);

    private const int ATTACH_PARENT_PROCESS = -1;

    /// <summary>
    /// Attaches to the parent console if one is available.  Safe to call even
    /// when the application was started without a console (it simply fails
    /// silently and output will go nowhere visible).
    /// </summary>
    private static void EnsureConsoleAttached()
    {
        AttachConsole(ATTACH_PARENT_PROCESS);
    }

    /// <summary>
    /// Determines whether the supplied arguments contain CLI-management flags
    /// that should be processed before the UI starts.
    /// If so, executes the CLI command and returns the exit code.
    /// </summary>
    /// <param name="args">Raw command-line arguments.</param>
    /// <param name="loggerFactory">Logger factory for CLI command logging.</param>
    /// <returns>
    /// A tuple of (startUi, exitCode, uiArgs).
    /// If startUi is false the caller should return exitCode immediately.
    /// Otherwise uiArgs contains the arguments to pass to the UI.
    /// </returns>
    public static (bool StartUi, int ExitCode, string[] UiArgs) HandleArguments(
        string[] args,
        ILoggerFactory loggerFactory)
    {
        // When args is null, an empty array is returned so callers never receive null UiArgs.
        if (args is null || args.Length == 0)
        {
            return (true, 0, args ?? []);
        }

        var logger = loggerFactory.CreateLogger<PluginManifestHelper>();

        // Quick check for CLI-management flags.
        bool hasCliFlags = args.Any(a =>
            string.Equals(a, "--list-plugins", StringComparison.OrdinalIgnoreCase) ||
            a.StartsWith("--enable-plugins", StringComparison.OrdinalIgnoreCase) ||
            a.StartsWith("--disable-plugins", StringComparison.OrdinalIgnoreCase));

        // Help flags also go through the CLI path, because the UI has no way to show
        // System.CommandLine help.
        bool hasHelp = args.Any(a =>
            string.Equals(a, "--help", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "-h", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "-?", StringComparison.OrdinalIgnoreCase));

        // The check above only matches "--list-plugins" exactly, but it accepts prefixes for
        // enable and disable, so "--enable-plugins=x" also counts. All the other switches are left
        // to the UI's own parser.
        if (!hasCliFlags && !hasHelp)
        {
            // No management flags — let the UI start normally.
            return (true, 0, args);
        }

        // The console is attached before anything is printed, so that help and JSON output reach
        // the launching terminal. If the process has no parent console, the call fails and nothing
        // is shown.
        EnsureConsoleAttached();

        var rootCommand = BuildRootCommand(logger);
        var parseResult = rootCommand.Parse(args);
        // Invoke runs the action below, or help and parse-error output. Its return value becomes
        // the process exit code.
        var exitCode = parseResult.Invoke();

        // Interaction handled entirely within the command; signal exit.
        return (false, exitCode, Array.Empty<string>());
    }

    // ── CLI command definition ────────────────────────────────────────────────

    private static RootCommand BuildRootCommand(ILogger<PluginManifestHelper> logger)
    {
        // Define all options.
        var manifestArg = new Argument<string?>("manifest")
        {
            Description = "Path to the plugin manifest or bundle file (.json / .mpb).",
            Arity = ArgumentArity.ZeroOrOne
        };

        var activateOnlyOpt = new Option<bool>("-a", "--activate-only")
        {
            Description = "Activate a plugin only (no install)."
        };

        var installOpt = new Option<bool>("-i", "--install")
        {
            Description = "Install the specified plugin."
        };

        var silentOpt = new Option<bool>("-s", "--silent")
        {
            Description = "Run without prompting the user."
        };

        var uninstallOpt = new Option<bool>("-u", "--uninstall")
        {
            Description = "Uninstall the specified plugin."
        };

        var repairOpt = new Option<bool>("-r", "--repair")
        {
            Description = "Repair the specified plugin installation."
        };

        var outputOpt = new Option<string?>("-o", "--output")
        {
            Description = "Output path for plugin bundle export."
        };

        var validateOpt = new Option<bool>("-v", "--validate")
        {
            Description = "Validate the plugin manifest."
        };

        var manifestOpt = new Option<string?>("-m", "--manifest")
        {
            Description = "Explicit path to the plugin manifest file."
        };

        // AllowMultipleArgumentsPerToken lets "-d a b" collect both paths, which matches the
        // positional behaviour of Arguments.
        var dataDirOpt = new Option<string[]?>("-d", "--data-directory")
        {
            Description = "Additional data directory path(s) for the plugin.",
            Arity = ArgumentArity.ZeroOrMore,
            AllowMultipleArgumentsPerToken = true
        };

        var listPluginsOpt = new Option<bool>("--list-plugins")
        {
            Description = "List all installed plugins as JSON and exit."
        };

        var enablePluginsOpt = new Option<string?>("--enable-plugins")
        {
            Description = "Comma-separated plugin tokens to enable (use 'all' for all plugins)."
        };

        var disablePluginsOpt = new Option<string?>("--disable-plugins")
        {
            Description = "Comma-separated plugin tokens to disable (use 'all' for all plugins)."
        };

        var rootCommand = new RootCommand("PluginManager — Mirus plugin installation and management tool.");
        rootCommand.Arguments.Add(manifestArg);
        rootCommand.Options.Add(activateOnlyOpt);
        rootCommand.Options.Add(installOpt);
        rootCommand.Options.Add(silentOpt);
        rootCommand.Options.Add(uninstallOpt);
        rootCommand.Options.Add(repairOpt);
        rootCommand.Options.Add(outputOpt);
        rootCommand.Options.Add(validateOpt);
        rootCommand.Options.Add(manifestOpt);
        rootCommand.Options.Add(dataDirOpt);
        rootCommand.Options.Add(listPluginsOpt);
        rootCommand.Options.Add(enablePluginsOpt);
        rootCommand.Options.Add(disablePluginsOpt);

        // The order of precedence is list, then enable, then disable. Only the first one present
        // runs, so combining them silently ignores the rest. A whitespace-only token list falls
        // through to exit code 0.
        rootCommand.SetAction(parseResult =>
        {
            bool   listPlugins   = parseResult.GetValue(listPluginsOpt);
            string? enableTokens  = parseResult.GetValue(enablePluginsOpt);
            string? disableTokens = parseResult.GetValue(disablePluginsOpt);

            if (listPlugins)
            {
                return HandleListPlugins(logger);
            }

            if (!string.IsNullOrWhiteSpace(enableTokens))
            {
                return HandleSetDisabled(enableTokens, false, logger);
            }

            if (!string.IsNullOrWhiteSpace(disableTokens))
            {
                return HandleSetDisabled(disableTokens, true, logger);
            }

            return 0;
        });

        return rootCommand;
    }

    private static int HandleListPlugins(ILogger<PluginManifestHelper> logger)
    {
        try
        {
            // Any failure is reported as exit code 1, with the message on stderr. Stdout stays
            // free of partial JSON.
            var manifests = PluginManifestHelper.GetInstalledManifests(MirusPaths.Current, logger);

            // This projection decides the JSON field names that consumers parse. If a property is
            // renamed here, the output contract changes.
            var output = manifests.Select(m => new
            {
                name        = m.PluginName,
                token       = m.PluginToken,
                id          = m.PluginId,
                version     = m.PluginVersion?.ToString(),
                disabled    = m.Disabled,
                displayName = m.DisplayName
            });

            var json = JsonConvert.SerializeObject(output, Formatting.Indented);
            Console.WriteLine(json);
            return 0;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to list installed plugins.");
            Console.Error.WriteLine($"ERROR: Failed to list installed plugins. {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Enables or disables plugins matched by <paramref name="tokensCsv"/>.
    /// Pass the comma-separated token list, or the literal string <c>all</c> to
    /// target every installed plugin, then persists the change to the plugin's
    /// manifest file via <see cref="PluginManifest.Save"/>.
    /// Returns <c>0</c> on success, <c>1</c> if no plugins matched or any I/O
    /// failure occurred.
    /// </summary>
    /// <param name="tokensCsv">Comma-separated plugin token values, or <c>"all"</c>.</param>
    /// <param name="disabled">
    /// <see langword="true"/> to disable the matched plugins; <see langword="false"/> to enable them.
    /// </param>
    /// <param name="logger">Logger for operational diagnostics.</param>
    private static int HandleSetDisabled(string tokensCsv, bool disabled, ILogger<PluginManifestHelper> logger)
    {
        string action = disabled ? "disable" : "enable";

        try
        {
            var manifests = PluginManifestHelper.GetInstalledManifests(MirusPaths.Current, logger);

            // Empty entries and whitespace are removed, so "a, ,b" produces ["a","b"] and ",,"
            // produces no tokens.
            var tokens = tokensCsv.Split(
                ',',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // "all" only means every plugin when it is the only token. In "all,x", "all" is
            // treated as an ordinary token.
            bool all = tokens.Length == 1 &&
                       string.Equals(tokens[0], "all", StringComparison.OrdinalIgnoreCase);

            // The tokens are compared case-insensitively against PluginToken.
            var targets = all
                ? (IEnumerable<PluginManifest>)manifests
                : manifests.Where(m => tokens.Contains(m.PluginToken, StringComparer.OrdinalIgnoreCase));

            var matched = targets.ToList();

            // When "all" is used with no installed plugins, the method succeeds and reports 0
            // changed. An explicit token list that matches nothing returns 1.
            if (!all && matched.Count == 0)
            {
                logger.LogWarning("No installed plugins matched tokens: {Tokens}", tokensCsv);
                Console.Error.WriteLine($"WARNING: No installed plugins matched tokens: {tokensCsv}");
                return 1;
            }

            int changed = 0;

            foreach (var manifest in matched)
            {
                // Manifests with no path cannot be saved. They are skipped without counting them,
                // and this does not cause a failure.
                if (string.IsNullOrWhiteSpace(manifest.Path))
                {
                    logger.LogWarning(
                        "Skipping plugin '{Token}' — manifest path is unknown.",
                        manifest.PluginToken);
                    continue;
                }

                try
                {
                    // The flag is set in memory before Save. If Save throws, this instance stays
                    // changed, but it is thrown away when the method exits.
                    manifest.Disabled = disabled;
                    manifest.Save(manifest.Path);

                    logger.LogInformation(
                        "{Action}d plugin '{Token}' at '{Path}'.",
                        action,
                        manifest.PluginToken,
                        manifest.Path);

                    changed++;
                }
                catch (IOException ioEx)
                {
                    logger.LogError(
                        ioEx,
                        "Failed to save manifest for plugin '{Token}'.",
                        manifest.PluginToken);
                    Console.Error.WriteLine(
                        $"ERROR: Failed to save manifest for '{manifest.PluginToken}': {ioEx.Message}");
                    // The first save that fails stops the loop, so manifests saved earlier keep
                    // their new state. Non-IO exceptions are caught by the outer handler, which
                    // also returns 1.
                    return 1;
                }
            }

            // Here `action` is "enable" or "disable", so adding "d" gives "enabled" or "disabled".
            // The count does not include skipped manifests.
            Console.WriteLine($"{action}d {changed} plugin(s).");
            return 0;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to {Action} plugins for tokens: {Tokens}.", action, tokensCsv);
            Console.Error.WriteLine($"ERROR: Failed to {action} plugins. {ex.Message}");
            return 1;
        }
    }
}
