using ELBELIA.Alta.Plugins;
using ELBELIA.PluginManager.Core.Properties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.PluginManager;

/// <summary>
/// Parses and validates command-line arguments for the Plugin Manager.
/// </summary>
/// <remarks>
/// The manifest file (or an embedded bundle) is always the first positional
/// argument.  Subsequent tokens are data-directory paths that apply to the
/// current <see cref="ArgumentFlag"/> state until a new flag is encountered.
/// For example:
/// <code>
/// pm.exe MyPlugin.mpb -i -s -d C:\data1 C:\data2
///       ^manifest    ^action ^silent ^^data-dir flags
/// </code>
/// Only one <xref href="ELBELIA.PluginManager.Arguments.StartupAction"/> may be
/// active at a time; providing multiple action flags throws an
/// <xref href="System.InvalidOperationException"/>.
/// </remarks>
public class Arguments
{
    // ── Private fields ───────────────────────────────────────────────────────

    private readonly StartupAction? _action;

    /// <summary>An ordered list of all flags encountered while parsing.</summary>
    private readonly List<ArgumentFlag> _flags;

    /// <summary>Accumulates <c>-d</c> data-directory argument values.</summary>
    private readonly List<string> _dataFiles = [];

    // ── Constructor ──────────────────────────────────────────────────────────

    /// <summary>
    /// Parses the supplied <paramref name="args"/> into a fully validated
    /// <see cref="Arguments"/> instance.
    /// </summary>
    /// <param name="args">The raw command-line arguments; may be empty.</param>
    /// <param name="logger">Logger that receives diagnostic warnings and errors.</param>
    /// <exception cref="System.InvalidOperationException">
    /// Thrown when conflicting flags are detected (e.g. both <c>-i</c> and
    /// <c>-u</c> on the same command line).
    /// </exception>
    public Arguments(IEnumerable<string> args, ILogger<Arguments> logger)
    {
        var argsList = new List<string>(args);
        _flags = [];
        ArgumentFlag? currentFlag = null;

        // Blank or empty tokens are skipped entirely, so they never count as a value and never
        // change which flag the next value binds to.
        foreach (string argument in argsList)
        {
            if (string.IsNullOrEmpty(argument))
            {
                continue;
            }

            // Only a leading '-' marks a flag, so a value that itself starts with '-' (for example
            // a negative number or a dash-prefixed path) is read as a flag.
            if (argument[0] == '-')
            {
                // The token is a flag (switch).
                var flag = ConvertToFlag(argument, logger);
                currentFlag = flag;
                // Each flag is recorded once, at its first position. A repeated flag does not move
                // to the end of the list, but values that follow still bind to `currentFlag`, the
                // most recent flag token.
                if (!_flags.Contains(flag))
                {
                    _flags.Add(flag);
                }

                // Each action case throws only when a different action is already set. Repeating
                // the same action flag, as in "-i -i", is accepted.
                switch (flag)
                {
                    case ArgumentFlag.ActivateOnly:
                        if (_action.HasValue && _action != StartupAction.Active)
                        {
                            throw new InvalidOperationException(
                                string.Format(Resources.Arguments_Arguments_Multiple_action_flags_provided___Cannot_perform_both__0__and__1_,
                                    _action, flag));
                        }

                        _action = StartupAction.Active;
                        break;

                    case ArgumentFlag.Install:
                        if (_action.HasValue && _action != StartupAction.Install)
                        {
                            throw new InvalidOperationException(
                                string.Format(Resources.Arguments_Arguments_Multiple_action_flags_provided___Cannot_perform_both__0__and__1_,
                                    _action, flag));
                        }

                        _action = StartupAction.Install;
                        break;

                    case ArgumentFlag.Repair:
                        if (_action.HasValue && _action != StartupAction.Repair)
                        {
                            throw new InvalidOperationException(
                                string.Format(Resources.Arguments_Arguments_Multiple_action_flags_provided___Cannot_perform_both__0__and__1_,
                                    _action, flag));
                        }

                        _action = StartupAction.Repair;
                        break;

                    case ArgumentFlag.Uninstall:
                        if (_action.HasValue && _action != StartupAction.Uninstall)
                        {
                            throw new InvalidOperationException(
                                string.Format(Resources.Arguments_Arguments_Multiple_action_flags_provided___Cannot_perform_both__0__and__1_,
                                    _action, flag));
                        }

                        _action = StartupAction.Uninstall;
                        break;

                    case ArgumentFlag.Output:
                        if (_action.HasValue && _action != StartupAction.Output)
                        {
                            throw new InvalidOperationException(
                                string.Format(Resources.Arguments_Arguments_Multiple_action_flags_provided___Cannot_perform_both__0__and__1_,
                                    _action, flag));
                        }

                        _action = StartupAction.Output;
                        break;

                    // This case has no conflict check, so -v replaces any earlier action. A later
                    // action flag still throws, because it sees Validate as already set.
                    case ArgumentFlag.Validate:
                        _action = StartupAction.Validate;
                        break;

                    // Silent, DataDirectory, Manifest, and Unknown flags are intentionally
                    // not mapped to a relevant action here because we want to allow them in
                    // combination with many actions.
                }
            }
            else
            {
                // The token is a value belonging to the most-recently seen flag.
                switch (currentFlag ?? ArgumentFlag.Manifest)
                {
                    // Values after these flags are joined into the manifest path. Example: "pm.exe
                    // C:\My Plugin.mpb" arrives as two tokens and produces "<full path of C:\My>
                    // Plugin.mpb".
                    case ArgumentFlag.Manifest:
                    case ArgumentFlag.Install:
                    case ArgumentFlag.Silent:
                    case ArgumentFlag.Repair:
                    case ArgumentFlag.Uninstall:
                    case ArgumentFlag.Validate:
                        // Manifest/action flags: the first positional argument is the manifest path.
                        if (string.IsNullOrEmpty(ManifestFile))
                        {
                            // Only the first fragment is resolved to a full path. Later fragments
                            // are appended verbatim with a single space.
                            ManifestFile = Path.GetFullPath(argument);
                        }
                        else
                        {
                            ManifestFile = $"{ManifestFile} {argument}";
                        }

                        break;

                    // Every value after -d is added until another flag appears. An example is "-d
                    // C:\a C:\b".
                    case ArgumentFlag.DataDirectory:
                        // Value of -d: append to the data-directory list.
                        _dataFiles.Add(Path.GetFullPath(argument));
                        break;

                    // Each value after -o overwrites the previous one, so only the last value is
                    // kept.
                    case ArgumentFlag.Output:
                        // Value of -o: set the output path for plugin export.
                        OutputPath = Path.GetFullPath(argument);
                        break;

                    // ActivateOnly and Unknown reach this case. Here every value replaces the
                    // manifest instead of being joined to it.
                    default:
                        // Fallback: treat an unclaimed positional argument as the manifest.
                        ManifestFile = Path.GetFullPath(argument);
                        break;
                }
            }
        }

        // Default action: if only a manifest was supplied (no explicit action flag),
        // assume the user wants to install it.
        _action ??= ManifestFile == null ? StartupAction.None : StartupAction.Install;
    }

    // ── Public properties ────────────────────────────────────────────────────

    /// <summary>Gets the high-level startup action determined from the parsed flags.</summary>
    public StartupAction Action => _action!.Value;

    /// <summary>
    /// Gets the additional data-directory paths supplied with the
    /// <c>-d</c> flag.
    /// Empty when no <c>-d</c> flag was used.
    /// </summary>
    public IReadOnlyList<string> DataFiles => _dataFiles;

    /// <summary>Gets all flags that were parsed from the command line, in the order they appeared.</summary>
    public IReadOnlyCollection<ArgumentFlag> Flags => _flags;

    /// <summary>Gets the fully resolved path to the plugin manifest (or <c>.mpb</c> bundle) file.</summary>
    public string? ManifestFile { get; }

    /// <summary>
    /// Gets the output path for plugin export (parsed from <c>-o</c> flag), or null if not specified.
    /// </summary>
    public string? OutputPath { get; }

    // ── Private helpers ──────────────────────────────────────────────────────

    /// <summary>
    /// Converts a raw command-line flag string to its corresponding
    /// <see cref="ArgumentFlag"/> enum value, logging a warning for unrecognised flags.
    /// </summary>
    private static ArgumentFlag ConvertToFlag(string flag, ILogger logger)
    {
        // The lower-casing makes the switches case-insensitive, so "-I" behaves like "-i". It uses
        // the current culture.
        flag = flag.ToLower();

        switch (flag)
        {
            case "-a":
                return ArgumentFlag.ActivateOnly;

            case "-m":
                return ArgumentFlag.Manifest;

            case "-d":
                return ArgumentFlag.DataDirectory;

            case "-i":
                return ArgumentFlag.Install;

            case "-s":
                return ArgumentFlag.Silent;

            case "-r":
                return ArgumentFlag.Repair;

            case "-u":
                return ArgumentFlag.Uninstall;

            case "-o":
                return ArgumentFlag.Output;

            case "-v":
                return ArgumentFlag.Validate;

            default:
                // Unknown switches produce a warning rather than an error. The values after them
                // then go to the default case as the manifest.
                logger.LogWarning("Unknown flag {Flag}", flag);
                return ArgumentFlag.Unknown;
        }
    }

    // ── Nested enums ─────────────────────────────────────────────────────────

    /// <summary>Enumerates every argument flag supported by the Plugin Manager.</summary>
    public enum ArgumentFlag
    {
        /// <summary><c>-a</c> flag; activate a plugin without installing it.</summary>
        ActivateOnly,

        /// <summary><c>-m</c> flag; specifies the manifest file path / name explicitly.</summary>
        Manifest,

        /// <summary><c>-d</c> flag; specifies an additional data-directory path. Repeatable.</summary>
        DataDirectory,

        /// <summary><c>-i</c> flag; install the specified plugin.</summary>
        Install,

        /// <summary><c>-s</c> flag; run without interactive prompts (also supported with <c>-i</c>, <c>-r</c>, and <c>-u</c>).</summary>
        Silent,

        /// <summary><c>-r</c> flag; repair an existing plugin installation.</summary>
        Repair,

        /// <summary><c>-u</c> flag; uninstall the specified plugin.</summary>
        Uninstall,

        /// <summary>Sentinel value returned by <see cref="ConvertToFlag"/> for unrecognised tokens.</summary>
        Unknown,

        /// <summary><c>-o</c> flag; specifies the output path for plugin export/bundle.</summary>
        Output,

        /// <summary><c>-v</c> flag; validate the plugin manifest.</summary>
        Validate
    }

    /// <summary>Describes the high-level action the application should perform at startup.</summary>
    public enum StartupAction
    {
        /// <summary>No actionable arguments were provided.</summary>
        None,

        /// <summary>Start the application in plugin-activation (active) mode.</summary>
        Active,

        /// <summary>Install the plugin identified by <see cref="Arguments.ManifestFile"/>.</summary>
        Install,

        /// <summary>Uninstall the plugin identified by <see cref="Arguments.ManifestFile"/>.</summary>
        Uninstall,

        /// <summary>Repair the installation of the specified plugin.</summary>
        Repair,

        /// <summary>Export the plugin to the specified output path.</summary>
        Output,

        /// <summary>Validate the plugin manifest.</summary>
        Validate
    }
}
