using System.Collections.Generic;
using System.Linq;

namespace ELBELIA.ServiceApp.ViewModel;

/// <summary>
/// Represents unnamed-parameter command-line arguments.
/// </summary>
public class CommandLineArgs
{
    private readonly IEnumerable<string> _rawArgs;
    private readonly Dictionary<string, List<string>> _flagsToArgs = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="CommandLineArgs"/> class.
    /// </summary>
    /// <param name="args">The raw command-line arguments.</param>
    public CommandLineArgs(IEnumerable<string> args)
    {
        this._rawArgs = args;

        var rawArgs = new List<string>(this._rawArgs);
        // Empty key collects positional arguments that appear before any flag.
        var lastFlag = string.Empty;

        // Arguments that don't follow an explicit flag will be assigned an empty key.
        this._flagsToArgs.Add(lastFlag, new List<string>());

        foreach (var arg in rawArgs)
        {
            if (string.IsNullOrEmpty(arg))
            {
                continue;
            }

            // Any token starting with '-' is a flag, including negative numbers such as "-5".
            if (arg[0] == '-')
            {
                // Keys are stored lower-cased; a repeated flag appends to the existing list rather
                // than replacing it.
                lastFlag = arg.ToLower();

                if (!this._flagsToArgs.ContainsKey(lastFlag))
                {
                    this._flagsToArgs.Add(lastFlag, new List<string>());
                }
            }
            else
            {
                // Just an argument to the last flag found.
                this._flagsToArgs[lastFlag].Add(arg);
            }
        }
    }

    /// <summary>
    /// Flattens values in dictionary order, which is not guaranteed to match the command-line
    /// order.
    /// </summary>
    public IReadOnlyList<string> Arguments =>
            this._flagsToArgs
                .SelectMany(pair => pair.Value)
                .ToList();

    /// <summary>
    /// Always includes the empty key, even when no positional arguments were given.
    /// </summary>
    public IReadOnlyList<string> Flags => this._flagsToArgs.Keys.ToList();

    public IReadOnlyDictionary<string, List<string>> FlagsToArgs => this._flagsToArgs;

    /// <summary>
    /// Gets parameters for a specific flag.
    /// </summary>
    /// <param name="flag">The flag to search.</param>
    /// <returns>List of parameters.</returns>
    public IList<string> GetParameters(string flag)
    {
        flag = this.NormalizeFlag(flag)!;
        // Throws KeyNotFoundException for an absent flag; check HasFlag first.
        return this._flagsToArgs[flag];
    }

    /// <summary>
    /// Determines if a flag was found in the parsed arguments.
    /// </summary>
    /// <param name="flag">The flag to search for.</param>
    /// <returns>True, if the flag is found; otherwise false.</returns>
    public bool HasFlag(string flag)
    {
        if (flag is null)
        {
            return false;
        }

        flag = this.NormalizeFlag(flag)!;

        return this._flagsToArgs.ContainsKey(flag);
    }

    public override string ToString()
    {
        var paramString = this._rawArgs.Aggregate(string.Empty, (current, arg) => current + arg + " ");
        return paramString.Trim();
    }

    private string? NormalizeFlag(string? flag)
    {
        if (flag is null)
        {
            return null;
        }

        flag = flag.ToLowerInvariant();

        // Add the flag prefix to the front of a flag that has none.
        if (!string.IsNullOrWhiteSpace(flag) && !flag.Contains("-"))
        {
            flag = "-" + flag;
        }

        return flag;
    }
}
