/*
 * Configures a receiver of type F20 named "Valo" by registering its set of configuration pages. A
 * single NMEA configuration manager bound to UART1 is shared by the sentence and update-rate
 * configurations, so both act on the same output port. The reset configuration also targets UART1,
 * and NTRIP configurations are registered last.
 */
using DorneBex.Core.IO;
using DorneBex.Gis.Devices.Configurations;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox;

public class ValoReceiver(ILoggerFactory loggerFactory, ISocketProvider socketProvider) : UbloxReceiver(UbloxReceiverType.F20, loggerFactory, socketProvider)
{
    public override string ReceiverName => "Valo";

    protected override void RegisterConfigurations()
    {
        var nmeaManager = new UbloxNmeaConfigurationManager(UbloxMsgOutPort.Uart1, LoggerFactory);
        this.Register(new NmeaSentenceConfiguration(nmeaManager));
        // Uses the Spire update-rate configuration, tied to the shared NMEA manager, rather than
        // UpdateRateConfiguration.
        this.Register(new SpireUpdateRateConfiguration(nmeaManager, LoggerFactory.CreateLogger<SpireUpdateRateConfiguration>()));
        this.Register(new NmeaPrecisionConfiguration(LoggerFactory));
        this.Register(new ElevationMaskAngleConfiguration(LoggerFactory));
        this.Register(new CorrectionSourceConfiguration(LoggerFactory));
        this.Register(new SbasConfiguration(LoggerFactory));
        this.Register(new SbasSettingsConfiguration(LoggerFactory));
        this.Register(new ValoResetConfiguration(UbloxMsgOutPort.Uart1, LoggerFactory));

        NtripController.RegisterReceiverConfigurations(this);
    }
}
