using System.Threading.Tasks;

namespace ELBELIA.Devices.Calibration;

/// <summary>
/// Represents a calibrator that contains a collection of calibration states.
/// </summary>
public interface ICalibrator
{
    /// <summary>
    /// Gets a value that indicates whether to show the advanced calibration option.
    /// </summary>
    bool Advanced { get; }

    /// <summary>
    /// Gets the name of the calibrator.
    /// </summary>
    string? Name { get; }

    /// <summary>
    /// Gets a value that indicates whether to tare on completion
    /// </summary>
    bool TareOnCompletion { get; }

    /// <summary>
    /// Cancels the current calibration.
    /// </summary>
    /// <returns>A <see cref="Task"/> that represents an asynchronous operation.</returns>
    Task CancelCalibration();

    /// <summary>
    /// Completes the current calibration.
    /// </summary>
    /// <returns>A <see cref="Task"/> that represents an asynchronous operation.</returns>
    Task CompleteCalibration();

    /// <summary>
    /// Starts the calibration.
    /// </summary>
    /// <returns>The initial <see cref="ICalibrationState"/> of the calibration.</returns>
    ICalibrationState StartCalibration();
}
