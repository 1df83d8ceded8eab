/*
 * ButtonState is derived from a few flags and a set of lock tokens in a fixed priority, and each
 * change to them notifies ButtonState, VisualState and the command's CanExecute. Click either
 * reports Start, or ends a running countdown, or asks the PreviewClick handlers, announces the
 * click, counts down if needed and cycles the active plot collector with IsCycling set. Click and
 * CountDown share _countdown and _go, so a Click that finds a countdown running can cancel it and
 * mark it as Go.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;

namespace ELBELIA.Alta.Harvest;

/// <summary>
/// The harvest screen's cycle button over the active plot collector: a click cycles it, after the
/// configured countdown when countdown mode is on and the collector supports it. Cycle locks (one
/// per token) and a collector that is missing or not collecting disable the button; in Start mode a
/// click only reports <see cref="StartButtonClicked"/>.
/// </summary>
public sealed partial class CycleButtonStateMachine : ObservableObject, ICycleButtonStateMachine
{
    /// <summary>
    /// Adding a token that is already present changes nothing, so a single release removes it
    /// however often it was placed.
    /// </summary>
    private readonly HashSet<object> _cycleLocks = [];
    private readonly IPluginAccessor _pluginAccessor;
    private readonly ISettings _settings;
    /// <summary>
    /// This is non-null only while CountDown runs; CancelCountdown and a Go click cancel through
    /// it.
    /// </summary>
    private CancellationTokenSource? _countdown;
    /// <summary>
    /// A click during the countdown sets this, so CountDown can tell a Go from an abort.
    /// </summary>
    private bool _go;

    [ObservableProperty] private string? _countdownTime;
    [ObservableProperty] private bool _isStartVisible;
    [ObservableProperty] private bool _isVisible = true;
    [ObservableProperty] private string? _subText;
    [ObservableProperty] private CycleButtonState? _visualStateOverride;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ButtonState), nameof(VisualState), nameof(IsGoVisible))]
    private bool _isCountingDown;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ButtonState), nameof(VisualState))]
    private bool _isCycling;

    [ObservableProperty]
    private bool _isPlotStarted;

    public CycleButtonStateMachine(IPluginAccessor pluginAccessor, ISettings settings)
    {
        _pluginAccessor = pluginAccessor ?? throw new ArgumentNullException(nameof(pluginAccessor));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        ClickButtonCommand = new AsyncRelayCommand(Click, () => ButtonState is not CycleButtonState.Disabled);
    }

    /// <summary>
    /// The priority is Start, then Cycling, then Countdown, then Disabled. For example, a lock
    /// placed while counting down leaves the state at Countdown, and the state becomes Disabled
    /// only once the countdown ends.
    /// </summary>
    public CycleButtonState ButtonState =>
        IsStartVisible ? CycleButtonState.Start
        : IsCycling ? CycleButtonState.Cycling
        : IsCountingDown ? CycleButtonState.Countdown
        : _cycleLocks.Count > 0 || Collector is not { CollectionEnabled: true } ? CycleButtonState.Disabled
        : CycleButtonState.Default;

    public ICommand ClickButtonCommand { get; }

    public CountdownDisplay CountdownDisplay => CurrentSettings.CountdownDisplay;

    public CountdownCycleData CurrentSettings => _settings.CountdownCycleData;

    public bool IsCountdownMode => CurrentSettings.InCountdownMode && Collector?.SupportsCountdown == true;

    /// <summary>
    /// While counting down, a click cycles at once.
    /// </summary>
    public bool IsGoVisible => IsCountingDown;

    /// <summary>
    /// No countdown setup screen is part of the program.
    /// </summary>
    public ICommand ShowCountdownCycleSetupCommand => null!;

    public CycleButtonState VisualState => VisualStateOverride ?? ButtonState;

    public event EventHandler<AsyncEventArgs>? AbortRequested;

    public event EventHandler<AsyncEventArgs>? OnCycleButtonClicked;

    public event EventHandler<AsyncHandledEventArgs>? PreviewClick;

    public event EventHandler<AsyncEventArgs>? StartButtonClicked;

    private IPlotCollector? Collector => _pluginAccessor.Plugins.PlotCollectors.ActivePlotCollectorInterface;

    public void CancelCountdown()
    {
        if (_countdown is null)
            return;

        _countdown.Cancel();
        // The abort notice is not awaited, and the empty continuation swallows any failure of its
        // handlers.
        AbortRequested.InvokeAsync(this).AsTask().ContinueWith(_ => { });
    }

    public void PlaceCycleLock(object token)
    {
        if (_cycleLocks.Add(token))
            OnButtonStateChanged();
    }

    public void ReleaseCycleLock(object token)
    {
        if (_cycleLocks.Remove(token))
            OnButtonStateChanged();
    }

    public void Dispose() => _countdown?.Cancel();

    partial void OnIsStartVisibleChanged(bool value) => OnButtonStateChanged();

    partial void OnVisualStateOverrideChanged(CycleButtonState? value) => OnPropertyChanged(nameof(VisualState));

    private void OnButtonStateChanged()
    {
        OnPropertyChanged(nameof(ButtonState));
        OnPropertyChanged(nameof(VisualState));
        ((AsyncRelayCommand)ClickButtonCommand).NotifyCanExecuteChanged();
    }

    private async Task Click()
    {
        if (IsStartVisible)
        {
            await StartButtonClicked.InvokeAsync(this);
            return;
        }

        if (IsCountingDown)
        {
            // _go is set before the cancel, so CountDown returns true when it wakes and the first
            // Click goes on to cycle.
            _go = true;
            _countdown?.Cancel();
            return;
        }

        // A handler that sets Handled stops the click before OnCycleButtonClicked and before the
        // countdown.
        var preview = await PreviewClick.InvokeAsync(this, new AsyncHandledEventArgs());
        if (preview.Handled)
            return;

        await OnCycleButtonClicked.InvokeAsync(this);
        // A countdown cancelled without Go returns false and ends the click without cycling.
        if (IsCountdownMode && !await CountDown())
            return;

        IsCycling = true;
        IsPlotStarted = true;
        try
        {
            // IsCycling is cleared even if Cycle throws, and the exception still reaches the
            // command.
            await Collector!.Cycle();
        }
        finally
        {
            IsCycling = false;
        }
    }

    /// <summary>
    /// Counts the configured seconds down in <see cref="CountdownTime"/>; false when cancelled. A
    /// click while counting ("Go") ends the countdown early and cycles.
    /// </summary>
    private async Task<bool> CountDown()
    {
        // The source is both the local, which is disposed when the method ends, and the shared
        // field that other calls cancel. The finally clears the field before the using disposes
        // the source.
        using var countdown = _countdown = new CancellationTokenSource();
        _go = false;
        IsCountingDown = true;
        try
        {
            // With a CountdownTime of 3, the display shows 3, 2 and 1 for one second each. A value
            // of zero or less skips the loop, and the method returns true at once.
            for (int seconds = CurrentSettings.CountdownTime; seconds > 0 && !countdown.IsCancellationRequested; seconds--)
            {
                CountdownTime = seconds.ToString(System.Globalization.CultureInfo.CurrentCulture);
                // The empty continuation turns cancellation into normal completion, so the loop
                // ends through its IsCancellationRequested check instead of by throwing.
                await Task.Delay(TimeSpan.FromSeconds(1), countdown.Token).ContinueWith(_ => { });
            }

            // The result is true when the count ran out or Go was clicked, and false only for a
            // cancel without Go, such as one from CancelCountdown.
            return _go || !countdown.IsCancellationRequested;
        }
        finally
        {
            _countdown = null;
            CountdownTime = null;
            IsCountingDown = false;
        }
    }
}
