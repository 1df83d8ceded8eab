/*
 * Base for u-blox receivers that verifies the detected model, keeps command replies away from NMEA
 * parsing, and reports which correction source is active. Detection polls the receiver version and
 * fails on a type mismatch; on success, the subclass registers its configurations once. The active
 * source follows fix quality: RTK fixes map to RTCM3, DGPS maps to the source last inferred from
 * satellite info, and anything else maps to none. Both fix-quality changes and inferred-source
 * changes raise ActiveCorrectionSourceChanged.
 */
using DorneBex.Core.IO;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Hemisphere;
using DorneBex.Gis.Nmea;
using DorneBex.Gis.Positioning;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox;

public abstract class UbloxReceiver : GnssReceiver, ICorrectedReceiver, ICaptureDataStreamHost
{
    /// <summary>
    /// Reset at the start of each detection and set only after the version reply matches
    /// ReceiverType. OnDetectionCompleted returns this value.
    /// </summary>
    private bool _detectionSuccessful;
    /// <summary>
    /// Holds the last correction type inferred from satellite info. It becomes the active source
    /// only while FixQuality is DGPS.
    /// </summary>
    private CorrectionSourceType _satelliteCorrectionSource;

    protected UbloxReceiver(
        UbloxReceiverType receiverType,
        ILoggerFactory loggerFactory,
        ISocketProvider socketProvider)
    : base(
        loggerFactory,
        new NmeaProcessor(loggerFactory.CreateLogger<NmeaProcessor>()),
        socketProvider
    )
    {
        ReceiverType = receiverType;

        // Both handlers are removed again in Dispose and DisposeAsync.
        GnssSatelliteInfoReceived += OnGnssSatelliteInfoReceived;
        GnssFixQualityChanged += OnGnssFixQualityChanged;
    }

    public event EventHandler? ActiveCorrectionSourceChanged;

    public event EventHandler? PreferredCorrectionChanged;

    public event EventHandler? RequestedCorrectionSourceChanged;

    public CorrectionSourceType ActiveCorrectionSource => GetActiveCorrectionSource();

    public CaptureDataStream? CaptureDataStream { get; set; }

    public CorrectionOption PreferredCorrection => CorrectionOption.Unknown;

    public UbloxReceiverType ReceiverType { get; }

    public CorrectionSourceType RequestedCorrectionSource => CorrectionSourceType.ALL;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            GnssSatelliteInfoReceived -= OnGnssSatelliteInfoReceived;
            GnssFixQualityChanged -= OnGnssFixQualityChanged;
            // The NmeaProcessor passed to the base constructor is created by this class's
            // constructor, so this class disposes it.
            NmeaProcessor.TryDispose();
        }
        base.Dispose(disposing);
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        if (disposing)
        {
            GnssSatelliteInfoReceived -= OnGnssSatelliteInfoReceived;
            GnssFixQualityChanged -= OnGnssFixQualityChanged;
            await NmeaProcessor.TryDisposeAsync();
        }
        await base.DisposeAsync(disposing);
    }

    private CorrectionSourceType GetActiveCorrectionSource()
    {
        return FixQuality switch
        {
            FixQuality.DGPS => _satelliteCorrectionSource,
            FixQuality.RTKFloat or FixQuality.RTK => CorrectionSourceType.RTCM3,
            _ => CorrectionSourceType.None
        };
    }

    protected override void HandleReplyData(GnssDataReceivedEventArgs e)
    {
        // Disposed when the method returns, on both the early return and the pass-through path.
        using var args = new ReceiverReplyArgs(e.Borrow());

        // attempt to fulfill a reply to a deferred command
        CommandList.HandleReply(args);

        if (args.Handled)
        {
            // don't write the reply to the listener, because it will mess up the nmea processor
            return;
        }

        base.HandleReplyData(e);
    }

    protected override void OnDataProviderChanged(IGnssDataProvider? previous, IGnssDataProvider? value)
    {
        base.OnDataProviderChanged(previous, value);
        // Keeps the NTRIP controller on the same data provider as the receiver.
        NtripController.UpdateDataProvider(value);
    }

    protected override Task<bool> OnDetectionCompleted()
    {
        if (_detectionSuccessful)
        {
            Logger.LogInformation("u-blox receiver {ReceiverType} detected.", ReceiverType);
            // Registers configurations only when none exist yet, so a repeated detection does not
            // register them twice.
            if (Configurations == null || TotalConfigurations == 0)
            {
                RegisterConfigurations();
            }
        }
        return Task.FromResult(_detectionSuccessful);
    }

    protected override async Task OnDetectionStart(IGnssDataProvider dataProvider)
    {
        _detectionSuccessful = false;

        var monVerCommand = new PollReceiverVersionCommand(LoggerFactory.CreateLogger<PollReceiverVersionCommand>());
        await this.SendCommandWithRetry(monVerCommand).ConfigureAwait(false);
        // On a mismatch, the exception leaves _detectionSuccessful false and
        // SignalDetectionResponseReceived is never called.
        if (monVerCommand.ReceiverType != ReceiverType)
        {
            throw new InvalidOperationException($"Expected u-blox receiver type {ReceiverType}, but found {monVerCommand.ReceiverType}.");
        }
        _detectionSuccessful = true;

        SignalDetectionResponseReceived();
    }

    private void OnGnssFixQualityChanged(object? sender, GnssFixQualityChangedEventArgs e)
    {
        RaiseActiveCorrectionSourceChanged();
    }

    /// <summary>
    /// Scans for the first QZSS satellite with signal ID 4 (SLAS), or the first GPS satellite with
    /// ID 33 or higher and signal ID 1 (SBAS), and stops at the first match. With no match, the
    /// result is None. The event is raised only when the result differs from the stored value.
    /// </summary>
    private void OnGnssSatelliteInfoReceived(object? sender, GnssSatelliteInfoReceivedEventArgs e)
    {
        var gnssSatelliteInfo = e.GnssSatelliteInfo;

        var correctionSourceType = CorrectionSourceType.None;
        foreach (var satellite in gnssSatelliteInfo.Satellites)
        {
            // A null UsedInFix counts as not used. Unused satellites are skipped except under a
            // DGPS fix, where every satellite is checked.
            if (!satellite.UsedInFix ?? true)
            {
                if (FixQuality != FixQuality.DGPS)
                {
                    continue;
                }
            }
            if (satellite.Gsid == GnssSystemId.QZSS)
            {
                if (satellite.SignalId == 4)
                {
                    // see SLAS signal ID values.
                    correctionSourceType = CorrectionSourceType.SLAS;
                    break;
                }
            }

            if (satellite.Gsid == GnssSystemId.GPS && satellite.Id >= 33)
            {
                if (satellite.SignalId == 1)
                {
                    // see SBAS signal ID values.
                    correctionSourceType = CorrectionSourceType.SBAS;
                    break;
                }
            }
        }

        if (_satelliteCorrectionSource != correctionSourceType)
        {
            _satelliteCorrectionSource = correctionSourceType;
            RaiseActiveCorrectionSourceChanged();
        }
    }

    protected override bool OnPreviewDataReceived(GnssDataReceivedEventArgs e)
    {
        return false;
    }

    private void RaiseActiveCorrectionSourceChanged()
    {
        ActiveCorrectionSourceChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RaisePreferredCorrectionChanged()
    {
        PreferredCorrectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseRequestedCorrectionSourceChanged()
    {
        RequestedCorrectionSourceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Called from OnDetectionCompleted after a successful detection, when no configurations exist
    /// yet.
    /// </summary>
    protected abstract void RegisterConfigurations();
}
