using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    /// <summary>
    /// Represents a <see cref="ReceiverCommand" /> to configure a GPGGA sentence setting.
    /// </summary>
    /// <seealso cref="ReceiverCommand" />
    public class GgaCommand : JascCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GgaCommand" /> class.
        /// </summary>
        /// <param name="logger">The <see cref="ILogger"/> instance to use for writing log messages.</param>
        public GgaCommand(ILogger<GgaCommand> logger) : base(HemisphereNmeaSentences.Gga, logger)
        {
        }
    }
}
