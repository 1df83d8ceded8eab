namespace ELBELIA.Devices.VCG;

/// <summary>
/// The <see cref="CalibrationStatus" />
/// is an enumeration of different calibration stati that the GrainGage device can be in
/// and is primarily used to limit the exposure of the Calibration Commands.
/// </summary>
public enum CalibrationStatus
{
    /// <summary>
    /// The unknown status is the default and is used when GrainGage has not been connected
    /// to yet so the actual calibration status is known.
    /// </summary>
    Unknown,

    /// <summary>
    /// The calibrated status is an indication that the GrainGage has been properly calibrated
    /// and hence measurements will be accurate and may be used to make product decisions.
    /// </summary>
    Calibrated,

    /// <summary>
    /// The uncalibrated status is an indication that the GrainGage has not been calibrated
    /// and any measurements taken are suspect and should not be trusted.
    /// </summary>
    Uncalibrated,
}
