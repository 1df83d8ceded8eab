/*
 * Declares a view model contract with a single parameterless boolean query about calibration
 * transitions.
 */
namespace ELBELIA.Devices.Calibration;

public interface ICustomCalibrationViewModel
{
    bool CanExecuteTransition();
}
