// Stand-in for WixToolset.BootstrapperApplicationApi's IEngine: the Burn engine as the bootstrapper application calls it.
namespace WixToolset.BootstrapperApplicationApi;

public interface IEngine
{
    /// <summary>Starts detection; the events follow on the engine's thread.</summary>
    void Detect();

    /// <summary>Starts planning <paramref name="action"/>; the events follow on the engine's thread.</summary>
    void Plan(LaunchAction action);

    /// <summary>Starts applying the plan; the events follow on the engine's thread.</summary>
    void Apply(nint hwndParent);

    /// <summary>Sets the bundle's exit code.</summary>
    void Quit(int exitCode);

    void Log(LogLevel level, string message);

    /// <summary>The variable's value, or null when it is not set.</summary>
    string GetVariableString(string name);

    /// <summary>The variable as a number, 0 when it is not set or not a number.</summary>
    long GetVariableNumeric(string name);

    /// <summary>The variable's value as version text, or null when it is not set.</summary>
    string GetVariableVersion(string name);

    void SetVariableString(string name, string value, bool formatted);
}
