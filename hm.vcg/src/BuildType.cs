using System.ComponentModel.DataAnnotations;
using ELBELIA.Devices.Properties;

#pragma warning disable SA1516

namespace ELBELIA.Devices.VCG;

/// <summary>
/// Defines the full set of valid build configurations available to GrainGage products.
/// </summary>
/// <remarks>Changes to this enum must be made in concert with actual changes to firmware hardware.</remarks>
public enum BuildType
{
    /// <summary>
    /// Wire values: Debug sets the top bit and NonRelease sets every bit, so these are not flags to
    /// combine.
    /// </summary>
    None = 0b0000_0000,
    ReleaseToManufacturing = 0b0000_0001,
    Debug = 0b1000_0000,

    /// <summary>
    /// This device is not supported outside a development environment.
    /// </summary>
    NonRelease = 0b1111_1111,

    /// <summary>
    /// Alpha, beta and candidate builds take 2 to 4, between RTM at 1 and the top bit.
    /// </summary>
    AlphaTest = 0b0000_0010,

    BetaTest = 0b0000_0011,
    ReleaseCandidate = 0b0000_0100,
}
