using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    /// <summary>
    /// Represents a <see cref="ReceiverCommand" /> to configure a GPVTG sentence setting.
    /// </summary>
    /// <seealso cref="ReceiverCommand" />
    public class VtgCommand : JascCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VtgCommand" /> class.
        /// </summary>
        /// <param name="logger">The <see cref="ILogger"/> instance to use for writing log messages.</param>
        public VtgCommand(ILogger<VtgCommand> logger) : base(HemisphereNmeaSentences.Vtg, logger)
        {
        }
    }
}
