#nullable enable

namespace ELBELIA.Devices.Calibration;

/// <summary>
/// Provides functionality to calibration device's to access data logger.
/// </summary>
public interface ICalibrationLoggerProvider
{
	/// <summary>
	/// Gets the Shared calibration diagnostic logging device class.
	/// </summary>
	IDiagnosticLogger? CalibrationLogger { get; }
}
