namespace Mirus.Installer.Plans;

/// <summary>
/// Reads the HRESULT status the engine reports for a step.
/// </summary>
public static class StatusExtensions
{
    /// <summary>
    /// True for success codes (zero or positive), as the SUCCEEDED macro.
    /// </summary>
    public static bool Succeeded(this int status) => status >= 0;
}
