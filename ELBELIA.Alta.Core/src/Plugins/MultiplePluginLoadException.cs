using System;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Represents multiple exceptions that occur during the loading of a <see cref="Plugin"/>.
/// </summary>
public class MultiplePluginLoadException : Exception
{
	/// <summary>
	/// Each entry pairs the manifest of a plugin that failed with the exception it threw, so
	/// several failures can be reported together.
	/// </summary>
	public MultiplePluginLoadException(params Tuple<PluginManifest, Exception>[] exceptions)
	{
		Exceptions = exceptions;
	}

	public MultiplePluginLoadException(string message, params Tuple<PluginManifest, Exception>[] exceptions) : base(message)
	{
		Exceptions = exceptions;
	}

	public MultiplePluginLoadException(string message, Exception innerException, params Tuple<PluginManifest, Exception>[] exceptions) : base(message, innerException)
	{
		Exceptions = exceptions;
	}

	/// <summary>
	/// Holds the same array passed in, so with no arguments it is empty rather than null.
	/// </summary>
	public Tuple<PluginManifest, Exception>[] Exceptions { get; }
}
