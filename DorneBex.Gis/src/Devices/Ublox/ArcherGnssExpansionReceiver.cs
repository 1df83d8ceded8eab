/*
 * Represents an F9P-class u-blox receiver sold as an expansion unit. It differs from the base
 * u-blox receiver in two ways: it skips detection on Bluetooth serial links, and it registers its
 * own fixed list of configuration pages.
 */
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core.IO;
using DorneBex.Gis.Devices.Configurations;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox;

public class ArcherGnssExpansionReceiver : UbloxReceiver
{
    public const string DisplayName = "Archer 4 GNSS Expansion";

    public ArcherGnssExpansionReceiver(ILoggerFactory loggerFactory, ISocketProvider socketProvider)
        : base(UbloxReceiverType.F9P, loggerFactory, socketProvider)
    {
    }

    public override string ReceiverName => DisplayName;

    public override Task<DetectionResult> Detect(IGnssDataProvider dataProvider, CancellationToken? cancellationToken = null)
    {
        // A Bluetooth serial provider gets NoData without anything being sent, so only other
        // provider kinds reach the base u-blox probe.
        if (dataProvider is ISerialGnssDataProvider { IsBluetooth: true })
        {
            return  Task.FromResult(DetectionResult.NoData);
        }

        return base.Detect(dataProvider, cancellationToken);
    }

    /// <summary>
    /// Registers seven receiver settings in a fixed sequence, then lets the NTRIP controller add
    /// its own settings to this receiver.
    /// </summary>
    protected override void RegisterConfigurations()
    {
        this.Register(new UpdateRateConfiguration(LoggerFactory));
        this.Register(new NmeaPrecisionConfiguration(LoggerFactory));
        this.Register(new ElevationMaskAngleConfiguration(LoggerFactory));
        this.Register(new CorrectionSourceConfiguration(LoggerFactory));
        this.Register(new SbasConfiguration(LoggerFactory));
        this.Register(new SbasSettingsConfiguration(LoggerFactory));
        this.Register(new UbloxReceiverResetConfiguration(LoggerFactory));
        NtripController.RegisterReceiverConfigurations(this);
    }
}
