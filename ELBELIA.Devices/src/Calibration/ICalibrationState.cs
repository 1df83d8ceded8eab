using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;
namespace ELBELIA.Devices.Calibration;

/// <summary>
/// Represents a calibration state for a simple calibration wizard.
/// </summary>
public interface ICalibrationState : INotifyPropertyChanged
{
    /// <summary>
    /// Gets a value that indicates whether the calibration can be exited.
    /// </summary>
    bool CanExitCalibration { get; }

    /// <summary>
    /// Gets a value that indicates whether the view can be toggled.
    /// </summary>
    /// <value>The value indicating whether the view can be toggled.</value>
    bool CanToggleView { get; }

    /// <summary>
    /// Gets a value that indicates whether the calibration state can transition to the next calibration state.
    /// </summary>
    bool CanTransition { get; }

    /// <summary>
    /// Gets the custom view or <c>null</c>.
    /// </summary>
    object? CustomView { get; }

    /// <summary>
    /// Gets the data properties of the calibration state or <c>null</c>.
    /// </summary>
    IList<IDeviceProperty>? DataProperties { get; }

    /// <summary>
    /// Gets the message of the calibration state.
    /// </summary>
    string? Message { get; }

    /// <summary>
    /// Gets the setting properties of the calibration state.
    /// </summary>
    ObservableCollection<IDeviceSetting>? SettingProperties { get; }

    /// <summary>
    /// Gets the transition message.
    /// </summary>
    string TransitionMessage { get; }

    /// <summary>
    /// Gets the video path or <c>null</c>.
    /// </summary>
    string? VideoPath { get; }

    /// <summary>
    /// Notifies the calibration state that a setting value has changed.
    /// </summary>
    /// <param name="setting">The setting whose value has changed.</param>
    /// <param name="value">The new value of the setting, or <c>null</c>.</param>
    void PreviewSettingChanged(IDeviceSetting setting, object? value);

    /// <summary>
    /// Transitions the calibration state to the next calibration state.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the request.</param>
    /// <returns>A <see cref="Task{TResult}"/> that represents an asynchronous operation.</returns>
    Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken);
}
