/*
 * Implements the cycle button state machine as an object that never acts: its state values are
 * fixed at Disabled, it is not visible or cycling, and its two commands are never assigned, so
 * they stay null. Each method has an empty body. Each event has empty add and remove accessors, so
 * subscribers are never stored and nothing is ever raised. The settable string and flag properties
 * only keep whatever value is assigned.
 */
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.ViewModels;
using System.ComponentModel;
using System.Windows.Input;

namespace ELBELIA.Alta.Harvest;

/// <summary>
/// A view model implementation of the cycle button which does nothing.
/// </summary>
public sealed class NoOpCycleButton : ICycleButtonStateMachine
{
    /// <inheritdoc/>
    public string SubTextColor { get; set; } = null;

    /// <inheritdoc/>
    public string SubTextShadowColor { get; set; } = null;

    /// <inheritdoc/>
    public void Dispose()
    {
    }

    /// <inheritdoc/>
    public event PropertyChangedEventHandler PropertyChanged
    {
        // Handlers are dropped, so setting SubText or any other settable property notifies no
        // binding.
        add
        {
        }

        // Nothing is stored, so removing a handler, even one never added, has no effect.
        remove
        {
        }
    }

    /// <inheritdoc/>
    public CycleButtonState ButtonState { get; } = CycleButtonState.Disabled;

    /// <inheritdoc/>
    public ICommand ClickButtonCommand { get; }

    /// <inheritdoc/>
    public string CountdownTime { get; set; } = null;

    /// <inheritdoc/>
    public bool IsCountdownMode { get; } = false;

    /// <inheritdoc/>
    public bool IsCountingDown { get; } = false;

    /// <inheritdoc/>
    public bool IsCycling { get; } = false;

    /// <inheritdoc/>
    public bool IsPlotStarted { get; } = false;

    /// <inheritdoc/>
    public bool IsStartVisible { get; set; } = false;

    /// <inheritdoc/>
    public bool IsVisible { get; set; } = false;

    /// <inheritdoc/>
    public ICommand ShowCountdownCycleSetupCommand { get; }

    /// <inheritdoc/>
    public string SubText { get; set; } = null;

    /// <inheritdoc/>
    public CountdownDisplay CountdownDisplay { get; }

    /// <inheritdoc/>
    public CycleButtonState? VisualStateOverride { get; set; }

    /// <inheritdoc/>
    public event EventHandler<AsyncEventArgs> AbortRequested
    {
        // No handler is kept, so an abort request never reaches a subscriber.
        add
        {
        }

        remove
        {
        }
    }

    /// <inheritdoc/>
    public void CancelCountdown()
    {
    }

    /// <inheritdoc/>
    public event EventHandler<AsyncEventArgs> OnCycleButtonClicked
    {
        // Click subscribers are dropped, and the click command stays null, so a click triggers
        // nothing.
        add
        {
        }

        remove
        {
        }
    }

    /// <inheritdoc/>
    public void PlaceCycleLock(object token)
    {
    }

    /// <inheritdoc/>
    public event EventHandler<AsyncHandledEventArgs> PreviewClick
    {
        // With no stored handlers, no code can mark a preview click as handled.
        add
        {
        }

        remove
        {
        }
    }

    /// <inheritdoc/>
    public void ReleaseCycleLock(object token)
    {
    }

    /// <inheritdoc/>
    public event EventHandler<AsyncEventArgs> StartButtonClicked
    {
        // Start subscribers are discarded, just as for the other events.
        add
        {
        }

        remove
        {
        }
    }

    /// <inheritdoc/>
    public CountdownCycleData CurrentSettings { get; } =
        new CountdownCycleData(false, CountdownDisplay.Countdown, false, ButtonSize.Medium, false, 0);

    /// <inheritdoc/>
    public CycleButtonState VisualState { get; } = CycleButtonState.Disabled;

    /// <inheritdoc/>
    public bool IsGoVisible { get; }
}
