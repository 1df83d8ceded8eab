using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    /// <summary>
    /// Represents a <see cref="ReceiverCommand" /> to configure a GPGLL sentence setting.
    /// </summary>
    /// <seealso cref="ReceiverCommand" />
    public class GllCommand : JascCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GllCommand" /> class.
        /// </summary>
        /// <param name="logger">The <see cref="ILogger"/> instance to use for writing log messages.</param>
        public GllCommand(ILogger<GllCommand> logger) : base(HemisphereNmeaSentences.Gll, logger)
        {
        }
    }
}
