using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    /// <summary>
    /// Represents a <see cref="ReceiverCommand" /> to configure a GPRMC sentence setting.
    /// </summary>
    /// <seealso cref="ReceiverCommand" />
    public class RmcCommand : JascCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RmcCommand" /> class.
        /// </summary>
        /// <param name="logger">The <see cref="ILogger"/> instance to use for writing log messages.</param>
        public RmcCommand(ILogger<RmcCommand> logger) : base(HemisphereNmeaSentences.Rmc, logger)
        {
        }
    }
}
