#nullable enable

namespace ELBELIA.Alta.Plugins.Licensing;

/// <summary>
/// The caller attempted to use a feature that requires a license that does not
/// exist.
/// </summary>
public class PluginNotLicensedException : Exception
{
    /// <summary>
    /// Creates an instance.
    /// </summary>
    public PluginNotLicensedException(string? message = null) : this(PluginLicenseState.NotLicensed, message) { }

    /// <summary>
    /// Creates an instance.
    /// </summary>
    public PluginNotLicensedException(PluginLicenseState licenseState) => LicenseState = licenseState;

    /// <summary>
    /// Creates an instance.
    /// </summary>
    public PluginNotLicensedException(
        PluginLicenseState licenseState, string? message)
        : base(message) => LicenseState = licenseState;

    /// <summary>
    /// Creates an instance.
    /// </summary>
    public PluginNotLicensedException(
        PluginLicenseState licenseState, string? message, Exception innerException)
        : base(message, innerException) => LicenseState = licenseState;

    /// <summary>
    /// Describes information about whether a license exists and its feature capability.
    /// </summary>
    public PluginLicenseState LicenseState { get; }
}
