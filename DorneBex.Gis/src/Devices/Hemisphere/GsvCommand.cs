using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    /// <summary>
    /// Represents a <see cref="ReceiverCommand" /> to configure a GPGSV sentence setting.
    /// </summary>
    /// <seealso cref="ReceiverCommand" />
    public class GsvCommand : JascCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GsvCommand" /> class.
        /// </summary>
        /// <param name="logger">The <see cref="ILogger"/> instance to use for writing log messages.</param>
        public GsvCommand(ILogger<GsvCommand> logger) : base(HemisphereNmeaSentences.Gsv, logger)
        {
        }
    }
}
