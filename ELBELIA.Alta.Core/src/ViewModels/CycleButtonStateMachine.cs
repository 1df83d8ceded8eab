using System.ComponentModel;
using System.Windows.Input;

using ELBELIA.Alta.Messaging;

namespace ELBELIA.Alta.ViewModels;

/// <summary>
/// An enumeration that represents values for <see cref="CycleButtonStateMachine.SelectedPosition"/>.
/// </summary>
/// <remarks>This value is saved to application settings.</remarks>
public enum CycleButtonPosition
{
	/// <summary>
	/// Values are saved to application settings, so renaming or reordering members changes what
	/// saved settings load as.
	/// </summary>
	Left,
	Right,
	Floating,
	None
}

/// <summary>
/// An enumeration that can represent little to no data collection, data collection, or either.
/// </summary>
public enum CycleButtonState
{
	/// <summary>
	/// Ready to cycle.
	/// </summary>
	Default,

	/// <summary>
	/// Supposed to be able to cycle, but something is preventing it.
	/// </summary>
	Disabled,

	/// <summary>
	/// Counting down to the start of automatic cycling.
	/// </summary>
	Countdown,

	/// <summary>
	/// Actively collecting and saving data.
	/// </summary>
	Cycling,

	/// <summary>
	/// Finishing a cycle when we got busy.
	/// </summary>
	BusyOrQueued,

	/// <summary>
	/// Special value for light bar when it needs to go yellow and flash button red.
	/// </summary>
	Start,

	/// <summary>
	/// Starting automatic cycling, with flushing.
	/// </summary>
	Flush
}

/// <summary>
/// An interface for a cycle button state machine.
/// </summary>
public interface ICycleButtonStateMachine : IDisposable, INotifyPropertyChanged
{
	/// <summary>
	/// Gets the current <see cref="CycleButtonState"/>.
	/// </summary>
	CycleButtonState ButtonState { get; }

	/// <summary>
	/// Gets the command to click the cycle button.
	/// </summary>
	ICommand ClickButtonCommand { get; }

	/// <summary>
	/// Gets or sets a value to use to display as the countdown time.
	/// </summary>
	string? CountdownTime { get; set; }

	/// <summary>
	/// Gets the <see cref="CountdownCycleData"/> for the countdown cycling mode.
	/// </summary>
	CountdownCycleData CurrentSettings { get; }

	/// <summary>
	/// Gets whether countdown mode is enabled.
	/// </summary>
	bool IsCountdownMode { get; }

	/// <summary>
	/// Gets whether the cycle is counting down to the start of automatic cycling.
	/// </summary>
	bool IsCountingDown { get; }

	/// <summary>
	/// Gets whether the cycle button is cycling.
	/// </summary>
	bool IsCycling { get; }

	/// <summary>
	/// Gets whether the cycle button is visible.
	/// </summary>
	bool IsGoVisible { get; }

	/// <summary>
	/// Gets whether the current plot has been started for data entry.
	/// </summary>
	bool IsPlotStarted { get; }

	/// <summary>
	/// Gets and sets whether the cycle button is in <b>Start</b> mode.
	/// </summary>
	bool IsStartVisible { get; set; }

	/// <summary>
	/// Gets and sets whether the cycle button is visible.
	/// </summary>
	bool IsVisible { get; set; }
	/// <summary>
	/// Gets the command that shows the countdown cycle setup.
	/// </summary>
	ICommand ShowCountdownCycleSetupCommand { get; }

	/// <summary>
	/// Gets or sets a sub-text value for the cycle button.
	/// </summary>
	string? SubText { get; set; }

	/// <summary>
	/// Gets the <see cref="CycleButtonState"/> that is determined from the current state and setting.
	/// </summary>
	CycleButtonState VisualState { get; }

	/// <summary>
	/// Gets the current <see cref="CountdownDisplay"/>.
	/// </summary>
	CountdownDisplay CountdownDisplay { get; }

	/// <summary>
	/// Gets or sets an optional explicit <see cref="CycleButtonState"/> that gets returned as <see cref="VisualState"/> if not <c>null</c>.
	/// </summary>
	CycleButtonState? VisualStateOverride { get; set; }

	/// <summary>
	/// Cancels the current period of calibration or cycling.
	/// </summary>
	event EventHandler<AsyncEventArgs> AbortRequested;

	/// <summary>
	/// Called to cancel the currently active countdown.
	/// </summary>
	void CancelCountdown();

	/// <summary>
	/// Invoked when the cycle button is triggered (manually clicked).
	/// </summary>
	event EventHandler<AsyncEventArgs> OnCycleButtonClicked;

	/// <summary>
	/// Places a cycle lock using the given token.
	/// </summary>
	/// <param name="token">The token to use for the lock.</param>
	void PlaceCycleLock(object token);

	/// <summary>
	/// Occurs prior to cycling.
	/// </summary>
	event EventHandler<AsyncHandledEventArgs> PreviewClick;

	/// <summary>
	/// Releases a cycle lock using the given token.
	/// </summary>
	/// <param name="token">The token to use for the lock.</param>
	void ReleaseCycleLock(object token);

	/// <summary>
	/// Invoked when the cycle button is in start mode and it was clicked.
	/// </summary>
	event EventHandler<AsyncEventArgs> StartButtonClicked;
}
