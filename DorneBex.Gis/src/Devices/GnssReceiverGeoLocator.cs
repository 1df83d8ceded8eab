using DorneBex.Gis.Devices;
using DorneBex.Gis.Positioning;

namespace DorneBex.Gis.Devices;

/// <summary>
/// A geographical location provider based on a <see cref="IGnssReceiver"/>.
/// </summary>
public sealed class GnssReceiverGeoLocator : GeoLocatorBase, IGnssReceiverGeoLocator
{
    #region Constructors

    /// <summary>
    /// Creates a new <see cref="GnssReceiverGeoLocator"/>.
    /// </summary>
    /// <param name="receiver">The GNSS receiver.</param>
    public GnssReceiverGeoLocator(IGnssReceiver receiver)
    {
        Receiver = receiver;
        receiver.GnssPositionReceived += WhenPositionReceived;

        receiver.IsConnectedChanged += WhenIsConnectedChanged;

        // This sets the initial state, because IsConnectedChanged only reports later changes.
        UpdateIsListening();
    }

    #endregion Constructors

    #region Properties

    /// <summary>
    /// Gets the GNSS receiver underlying this geographical location provider.
    /// </summary>
    public IGnssReceiver Receiver { get; }

    /// <summary>
    /// Gets the GNSS data provider of the underlying receiver.
    /// </summary>
    public IGnssDataProvider DataProvider => Receiver.DataProvider;

    /// <summary>
    /// Gets the NMEA processor.
    /// </summary>
    public INmeaProcessor NmeaProcessor => Receiver.NmeaProcessor;

    /// <inheritdoc/>
    public override string ProviderName => Receiver.ReceiverName;

    #endregion Properties

    #region GPS Methods

    /// <inheritdoc/>
    public override async Task<GnssPosition?> GetPositionAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        // With no timeout and no caller token, this stays None and the wait lasts until a position
        // arrives.
        CancellationToken actualToken = CancellationToken.None;
        CancellationTokenSource? timeoutTokenSource = null;
        CancellationTokenSource? combinedTokenSource = null;
        if (timeout.HasValue)
        {
            timeoutTokenSource = new CancellationTokenSource(timeout.Value);
            actualToken = timeoutTokenSource.Token;
        }
        // With both a timeout and a caller token, a linked source cancels on whichever fires
        // first. For example, a 5 s timeout with a caller cancel at 2 s ends the wait at 2 s.
        if (cancellationToken != CancellationToken.None)
        {
            if (timeoutTokenSource != null)
            {
                combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutTokenSource.Token, cancellationToken);
                actualToken = combinedTokenSource.Token;
            }
            else
            {
                actualToken = cancellationToken;
            }
        }

        // Continuations run asynchronously, so the receiver's event thread is not held up running
        // the awaiting caller's code when a position arrives.
        TaskCompletionSource<GnssPosition> completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        void HandlePosition(object? sender, GnssPositionReceivedEventArgs args)
        {
            // TrySet is used because later fixes, or a cancellation racing a fix, may try to
            // complete the task again. Only the first outcome counts.
            completion.TrySetResult(args.Position);
        }

        void HandleStop()
        {
            // Cancelling the task makes the awaiting line throw OperationCanceledException. The
            // method never returns null for a timeout.
            completion.TrySetCanceled(actualToken);
        }

        bool stopListening = false;
        try
        {
            // The registration is disposed before the finally block runs, so no late cancellation
            // can reach this request after it returns.
            using (actualToken.Register(HandleStop))
            {
                Receiver.GnssPositionReceived += HandlePosition;

                // Ensure the GPS is enabled
                if (!IsListening)
                {
                    stopListening = !Receiver.IsEnabled;
                    // Switch the receiver on for this request and, if it was not already enabled,
                    // remember that so the finally block switches it off again. The request's own token is passed, so a
                    // timeout or cancellation also aborts the start.
                    await StartListeningAsync(TimeSpan.FromSeconds(1), 0, actualToken).ConfigureAwait(false);
                }

                return await completion.Task.ConfigureAwait(false);
            }
        }
        finally
        {
            // Remove our handler
            Receiver.GnssPositionReceived -= HandlePosition;
            // The token sources are disposed only after the registration that uses their token has
            // been released.
            timeoutTokenSource?.Dispose();
            combinedTokenSource?.Dispose();
            if (stopListening)
            {
                await StopListeningAsync().ConfigureAwait(false);
            }
        }
    }

    #endregion GPS Methods

    #region ILocationProvider Methods

    /// <inheritdoc/>
    public override async Task<bool> StartListeningAsync(TimeSpan minimumTime,
                                                         double minimumDistance,
                                                         CancellationToken cancellationToken = default)
    {
        if (!Receiver.IsEnabled)
        {
            await Receiver.Enable(cancellationToken).ConfigureAwait(false);
        }
        UpdateIsListening();

        // Reports success from the receiver's state after the attempt, not from whether Enable was
        // called.
        return Receiver.IsEnabled;
    }

    /// <inheritdoc/>
    public override async Task<bool> StopListeningAsync()
    {
        await Receiver.Disable().ConfigureAwait(false);

        UpdateIsListening();

        return !Receiver.IsEnabled;
    }

    #endregion ILocationProvider Methods

    #region Protected Methods

    /// <summary>
    /// Internal disposal routine.
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
        if (!disposing) { return; } // Nothing to do

        Receiver.GnssPositionReceived -= WhenPositionReceived;
        Receiver.IsConnectedChanged -= WhenIsConnectedChanged;
        Receiver.TryDispose();
    }

    /// <summary>
    /// Internal asynchronous disposal routine.
    /// </summary>
    protected override async ValueTask DisposeAsyncInternal()
    {
        if (Receiver == null) { return; }

        Receiver.GnssPositionReceived -= WhenPositionReceived;
        Receiver.IsConnectedChanged -= WhenIsConnectedChanged;
        await Receiver.DisposeAsync();
        IsListening = false;
    }

    #endregion Protected Methods

    #region Private Methods

    private void UpdateIsListening()
    {
        // Listening follows the connection state, not the enabled flag. A receiver can be enabled
        // but not yet connected.
        IsListening = Receiver.IsConnected;
    }

    private void WhenIsConnectedChanged(object? sender, EventArgs e)
    {
        UpdateIsListening();
    }

    private void WhenPositionReceived(object? sender, GnssPositionReceivedEventArgs e)
    {
        SetCurrentPosition(e);
    }

    #endregion Private Methods
}
