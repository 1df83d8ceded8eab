using System.Threading.Tasks;
using System.ComponentModel;

namespace ELBELIA.Devices.Calibration;

/// <summary>
/// Represents a CalibrationState that must perform asynchronous actions during the transition process.
/// </summary>
public interface IAsyncCalibrationState : ICalibrationState, INotifyPropertyChanged
{
	/// <summary>
	/// Asynchronously initialize the Calibration State
	/// </summary>
	Task Initialize();
}
