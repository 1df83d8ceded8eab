using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    /// <summary>
    /// Represents a <see cref="ReceiverCommand" /> to configure a GPGBS sentence setting.
    /// </summary>
    /// <seealso cref="ReceiverCommand" />
    public class GbsCommand : JascCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GbsCommand" /> class.
        /// </summary>
        /// <param name="logger">The <see cref="ILogger"/> instance to use for writing log messages.</param>
        public GbsCommand(ILogger<GbsCommand> logger) : base(HemisphereNmeaSentences.Gbs, logger)
        {
        }
    }
}
