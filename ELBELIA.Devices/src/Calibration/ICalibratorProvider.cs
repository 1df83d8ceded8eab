using System.Collections.Generic;

namespace ELBELIA.Devices.Calibration;

/// <summary>
/// Provides access to a collection of calibrators.
/// </summary>
public interface ICalibratorProvider
{
    /// <summary>
    /// Gets the collection of calibrators.
    /// </summary>
    IList<ICalibrator> Calibrators { get; }

    /// <summary>
    /// Gets a value that indicates whether diagnostics is enabled.
    /// </summary>
    bool IsDiagnosticsEnabled { get; set; }
}
