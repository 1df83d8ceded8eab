namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// Corresponds to the Mobile Station Navigation Mode Message.
/// </summary>
/// <remarks>
/// See section 4.19 in the Hemisphere V103 technical reference manual.
/// </remarks>
public enum HemisphereNavMode
{
    /// <summary>
    /// Numeric values are fixed and match the navigation mode numbers in the message, so they must
    /// not be renumbered.
    /// </summary>
    NoFix = 0,
    Fix2DNoDiff = 1,
    Fix3DNoDiff = 2,
    Fix2DDiff = 3,
    Fix3DDiff = 4,
    RtkFloat = 5,
    RtkFixed = 6,
    Manual = 7
}
