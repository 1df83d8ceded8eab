using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    /// <summary>
    /// Represents a <see cref="ReceiverCommand" /> to configure a GPGSA sentence setting.
    /// </summary>
    /// <seealso cref="ReceiverCommand" />
    public class GsaCommand : JascCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GsaCommand" /> class.
        /// </summary>
        /// <param name="logger">The <see cref="ILogger"/> instance to use for writing log messages.</param>
        public GsaCommand(ILogger<GsaCommand> logger) : base(HemisphereNmeaSentences.Gsa, logger)
        {
        }
    }
}
