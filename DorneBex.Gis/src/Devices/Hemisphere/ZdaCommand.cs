using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    /// <summary>
    /// Represents a <see cref="ReceiverCommand" /> to configure a GPZDA sentence setting.
    /// </summary>
    /// <seealso cref="ReceiverCommand" />
    public class ZdaCommand : JascCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ZdaCommand" /> class.
        /// </summary>
        /// <param name="logger">The <see cref="ILogger"/> instance to use for writing log messages.</param>
        public ZdaCommand(ILogger<ZdaCommand> logger) : base(HemisphereNmeaSentences.Zda, logger)
        {
        }
    }
}
