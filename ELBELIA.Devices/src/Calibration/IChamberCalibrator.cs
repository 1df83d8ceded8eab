namespace ELBELIA.Devices.Calibration;

/// <summary>
/// Represents a calibrator that contains a chamber calibration state.
/// </summary>
public interface IChamberCalibrator : ICalibrator
{
    /// <summary>
    /// Gets a value that indicates if the chamber calibrator can recalibrate.
    /// </summary>
    bool CanRecalibrate { get; }

    /// <summary>
    /// Starts a recalibration.
    /// </summary>
    /// <returns>The initial <see cref="ICalibrationState"/> of the recalidration.</returns>
    ICalibrationState StartRecalibration(MoistureCurve baseCalibration);
}
