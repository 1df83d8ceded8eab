/*
 * An NMEA receiver whose detection succeeds once the device answers a JT command with a
 * four-second timeout, trying at most twice. OnPreviewDataReceived returns false for every data
 * preview.
 */
using System.Threading.Tasks;
using DorneBex.Core.IO;
using DorneBex.Gis.Devices.Hemisphere;
using DorneBex.Gis.Devices.Hemisphere.JSI;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Geode;

public class HemisphereReceiverSlim : NmeaGnssReceiver
{
    public HemisphereReceiverSlim(ILoggerFactory loggerFactory) : base(loggerFactory) { }

    protected HemisphereReceiverSlim(ILoggerFactory loggerFactory, INmeaProcessor nmeaProcessor, ISocketProvider socketProvider)
        : base(loggerFactory, nmeaProcessor, socketProvider) { }

    protected override async Task OnDetectionStart(IGnssDataProvider dataProvider)
    {
        await base.OnDetectionStart(dataProvider);

        // Command-based detection runs only after the base detection start has finished.
        await TryDetect(2);
    }

    protected override bool OnPreviewDataReceived(GnssDataReceivedEventArgs e) => false;

    private async Task TryDetect(int maxAttempts = 2)
    {
        var currentAttempt = 1;

        while (currentAttempt <= maxAttempts)
        {
            // A new command object is built for each attempt, so no state from a failed attempt
            // carries over.
            var command = new JtCommand(LoggerFactory.CreateLogger<JtCommand>())
            {
                Timeout = TimeSpan.FromMilliseconds(4000),
            };
            var success = await this.SendCommandWithSilentFailure(command);

            if (success)
            {
                // The flag is set before the signal so that anything woken by the signal sees a
                // successful detection. If every attempt fails, the loop ends without setting the
                // flag or signalling.
                DetectionSuccessful = true;
                SignalDetectionResponseReceived();
                return;
            }

            currentAttempt++;
        }
    }
}
