/*
 * Turns raw receiver byte chunks into parsed NMEA sentences, groups them into per-epoch sentence
 * sets, and publishes positions, fix quality, satellite, battery and diagnostic data through
 * events. Data enters through ProcessRawNmeaData and ProcessDataReceived, passes through a bounded
 * channel to HandleReceivedData, and is written into a pipe. A background loop,
 * ProcessRawNmeaFromPipe, reads from that pipe and uses AdvancePast to split complete lines. It
 * hands each line to ProcessLine and ProcessRawNmeaString, and ProcessNmeaString dispatches each
 * sentence to a per-type handler. Those handlers collect sentences in CurrentNmeaStringSet and
 * call ProcessPosition when an epoch ends; ProcessStringSet then merges the set into
 * _lastStringSet and builds the GnssPosition. Receive times travel separately in
 * _receiveTimeQueue, one per newline, and are dequeued in the same order in which lines are read.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Ports;
using System.IO.Pipelines;
using System.Runtime.CompilerServices;
using AsyncAwaitBestPractices;
using DorneBex.Core;
using DorneBex.Gis.Nmea;
using DorneBex.Gis.Positioning;
using DorneBex.Gis.Properties;
using DorneBex.Gis.Units;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices;

public partial class NmeaProcessor : INmeaProcessor, IGnssPositionProcessor, IGgaProvider, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Capacity of the channel that buffers received data chunks before they reach the pipe.
    /// </summary>
    private const int ArgsBufferMaxSize = 100;
    /// <summary>
    /// If no newline has been found within this many bytes, AdvancePast reports the pending bytes
    /// as a parse failure and skips past them.
    /// </summary>
    protected const int MaxBufferSize = 2048;
    /// <summary>
    /// When a list of GSA, GSV or unknown sentences in the current set grows past this count, the
    /// whole set is cleared, which bounds memory if an epoch never closes.
    /// </summary>
    private const int MaxNmeaSentenceBufferSize = 64;
    /// <summary>
    /// The set that has already been processed; ProcessStringSet merges each finished set into it
    /// and builds the position from the merged result.
    /// </summary>
    private readonly NmeaStringSet _lastStringSet = new NmeaStringSet();
    private readonly Pipe _rawDataPipe;
    private readonly CancellationTokenSource _rawDataPipeCancellationTokenSource;
    /// <summary>
    /// Holds one receive time per newline byte in the order the data arrived, so that AdvancePast
    /// can pair each complete line with the time of the chunk that ended it.
    /// </summary>
    private readonly ConcurrentQueue<DateTime> _receiveTimeQueue = new ConcurrentQueue<DateTime>();
    private readonly ValueDataChannel<GnssDataReceivedEventArgs> _receivedDataChannel;
    /// <summary>
    /// The most recently received chunk, kept only so that LastReceiveTime can read its elapsed
    /// receive time; the previous one is disposed when it is replaced.
    /// </summary>
    private GnssDataReceivedEventArgs? _lastReceivedData;

    private GnssSatelliteInfo? _satelliteInfo;
    private GnssPositionStatus _status;

    public NmeaProcessor(ILogger<NmeaProcessor> logger)
    {
        CurrentNmeaStringSet = new NmeaStringSet();
        Logger = logger;

        // No synchronization context is used, so the pipe continuations run on the thread pool and
        // not on a caller's UI context.
        _rawDataPipe = new Pipe(new PipeOptions(useSynchronizationContext: false));
        _rawDataPipeCancellationTokenSource = new CancellationTokenSource();
        // The reading loop runs in the background for the whole life of the object. The
        // continuation runs on the default scheduler whether the loop ends normally or faults: it
        // disposes the token source and logs a fault.
        Task.Run(() => ProcessRawNmeaFromPipe(_rawDataPipe.Reader, _rawDataPipeCancellationTokenSource.Token), _rawDataPipeCancellationTokenSource.Token)
            .ContinueWith(t =>
                {
                    // Because the token source is disposed here, Dispose and DisposeAsync catch
                    // ObjectDisposedException when they cancel it later.
                    _rawDataPipeCancellationTokenSource.Dispose();
                    if (t.Exception != null)
                    {
                        logger.LogError(t.Exception, "An error occurred while processing raw nmea data");
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default
            )
            .SafeFireAndForget();
        // Each chunk written to this channel is later passed to HandleReceivedData, which queues
        // its receive times and forwards its bytes to the pipe.
        _receivedDataChannel = DataChannel
            .CreateBoundedWithDropOldest<GnssDataReceivedEventArgs>(
                ArgsBufferMaxSize,
                HandleReceivedData);
    }

    public event EventHandler<AtlasDiagnosticInfoRecievedEventArgs>? AtlasDiagnosticInfoReceived;

    public event EventHandler<NmeaGgaStringEventArgs>? GgaReceived;

    public event EventHandler<NmeaEventArgs>? NmeaChecksumFailed;

    public event EventHandler<NmeaEventArgs>? NmeaParseFailed;

    public event EventHandler<NmeaEventArgs>? NmeaReceived;

    public event EventHandler<GnssDeviceErrorEventArgs>? Error;

    /// <summary>
    /// Entry point for incoming receiver data; it only forwards the data, so subclasses can
    /// override this method without touching the ingestion path.
    /// </summary>
    public virtual void ProcessRawNmeaData(GnssDataReceivedEventArgs e)
    {
        ProcessDataReceived(e);
    }

    public event EventHandler<GnssFixQualityChangedEventArgs>? GnssFixQualityChanged;
    public event EventHandler<GnssPositionReceivedEventArgs>? GnssPositionReceived;
    public event EventHandler<GnssPositionStatusChangedEventArgs>? GnssPositionStatusChanged;
    public event EventHandler<GnssSatelliteInfoReceivedEventArgs>? GnssSatelliteInfoReceived;

    public int? NmeaPrecision { get; private set; }

    /// <summary>
    ///     Gets or sets a value indicating whether regardless if  IGnssProcessor.Configure has been called
    ///     all received data will be ignored.
    /// </summary>
    /// <value>
    ///     <c>true</c> if received data should be ignored; otherwise, <c>false</c>.
    /// </value>
    public bool DisableNmeaProcessing { get; set; }

    /// <summary>
    ///     If the last received module timestamp has changed.
    /// </summary>
    protected DateTime? LastTimeStamp { get; private set; }

    /// <summary>
    /// Set once in the constructor. Protected so that derived processors log through the same
    /// logger.
    /// </summary>
    protected ILogger Logger { get; set; }

    /// <summary>
    ///     Gets the Estimated <see cref="GnssUpdateRate" /> of the module.
    ///     This is primarily used for Atlas devices.
    /// </summary>
    /// <value>
    ///     The estimated device update rate in milliseconds.
    /// </value>
    public ReceiverUpdateRates EstimatedUpdateRate { get; protected set; }

    /// <summary>
    ///     Gets the fix quality.
    ///     Reports the quality of the position calculation
    /// </summary>
    /// <value>
    ///     The fix quality.
    /// </value>
    public FixQuality FixQuality { get; protected set; }

    /// <summary>
    ///     Identify if the receiver is able to compute a navigation solution.
    /// </summary>
    public FixType FixType { get; protected set; }

    /// <summary>
    /// The sentence set for the epoch currently being received. The Process*Data handlers add to it
    /// and clear it after ProcessPosition has consumed it.
    /// </summary>
    protected NmeaStringSet CurrentNmeaStringSet { get; }

    public GnssPosition? Position { get; protected set; }

    public GnssSatelliteInfo? SatelliteInfo
    {
        get => _satelliteInfo;
        // The event is raised on every assignment, including when the same satellite info is
        // assigned again.
        protected set
        {
            _satelliteInfo = value;
            RaiseGnssSatelliteInfoReceived(new GnssSatelliteInfoReceivedEventArgs(value));
        }
    }

    public GnssPositionStatus Status
    {
        get => _status;
        protected set
        {
            // Assigning the current value again is ignored, so GnssPositionStatusChanged fires
            // only on a real transition, for example from NoData to Ready.
            if (_status == value)
            {
                return;
            }

            _status = value;
            RaiseGnssPositionStatusChanged(new GnssPositionStatusChangedEventArgs(value));
        }
    }

    public event EventHandler<BatteryInfoReceivedEventArgs>? BatteryInfoReceived;

    /// <summary>
    /// Returns TimeSpan.Zero until the first non-empty chunk has been received.
    /// </summary>
    public TimeSpan LastReceiveTime => _lastReceivedData?.ReceiveTimeElapsed ?? default;

    public BatteryInfo? LastBatteryInfo { get; private set; }

    /// <summary>
    ///     Extracts fix quality from GGA sentence
    /// </summary>
    /// <remarks>
    ///     There are two derivations of information stored in these values, one for GP and the other for GN sentences
    ///     <para>GP Sentences</para>
    ///     <para>A: Autonomous GPS Fix</para>
    ///     <para>D: Differential GPS Fix</para>
    ///     <para>R: RTK fixed solution - cm level accuracy</para>
    ///     <para>F: RTK float solution</para>
    ///     <para>E: estimated fix from dead reckoning filter</para>
    ///     <para>M: manual input</para>
    ///     <para>S: simulated mode</para>
    ///     <para>Others Mode Indicator Cahrs can be added as needed for future designs GN Sentences</para>
    /// </remarks>
    protected static FixQuality GnsModeToFix(char? gnsGpsMode)
    {
        // A GNS sentence without a mode character gives Invalid, and so does any character not
        // listed below; for example 'R' maps to RTK and 'F' maps to RTKFloat.
        if (gnsGpsMode == null)
        {
            return FixQuality.Invalid;
        }

        return gnsGpsMode switch
        {
            //None of the GNSS systems were used for computing the position fix
            'N' => FixQuality.Invalid,

            //Position fix system indicator 'A': his indicates that all of the satellites used to produce a position fix came from the GPS system.
            'A' => FixQuality.GPS,
            'B' => FixQuality.Invalid,

            //Position fix system indicator 'C' This indicates that all of the satellites used to produce a position fix came from the GLOSNASS system.
            'C' => FixQuality.Invalid,
            'D' => FixQuality.DGPS,
            'E' => FixQuality.DeadReckoning,
            'F' => FixQuality.RTKFloat,
            'M' => FixQuality.Manual,
            'O' => FixQuality.Invalid,
            'P' => FixQuality.PPS,

            //Position fix system indicator 'Q' Q: Reports this value when RTKFloat is fused with an IMU
            'Q' => FixQuality.Invalid,
            'R' => FixQuality.RTK,
            'S' => FixQuality.Simulation,
            _ => FixQuality.Invalid
        };
    }

    public event EventHandler<NmeaEventArgs>? NmeaStringSetReceived;

    /// <summary>
    ///     Raises the <see cref="Error" /> event.
    /// </summary>
    /// <param name="args">
    ///     A <see cref="GnssDeviceErrorEventArgs" /> instance containing the event data.
    /// </param>
    /// <returns>
    ///     <c>true</c> if the event has been handled by any subscriber;
    ///     otherwise, <c>false</c>.
    /// </returns>
    public virtual bool RaiseError(GnssDeviceErrorEventArgs args)
    {
        // The delegate is copied to a local first so that a subscriber removed on another thread
        // cannot turn it null between the check and the call.
        var handler = Error;
        if (handler != null)
        {
            handler(this, args);
            return true;
        }

        // With no subscriber, the error is not lost entirely: its exception, if any, is written to
        // the debug log and the method returns false.
        if (args.Exception is not null)
        {
            Logger.LogDebug(args.Exception, args.Exception.Message);
        }

        return false;
    }

    protected internal virtual void ProcessNmeaString(RawNmeaString rawNmeaString, DateTime localReceiveTime, DateTime? gpsTime)
    {
        // Sentences whose structure cannot be parsed are reported through NmeaParseFailed and
        // never reach the sentence set.
        if (!NmeaString.TryParseString(rawNmeaString, out var nmeaString))
        {
            using (var args = new NmeaEventArgs(rawNmeaString, gpsTime, localReceiveTime))
            {
                RaiseNmeaParseFailed(args);
            }

            return;
        }


        // Each known sentence type goes to its own virtual handler; those handlers decide whether
        // the sentence ends the current epoch. Any other parsed type is stored as an unknown
        // sentence.
        switch (nmeaString)
        {
            case NmeaStringGga gga:
                ProcessGgaData(gga, localReceiveTime);
                break;

            case NmeaStringGsa gsa:
                ProcessGsaData(gsa, localReceiveTime);
                break;

            case NmeaStringGsv gsv:
                ProcessGsvData(gsv, localReceiveTime);
                break;

            case NmeaStringGll gll:
                ProcessGllData(gll, localReceiveTime);
                break;

            case NmeaStringRmc rmc:
                ProcessRmcData(rmc, localReceiveTime);
                break;

            case NmeaStringVtg vtg:
                ProcessVtgData(vtg, localReceiveTime);
                break;

            case NmeaStringGbs gbs:
                ProcessGbsData(gbs, localReceiveTime);
                break;

            case NmeaStringGst gst:
                ProcessGstData(gst, localReceiveTime);
                break;

            case NmeaStringRre rre:
                ProcessRreData(rre, localReceiveTime);
                break;

            case NmeaStringGns gns:
                ProcessGnsData(gns, localReceiveTime);
                break;

            case NmeaStringPjsi pjsi:
                ProcessPjsiData(pjsi, localReceiveTime);
                break;

            case NmeaStringJascD1 jascD1:
                ProcessJascD1Data(jascD1, localReceiveTime);
                break;

            default:
                ProcessUnknownNmeaData(nmeaString, localReceiveTime);
                break;
        }
    }

    /// <summary>
    ///     Raises the respective NMEA Event and passes the NMEA string to the <see cref="ProcessNmeaString" /> function.
    /// </summary>
    /// <param name="rawNmeaString">A <see cref="RawNmeaString" /> to process</param>
    /// <param name="receiveTime">The estimated time that string that was started to be received.</param>
    protected internal virtual void ProcessRawNmeaString(RawNmeaString rawNmeaString, DateTime? receiveTime = null)
    {
        // The level check avoids building the string when trace logging is off.
        if (Logger.IsEnabled(LogLevel.Trace))
        {
            Logger.LogTrace("NMEA: {string}", rawNmeaString.ToString());
        }

        // Without a caller-supplied time, the time of processing is used as the local receive
        // time.
        var localTime = receiveTime ?? DateTime.UtcNow;
        DateTime? gpsTime;
        // A sentence that carries its own UTC time updates the estimated update rate from the gap
        // to the previous timestamp. For example, timestamps 12:00:00.0 and 12:00:00.2 give 200
        // ms. A gap of zero or less, such as several sentences of one epoch or a time that went
        // back, leaves the rate unchanged.
        if (NmeaString.TryGetTimeStamp(rawNmeaString, out var dtTimeStamp))
        {
            if (LastTimeStamp != null)
            {
                var span = dtTimeStamp - LastTimeStamp.Value;
                if (span.TotalMilliseconds > 0)
                {
                    EstimatedUpdateRate = ReceiverUpdateRateExtensions.FromMilliseconds(span.TotalMilliseconds);
                }
            }

            LastTimeStamp = dtTimeStamp;
            gpsTime = dtTimeStamp;
        }
        else
        {
            // Sentences without a time field, such as GSV, inherit the last known receiver time so
            // that their event args still carry a GPS time.
            gpsTime = LastTimeStamp;
        }

        // NmeaReceived is raised before the sentence is parsed and added to the set, so
        // subscribers see every checksum-valid line, including ones that later fail to parse. The
        // args are disposed in the finally block even if a handler throws.
        var args = new NmeaEventArgs(rawNmeaString, gpsTime, localTime);
        try
        {
            RaiseNmeaReceived(args);

            ProcessNmeaString(rawNmeaString, localTime, gpsTime);
        }
        finally
        {
            args?.Dispose();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The data channel is disposed first. Completing the writer then lets the reading loop
            // see a completed result and stop after draining the remaining bytes; cancellation
            // follows to stop a read that is still pending.
            _receivedDataChannel.Dispose();
            _rawDataPipe.Writer.Complete();
            try
            {
                _rawDataPipeCancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // ignore dispose exceptions
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await DisposeAsync(true).ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }

    protected virtual async ValueTask DisposeAsync(bool disposing)
    {
        if (disposing)
        {
            // Same order as the synchronous Dispose, using the asynchronous counterparts.
            await _receivedDataChannel.DisposeAsync().ConfigureAwait(false);
            await _rawDataPipe.Writer.CompleteAsync().ConfigureAwait(false);
            try
            {
                if (_rawDataPipeCancellationTokenSource != null)
                {
                    await _rawDataPipeCancellationTokenSource.CancelAsync();
                }
            }
            catch (ObjectDisposedException)
            {
                // ignore dispose exceptions
            }
        }
    }

    protected void ProcessDataReceived(GnssDataReceivedEventArgs e)
    {
        // While processing is disabled, incoming chunks are dropped and not buffered, so nothing
        // is replayed when it is enabled again.
        if (DisableNmeaProcessing)
        {
            Logger.LogTrace("Ignoring received NMEA data since DisableNmeaProcessing is true.");
            return;
        }

        if (e.Data.IsEmpty)
        {
            Logger.LogWarning("NO DATA found in GNSS data received args");

            return;
        }

        // Each Borrow result has its own owner: the one stored here is disposed when the next
        // chunk replaces it, and the one written to the channel is disposed by HandleReceivedData.
        _lastReceivedData?.Dispose();
        _lastReceivedData = e.Borrow();

        _receivedDataChannel.TryWrite(e.Borrow());
    }

    protected virtual void ProcessGbsData(NmeaStringGbs gbs, DateTime localReceiveTime)
    {
        // A lifted comparison with a null TimeStamp is false, so a timed sentence closes the set
        // only when the set already has a time and this sentence is later. For example, set time
        // 12:00:01 and GBS time 12:00:02 process and clear the set before the GBS is added.
        if (gbs.UtcTime != null && gbs.UtcTime > CurrentNmeaStringSet.TimeStamp)
        {
            ProcessPosition(CurrentNmeaStringSet);
            CurrentNmeaStringSet.Clear();
        }

        CurrentNmeaStringSet.Add(gbs, localReceiveTime);
    }

    protected virtual void ProcessGgaData(NmeaStringGga gga, DateTime localReceiveTime)
    {
        // The number of digits after the decimal point of the raw latitude gives NmeaPrecision.
        // For "4807.038" the index is 4 and the length is 8, so 8 - 4 - 1 = 3. With no point, or a
        // point in first place, the last value is kept.
        var decimalIndex = gga.Latitude.IndexOf('.');
        if (decimalIndex > 0)
        {
            NmeaPrecision = gga.Latitude.Length - decimalIndex - 1;
        }

        var wasNewTime = false;
        if (gga.UtcTime != null && gga.UtcTime > CurrentNmeaStringSet.TimeStamp)
        {
            wasNewTime = true;
            ProcessPosition(CurrentNmeaStringSet);
            CurrentNmeaStringSet.Clear();
        }

        // A second GGA with the same or no newer time also ends the set. This keeps one GGA per
        // set for receivers that repeat the time or send GGA without one.
        if (CurrentNmeaStringSet.Gga != null && !wasNewTime)
        {
            ProcessPosition(CurrentNmeaStringSet);
            CurrentNmeaStringSet.Clear();
        }

        CurrentNmeaStringSet.Add(gga, localReceiveTime);
        RaiseGgaReceived(gga, localReceiveTime);
    }

    protected virtual void ProcessGllData(NmeaStringGll gll, DateTime localReceiveTime)
    {
        var wasNewTime = false;
        if (gll.UtcTime != null && gll.UtcTime > CurrentNmeaStringSet.TimeStamp)
        {
            wasNewTime = true;
            ProcessPosition(CurrentNmeaStringSet);
            CurrentNmeaStringSet.Clear();
        }

        // Same rule as for GGA: a newer time, or a second GLL in the set, processes and clears the
        // set before this GLL is added.
        if (CurrentNmeaStringSet.Gll != null && !wasNewTime)
        {
            ProcessPosition(CurrentNmeaStringSet);
            CurrentNmeaStringSet.Clear();
        }

        CurrentNmeaStringSet.Add(gll, localReceiveTime);
    }

    protected virtual void ProcessGnsData(NmeaStringGns gns, DateTime localReceiveTime)
    {
        if (gns.UtcTime != null && gns.UtcTime > CurrentNmeaStringSet.TimeStamp)
        {
            ProcessPosition(CurrentNmeaStringSet);
            CurrentNmeaStringSet.Clear();
        }

        CurrentNmeaStringSet.Add(gns, localReceiveTime);
    }

    protected virtual void ProcessGsaData(NmeaStringGsa gsa, DateTime localReceiveTime)
    {
        // Satellite info is published early only once at least two GSA and two GSV sentences
        // exist. Because && binds tighter than ||, the condition is: the set has no GGA, RMC or
        // GNS, or it already holds more than two GSA.
        if (CurrentNmeaStringSet.Gsa.Count > 1 && CurrentNmeaStringSet.Gsv.Count > 1)
        {
            if (CurrentNmeaStringSet.Gga is null && CurrentNmeaStringSet.Rmc is null && CurrentNmeaStringSet.Gns is null || CurrentNmeaStringSet.Gsa.Count > 2)
            {
                SatelliteInfo = new GnssSatelliteInfo(CurrentNmeaStringSet.Gsa, CurrentNmeaStringSet.Gsv);
                // A set without a time would never be closed by a timed sentence, so it is
                // processed here; it is not cleared, and further sentences keep collecting in it.
                if (CurrentNmeaStringSet.TimeStamp is null)
                {
                    ProcessPosition(CurrentNmeaStringSet);
                }
            }
        }

        if (CurrentNmeaStringSet.Gsa.Count > MaxNmeaSentenceBufferSize)
        {
            CurrentNmeaStringSet.Clear();
        }

        CurrentNmeaStringSet.AddOther(gsa, localReceiveTime);
    }

    protected virtual void ProcessGstData(NmeaStringGst gst, DateTime localReceiveTime)
    {
        if (gst.UtcTime != null && gst.UtcTime > CurrentNmeaStringSet.TimeStamp)
        {
            ProcessPosition(CurrentNmeaStringSet);
            CurrentNmeaStringSet.Clear();
        }

        CurrentNmeaStringSet.Add(gst, localReceiveTime);
    }

    protected virtual void ProcessGsvData(NmeaStringGsv gsv, DateTime localReceiveTime)
    {
        // Checked before adding, so a set that never gets closed cannot grow without limit.
        if (CurrentNmeaStringSet.Gsv.Count > MaxNmeaSentenceBufferSize)
        {
            CurrentNmeaStringSet.Clear();
        }

        // Another GSV with the same message number, talker and signal id means a new satellite
        // cycle has started. The collected satellite info is published first, and an untimed set
        // is also processed and cleared.
        if (CurrentNmeaStringSet.Gsv.Any(s => s.MessageNumber == gsv.MessageNumber &&
                                              s.RawString.GetComponents().Talker.SequenceEqual(gsv.RawString.GetComponents().Talker) &&
                                              s.SignalId == gsv.SignalId))
        {
            SatelliteInfo = new GnssSatelliteInfo(CurrentNmeaStringSet.Gsa, CurrentNmeaStringSet.Gsv);
            if (CurrentNmeaStringSet.TimeStamp is null)
            {
                ProcessPosition(CurrentNmeaStringSet);
                CurrentNmeaStringSet.Clear();
            }
        }

        CurrentNmeaStringSet.AddOther(gsv, localReceiveTime);
    }

    protected virtual void ProcessJascD1Data(NmeaStringJascD1 jascD1, DateTime localReceiveTime)
    {
        // Proprietary diagnostic sentence: stored in the set, and the diagnostic event is raised
        // right away without waiting for the epoch to end.
        CurrentNmeaStringSet.Add(jascD1, localReceiveTime);
        RaiseAtlasDiagnosticInfoReceived(new AtlasDiagnosticInfoRecievedEventArgs(jascD1));
    }

    protected virtual void ProcessPjsiData(NmeaStringPjsi pjsi, DateTime localReceiveTime)
    {
        // The battery sentence is stored, then published at once, stamped with the local receive
        // time and not the receiver time.
        CurrentNmeaStringSet.Add(pjsi, localReceiveTime);
        RaiseBatteryInfoReceived(new BatteryInfoReceivedEventArgs(
            new BatteryInfo(
                pjsi.BatteryPercentage,
                pjsi.BatteryStatus,
                pjsi.BatteryId,
                localReceiveTime)));
    }

    protected virtual void ProcessRmcData(NmeaStringRmc rmc, DateTime localReceiveTime)
    {
        var wasNewTime = false;
        if (rmc.UtcTime != null && rmc.UtcTime > CurrentNmeaStringSet.TimeStamp)
        {
            wasNewTime = true;
            ProcessPosition(CurrentNmeaStringSet);
            CurrentNmeaStringSet.Clear();
        }

        // A repeated RMC always clears the set. The set is processed first only if the newer-time
        // branch above has not already done so.
        if (CurrentNmeaStringSet.Rmc != null)
        {
            if (!wasNewTime)
            {
                ProcessPosition(CurrentNmeaStringSet);
            }

            CurrentNmeaStringSet.Clear();
        }

        CurrentNmeaStringSet.Add(rmc, localReceiveTime);
    }

    protected virtual void ProcessRreData(NmeaStringRre rre, DateTime localReceiveTime)
    {
        // RRE and VTG never close a set; they only supply accuracy or speed data for the set they
        // land in.
        CurrentNmeaStringSet.Add(rre, localReceiveTime);
    }

    protected virtual GnssPosition? ProcessStringSet(NmeaStringSet stringSet)
    {
        // When no timestamp-based rate is available yet, the update rate is estimated from the gap
        // between the receive times of consecutive sets. A change is logged, and identical receive
        // times are skipped to avoid a zero interval.
        if (EstimatedUpdateRate == ReceiverUpdateRates.Zero || LastTimeStamp == null)
        {
            if (stringSet.ReceiveTime != null && _lastStringSet.ReceiveTime != null && stringSet.ReceiveTime != _lastStringSet.ReceiveTime)
            {
                var timeSpan = stringSet.ReceiveTime.Value - _lastStringSet.ReceiveTime.Value;
                var rate = ReceiverUpdateRateExtensions.FromMilliseconds(timeSpan.TotalMilliseconds);
                if (rate != EstimatedUpdateRate)
                {
                    Logger.LogDebug("Estimated update rate changed from {0} to {1}", EstimatedUpdateRate, rate);
                    EstimatedUpdateRate = rate;
                }
            }
        }

        // A change in which sentence starts an epoch is logged as a warning; this is skipped for
        // the first set, which has no previous start message.
        if (_lastStringSet.StartMessage != stringSet.StartMessage && _lastStringSet.StartMessage != null)
        {
            Logger.LogWarning("NMEA start of set message changed from '{previous}' to '{current}'", _lastStringSet.StartMessage, stringSet.StartMessage);
        }

        if (Logger.IsEnabled(LogLevel.Trace) && _lastStringSet.MessageCount != stringSet.MessageCount)
        {
            LogNmeaSetChanged(stringSet);
        }

        // If the stored set is too far ahead in time of the new set, for example after the
        // receiver clock went back, the merged history is dropped so that stale fields do not mix
        // with the new epoch.
        if (_lastStringSet.IsTooFarAheadOf(stringSet))
        {
            Logger.LogInformation(
                "NMEA time went back from {previous:yyyy-MM-dd HH:mm:ss.ff} to {current:yyyy-MM-dd HH:mm:ss.ff}; restarting the merged NMEA set",
                _lastStringSet.TimeStamp,
                stringSet.TimeStamp);
            _lastStringSet.Clear();
        }

        // From here on the merged set is used, so sentence types missing from this epoch may still
        // be supplied by the merged history.
        _lastStringSet.Combine(stringSet);
        stringSet = _lastStringSet;

        GnssPosition? nmeaPosition;
        DateTime? time;
        // Position source priority: GGA, then RMC, then GLL, then a GNS with talker GN and a
        // latitude. Only GGA and GNS give an altitude; RMC and GLL use NaN.
        if (stringSet.Gga?.UtcTime != null)
        {
            // GGA altitude and geoid separation are converted to meters from the units given in
            // the sentence, and the GGA fix quality and correction age are copied.
            nmeaPosition =
                new GnssPosition(stringSet.Gga.UtcTime.Value, stringSet.Gga.Latitude, stringSet.Gga.Longitude, stringSet.Gga.NorthSouthIndicator, stringSet.Gga.EastWestIndicator,
                    stringSet.Gga.MslAltitudeUnits.ConvertToMeters(stringSet.Gga.MslAltitude))
                {
                    GeoidHeight = stringSet.Gga.GeoidSeparation == null ? null : stringSet.Gga.GeoidSeparationUnits.ConvertToMeters(stringSet.Gga.GeoidSeparation.Value),
                    FixQuality = stringSet.Gga.FixQuality,
                    Accuracy = new GnssPositionAccuracy(),
                    ReceiveTime = stringSet.ReceiveTime,
                    CorrectionAge = stringSet.Gga.AgeOfDiffCorr
                };
            if (stringSet.Gga.SatelitesUsed.HasValue)
            {
                nmeaPosition.SatellitesInFix = stringSet.Gga.SatelitesUsed.Value;
            }

            nmeaPosition.DifferentialReferenceStationId = stringSet.Gga.DiffRefStationId;
            time = stringSet.Gga.UtcTime;
        }
        else if (stringSet.Rmc?.UtcTime != null)
        {
            nmeaPosition = new GnssPosition(stringSet.Rmc.UtcTime.Value, stringSet.Rmc.Latitude, stringSet.Rmc.Longitude, stringSet.Rmc.NorthSouthIndicator, stringSet.Rmc.EastWestIndicator, double.NaN)
            {
                Accuracy = new GnssPositionAccuracy(),
                ReceiveTime = stringSet.ReceiveTime
            };
            time = stringSet.Rmc.UtcTime;
        }
        else if (stringSet.Gll?.UtcTime != null)
        {
            nmeaPosition = new GnssPosition(stringSet.Gll.UtcTime.Value, stringSet.Gll.Latitude, stringSet.Gll.Longitude, stringSet.Gll.NorthSouthIndicator, stringSet.Gll.EastWestIndicator, double.NaN)
            {
                Accuracy = new GnssPositionAccuracy(),
                ReceiveTime = stringSet.ReceiveTime
            };
            time = stringSet.Gll.UtcTime;
        }
        else if (stringSet.Gns.Count > 0)
        {
            // Only a combined-constellation GNS (talker GN) with a latitude can give a position.
            // If it has no UTC time, the current system time is used for the position, but the
            // time used below for LastTimeStamp stays null.
            if (stringSet.Gns.Count(s => !string.IsNullOrEmpty(s.Latitude) && s.RawString.GetComponents().Talker.SequenceEqual("GN".AsSpan())) > 0)
            {
                var gnsData = stringSet.Gns.First(s => !string.IsNullOrEmpty(s.Latitude) && s.RawString.GetComponents().Talker.SequenceEqual("GN".AsSpan()));
                var utcTime = gnsData.UtcTime ?? DateTime.UtcNow;
                nmeaPosition = new GnssPosition(utcTime, gnsData.Latitude, gnsData.Longitude, gnsData.NorthSouthIndicator, gnsData.EastWestIndicator, gnsData.AntennaAltitude ?? double.NaN)
                {
                    FixQuality = GnsModeToFix(gnsData.GpsMode),
                    Accuracy = new GnssPositionAccuracy(),
                    ReceiveTime = stringSet.ReceiveTime
                };
                if (gnsData.SatsInPosition.HasValue)
                {
                    nmeaPosition.SatellitesInFix = gnsData.SatsInPosition.Value;
                }

                time = gnsData.UtcTime;
            }
            else
            {
                time = null;
                nmeaPosition = default;
            }
        }
        else
        {
            time = null;
            nmeaPosition = default;
        }

        // Only fills LastTimeStamp if no timed sentence has set it yet, which gives
        // ProcessRawNmeaString a starting point.
        LastTimeStamp ??= time;

        var fixQualityChanged = false;

        if (nmeaPosition != null)
        {
            nmeaPosition.PositionSourceType = PositionSourceType.ExternalGnssReceiver;
            // The fix type starts at the current value and changes only if a GSA is present.
            var fixType = FixType;
            FixQuality? newFixQualityValue = null;
            // Speed from RMC is in knots; VTG runs afterwards, so when both are present the VTG
            // speed and course win.
            if (stringSet.Rmc != null)
            {
                // RMC also provides speed in knots
                nmeaPosition.Speed = new Speed {Knots = stringSet.Rmc.SpeedOverGround ?? default};
                nmeaPosition.TrueHeading = stringSet.Rmc.CourseOverGround;
            }

            if (stringSet.Vtg != null)
            {
                nmeaPosition.Speed = new Speed {KilometersPerHour = stringSet.Vtg.MetricSpeed ?? default};
                nmeaPosition.TrueHeading = stringSet.Vtg.TrueCourse;
                nmeaPosition.MagneticHeading = stringSet.Vtg.MagneticCourse;
            }

            // GSA support
            if (stringSet.Gsa.Count > 0)
            {
                // Only the first GSA of the set is used for fix type and dilution-based accuracy.
                // The GST, GBS and RRE updates that follow refine the same accuracy object.
                var gsa = stringSet.Gsa[0];
                nmeaPosition.Accuracy.UpdateFromGsa(gsa);

                nmeaPosition.FixType = stringSet.Gsa[0].FixType;
                fixType = nmeaPosition.FixType;
            }

            // GST support
            if (stringSet.Gst != null)
            {
                nmeaPosition.Accuracy.UpdateFromGst(stringSet.Gst);
            }

            // GBS support
            if (stringSet.Gbs != null)
            {
                nmeaPosition.Accuracy.UpdateFromGbs(stringSet.Gbs);
            }

            // RRE support
            if (stringSet.Rre != null)
            {
                nmeaPosition.Accuracy.UpdateFromRre(stringSet.Rre);
            }

            // satellite info
            if (stringSet.Gsa.Count > 0 || stringSet.Gsv.Count > 0)
            {
                var satInfo = new GnssSatelliteInfo(stringSet.Gsa, stringSet.Gsv);
                // The satellite count is raised to the number of satellites that GSA and GSV list
                // as used in the fix, and never lowered. For example, GGA reporting 8 and
                // satellite info listing 10 give 10.
                if (nmeaPosition.SatellitesInFix < satInfo.SatellitesInFix.Count)
                {
                    nmeaPosition.SatellitesInFix = satInfo.SatellitesInFix.Count;
                }

                SatelliteInfo = satInfo;
            }

            // Fix quality comes only from GGA, so a set without GGA leaves FixQuality unchanged.
            newFixQualityValue = null;
            if (stringSet.Gga != null)
            {
                newFixQualityValue = stringSet.Gga.FixQuality;
            }

            // A change in fix type, or a GGA fix quality that differs from the current one, counts
            // as a change. For example, FixQuality GPS followed by a GGA with RTK sets the flag.
            // The event is raised after both properties have been updated.
            fixQualityChanged = fixType != FixType || (newFixQualityValue != FixQuality && newFixQualityValue != null);

            FixType = fixType;

            if (newFixQualityValue != null)
            {
                FixQuality = (FixQuality) newFixQualityValue;
            }
        }
        else // no position data, emit satellite info so it is avaiable.
        {
            if (stringSet.Gsa.Count > 0 || stringSet.Gsv.Count > 0)
            {
                SatelliteInfo = new GnssSatelliteInfo(stringSet.Gsa, stringSet.Gsv);
            }
        }

        if (fixQualityChanged)
        {
            RaiseGnssFixQualityChanged(new GnssFixQualityChangedEventArgs(FixQuality, FixType));
        }

        return nmeaPosition;
    }

    /// <summary>
    /// Turns a finished sentence set into a position: it becomes <see cref="Position"/>, the
    /// status becomes Ready and GnssPositionReceived is raised. A set that gives no position only
    /// updates the satellite info (in ProcessStringSet).
    /// </summary>
    protected void ProcessPosition(NmeaStringSet stringSet)
    {
        // Sets without a position source return null here, so Position, Status and the position
        // event are left unchanged.
        var position = ProcessStringSet(stringSet);
        if (position is null)
        {
            return;
        }

        Position = position;
        // Status is set before the position event, so handlers already see Ready.
        Status = GnssPositionStatus.Ready;
        RaiseGnssPositionReceived(new GnssPositionReceivedEventArgs(position));
    }

    private void LogNmeaSetChanged(NmeaStringSet stringSet)
    {
        // Before and after are compared as sets of message names. For example, {GGA, RMC} becoming
        // {GGA, GSA} logs "(+ GSA) (- RMC)" followed by both full lists.
        var comparer = StringComparer.Ordinal;

        var before = new HashSet<string>(_lastStringSet.OrderedMessages, comparer);
        var after = new HashSet<string>(stringSet.OrderedMessages, comparer);
        var addedMessages = after.Except(before).ToList();
        var removedMessages = before.Except(after).ToList();
        var changeParts = new List<string>();

        if (addedMessages.Any())
        {
            changeParts.Add($"(+ {string.Join(" ", addedMessages)})");
        }

        if (removedMessages.Any())
        {
            changeParts.Add($"(- {string.Join(" ", removedMessages)})");
        }

        var changed = string.Join(" ", changeParts);
        var last = string.Join(" ", before);
        var current = string.Join(" ", after);

        Logger.LogDebug("NMEA set changed {changed}\n[OLD] {last}\n[NEW] {current}", changed, last, current);
    }

    protected virtual void ProcessUnknownNmeaData(NmeaString generic, DateTime localReceiveTime)
    {
        // Unknown sentences share the same size limit as GSA and GSV, so an unbroken stream of
        // unrecognised sentences cannot keep one set growing.
        if (CurrentNmeaStringSet.Other.Count > MaxNmeaSentenceBufferSize)
        {
            CurrentNmeaStringSet.Clear();
        }

        CurrentNmeaStringSet.AddOther(generic, localReceiveTime);
    }

    protected virtual void ProcessVtgData(NmeaStringVtg vtg, DateTime localReceiveTime)
    {
        CurrentNmeaStringSet.Add(vtg, localReceiveTime);
    }

    protected virtual void RaiseAtlasDiagnosticInfoReceived(AtlasDiagnosticInfoRecievedEventArgs args)
    {
        AtlasDiagnosticInfoReceived?.Invoke(this, args);
    }

    protected virtual void RaiseBatteryInfoReceived(BatteryInfoReceivedEventArgs args)
    {
        // LastBatteryInfo is stored before the event is raised, so handlers reading it see the new
        // value.
        LastBatteryInfo = args.BatteryInfo;
        BatteryInfoReceived?.Invoke(this, args);
    }

    protected void RaiseGgaReceived(NmeaStringGga gga, DateTime localReceiveTime)
    {
        GgaReceived?.Invoke(this, new NmeaGgaStringEventArgs(gga, localReceiveTime));
    }

    protected virtual void RaiseGnssFixQualityChanged(GnssFixQualityChangedEventArgs args)
    {
        GnssFixQualityChanged?.Invoke(this, args);
    }

    protected virtual void RaiseGnssPositionReceived(GnssPositionReceivedEventArgs args)
    {
        GnssPositionReceived?.Invoke(this, args);
    }

    protected virtual void RaiseGnssPositionStatusChanged(GnssPositionStatusChangedEventArgs args)
    {
        GnssPositionStatusChanged?.Invoke(this, args);
    }

    protected virtual void RaiseGnssSatelliteInfoReceived(GnssSatelliteInfoReceivedEventArgs args)
    {
        GnssSatelliteInfoReceived?.Invoke(this, args);
    }

    protected virtual void RaiseNmeaChecksumFailed(NmeaEventArgs args)
    {
        NmeaChecksumFailed?.Invoke(this, args);
    }

    protected virtual bool RaiseNmeaParseFailed(NmeaEventArgs args)
    {
        // The args are disposed whether or not a subscriber exists, and even if the handler
        // throws, so handlers must not keep them after returning.
        try
        {
            var handler = NmeaParseFailed;
            if (handler != null)
            {
                handler(this, args);
                return true;
            }

            return false;
        }
        finally
        {
            args.Dispose();
        }
    }

    protected virtual void RaiseNmeaReceived(NmeaEventArgs args)
    {
        NmeaReceived?.Invoke(this, args);
    }

    protected virtual void RaiseNmeaStringSetReceived(NmeaEventArgs e)
    {
        NmeaStringSetReceived?.Invoke(this, e);
    }

    private async ValueTask HandleReceivedData(GnssDataReceivedEventArgs args, CancellationToken cancellationToken)
    {
        // The args come from the Borrow call in ProcessDataReceived and are disposed here once
        // their bytes have been written to the pipe.
        using (args)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // One receive time is queued for each newline in the chunk, before the bytes reach the
            // pipe, so AdvancePast always finds the time of a line that ends in this chunk.
            Enumerable.Range(0, CountNewlines(args.Data.Span))
                .ForEach(_ => _receiveTimeQueue.Enqueue(args.ReceiveTime));

            await _rawDataPipe.Writer.WriteAsync(args.Data, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task ProcessRawNmeaFromPipe(PipeReader reader, CancellationToken cancellationToken)
    {
        try
        {
            // A cancelled read is swallowed inside the loop; the loop condition then sees the
            // cancelled token and exits. A completed result also ends the loop, after its data has
            // been processed.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var result = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                    var buffer = result.Buffer;

                    // Everything up to the returned position has been processed; a trailing
                    // partial line stays in the pipe and is read again together with the next
                    // data.
                    var lastCompletePosition = AdvancePast(buffer, result.IsCompleted);
                    reader.AdvanceTo(lastCompletePosition);

                    if (result.IsCompleted)
                    {
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other exception stops processing for the rest of the object's life, because the
            // loop is not restarted.
            Logger.LogError(ex, "An error ocurred during raw nmea processing");
            await reader.CompleteAsync(ex).ConfigureAwait(false);
        }
        finally
        {
            await reader.CompleteAsync().ConfigureAwait(false);
        }
    }

    private SequencePosition AdvancePast(in ReadOnlySequence<byte> sequence, bool isComplete)
    {
        // Each pass through the loop handles one complete line, or it decides what to do with the
        // unterminated bytes that remain.
        var reader = new SequenceReader<byte>(sequence);
        while (!reader.End)
        {
            // The newline is consumed but is not part of lineOfData. When no receive time is
            // queued, the current time is used instead.
            if (reader.TryReadTo(out ReadOnlySpan<byte> lineOfData, (byte) '\n', true))
            {
                var receiveTime = _receiveTimeQueue.TryDequeue(out var timeStamp) ? timeStamp : DateTime.UtcNow;
                ProcessLine(lineOfData, receiveTime);
                continue;
            }

            // More than MaxBufferSize bytes without a newline cannot be waited for any longer: the
            // whole read buffer is reported as a parse failure and the remainder is skipped.
            if (reader.Remaining > MaxBufferSize)
            {
                using (var args = CreateIncompleteLineArgs(sequence, message: Resources.NmeaParseFailMessage, timeStamp: DateTime.UtcNow))
                {
                    RaiseNmeaParseFailed(args);
                    reader.Advance(reader.Remaining);
                }

                continue;
            }

            // When the pipe is complete, no newline can arrive any more, so a trailing partial
            // line is dropped silently.
            if (isComplete)
            {
                reader.Advance(reader.Remaining);
                break;
            }

            // A partial line that starts with an ASCII byte, or has at most 10 bytes, is left for
            // the next read. Only a longer run that starts with a byte above 127 is treated as
            // binary data: it is reported and skipped.
            if (!reader.TryPeek(out var peekedByte)
                || peekedByte <= 127
                || reader.Remaining <= 10)
            {
                break;
            }

            using var parseFailureArgs = CreateIncompleteLineArgs(sequence);
            RaiseNmeaParseFailed(parseFailureArgs);
            reader.Advance(reader.Remaining);
            break;
        }

        return reader.Position;
    }

    protected virtual void ProcessLine(ReadOnlySpan<byte> lineOfData, DateTime receiveTime)
    {
        // The length leaves out the last byte of the line, and a line of one byte or none is
        // ignored. If the byte before that is a carriage return, it is left out as well.
        var messageLength = lineOfData.Length - 1;
        if (messageLength <= 0)
        {
            return;
        }

        if (lineOfData[messageLength - 1] == '\r')
        {
            messageLength--;
            if (messageLength <= 0)
            {
                return;
            }
        }

        // Each byte is widened to one char, so char and byte indices match; this is what later
        // lets nmeaStart slice lineOfData. The rented memory goes back to the pool at the end of
        // the method.
        using var memory = MemoryPool<char>.Shared.Rent(messageLength * 2);
        var charSpan = memory.Memory.Span;
        for (var i = 0; i < messageLength; i++)
        {
            charSpan[i] = (char) lineOfData[i];
        }

        var data = charSpan.Slice(0, messageLength);
        // U-blox M8 and newer seem to know, that the UART is more than 115200 baud, so they emit one byte of binary garbage at the beginning of
        // their boot log, which we need to ignore to avoid parse errors.
        // That's ugly, and maybe not the correct place to dump the fix, but we can't do much better anyway.
        var nmeaStart = data.IndexOf('$');
        if (nmeaStart > 0)
        {
            if (Logger.IsEnabled(LogLevel.Trace))
            {
                // The skipped bytes are logged as hyphen-separated hex pairs, for example "FF-00".
                var droppedBytes = BitConverter.ToString(lineOfData.Slice(0, nmeaStart).ToArray());
                Logger.LogTrace("Discarded {Count} garbage byte(s) before NMEA sentence: {Bytes}", nmeaStart, droppedBytes);
            }

            data = data.Slice(nmeaStart);
        }

        try
        {
            // Sentences without a talker ID are passed on without a checksum check. All other
            // sentences need a valid checksum, or they are reported through NmeaChecksumFailed
            // only and go no further.
            if (NmeaString.IsNmeaString(data, out var isMissingTalkerId))
            {
                var rawNmeaString = new RawNmeaString(data.ToString());
                if (!isMissingTalkerId && !NmeaString.HasValidChecksum(data))
                {
                    using var checksumFailedargs = new NmeaEventArgs(rawNmeaString, null, null);
                    RaiseNmeaChecksumFailed(checksumFailedargs);

                    return;
                }

                ProcessRawNmeaString(rawNmeaString, receiveTime);
                return;
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to process line: {nmea}", data.ToString());
        }

        // This point is reached only when the text is not a recognisable NMEA sentence or checking
        // it threw. Status becomes NoData and the raw bytes are reported as a parse failure.
        Status = GnssPositionStatus.NoData;

        using var args = CreateIncompleteLineArgs(lineOfData.Slice(0, messageLength));
        RaiseNmeaParseFailed(args);
    }

    internal static int CountNewlines(Span<byte> data)
    {
        // Counts only line feed bytes, for example "a\r\nb\n" gives 2; this must match the
        // delimiter AdvancePast splits on.
        var count = 0;
        foreach (var b in data)
        {
            if (b == '\n')
            {
                count++;
            }
        }
        return count;
    }

    internal static NmeaEventArgs CreateIncompleteLineArgs(ReadOnlySequence<byte> buffer, string? message = null, DateTime? timeStamp = null)
    {

        // A rented block can be larger than requested, so the actual byte count is passed to the
        // args together with the memory.
        var memory = MemoryPool<byte>.Shared.Rent((int) buffer.Length);
        buffer.CopyTo(memory.Memory.Span);
        return new NmeaEventArgs(memory, (int) buffer.Length, message, timeStamp);
    }

    internal static NmeaEventArgs CreateIncompleteLineArgs(ReadOnlySpan<byte> buffer, string? message = null, DateTime? timeStamp = null)
    {
        // Span overload of the method above: it copies the bytes into pooled memory and passes the
        // true length for the same reason.
        var memory = MemoryPool<byte>.Shared.Rent(buffer.Length);
        buffer.CopyTo(memory.Memory.Span);
        return new NmeaEventArgs(memory, buffer.Length, message, timeStamp);
    }
}
