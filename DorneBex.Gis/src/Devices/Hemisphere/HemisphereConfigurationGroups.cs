namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// Group IDs are plain integers; MainGroup is the only negative one, which keeps it apart from the
/// numbered groups.
/// </summary>
public static class HemisphereConfigurationGroups
{
    /// <summary>
    /// The "main" group - sources the configurations it depends on.
    /// </summary>
    public const int MainGroup = -1;

    /// <summary>
    /// The group of configurations that have no on-demand source data, and is meant
    /// to be part of the normal configuration UI.
    /// </summary>
    public const int NmeaGroup = 1;

    /// <summary>
    /// Group of advanced configurations are meant to be hidden from the default configuration
    /// UI.  They have means of sourcing their own data, so that consuming applications
    /// are able to display them.
    /// </summary>
    public const int Advanced = 2;

    /// <summary>
    /// A separate group for the Subscription configuration IDs, 0x0d to 0x0f.
    /// </summary>
    public const int Subscriptions = 3;
}
