using System.Threading.Tasks;

namespace ELBELIA.Devices;

/// <summary>
/// Interface defining the implementation of a calibration cycle.
/// </summary>
public interface ICalibrationCycle
{
	/// <summary>
	/// Run's the calibration cycle.
	/// </summary>
	/// <returns>A task with the result of the calibration cycle.</returns>
	Task RunCalibrationCycle();
}
