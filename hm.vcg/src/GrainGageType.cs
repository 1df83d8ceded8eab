using System.ComponentModel.DataAnnotations;
using ELBELIA.Devices.Properties;


namespace ELBELIA.Devices.VCG;

/// <summary>
/// The GrainGage device is designed to function in a number of locations
/// and configurations (such as single gate operation in a test chamber).
/// </summary>
/// <remarks>
/// The GrainGage has a predefined set of use cases.
/// Each use case is given a value identifier and a string descriptor.
/// Tagging a GrainGage device with the appropriate type informs the control
/// software what kind of behaviors are supported and/or required.
/// </remarks>
public enum GrainGageType
{
    /// <summary>
    /// Values are not contiguous, 1 to 5 and 9 are not used, so do not rely on ordinal order.
    /// </summary>
    Unknown = 0b0000,

    Single = 0b0110,

    Triple = 0b0111,

    Twin = 0b1000,

    /// <summary>
    /// Classic or MasterSample
    /// </summary>
    Classic = 0b1010,

    Stationary = 0b1011,

    ELWS = 0b1100,

    /// <summary>
    /// Highest assigned code, 13.
    /// </summary>
    Generic = 0b1101,
}
