using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    /// <summary>
    /// Represents a <see cref="ReceiverCommand" /> to configure a GPGNS sentence setting.
    /// </summary>
    /// <seealso cref="ReceiverCommand" />
    public class GnsCommand : JascCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GnsCommand" /> class.
        /// </summary>
        /// <param name="logger">The <see cref="ILogger"/> instance to use for writing log messages.</param>
        public GnsCommand(ILogger<GnsCommand> logger) : base(HemisphereNmeaSentences.Gns, logger)
        { }
    }
}
