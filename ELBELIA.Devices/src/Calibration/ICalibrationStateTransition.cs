using System;

namespace ELBELIA.Devices.Calibration;

/// <summary>
/// Represents the result of a calibration state transition.
/// </summary>
public interface ICalibrationStateTransition
{
    /// <summary>
    /// Gets the error message of the calibration transition or <c>null</c>.
    /// </summary>
    string? ErrorMessage { get; }

    /// <summary>
    /// Gets the exception of the calibration transition or <c>null</c>.
    /// </summary>
    Exception? Exception { get; }

    /// <summary>
    /// Gets the next calibration state.
    /// </summary>
    ICalibrationState NextState { get; }
}
