using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;

namespace DorneBex.Gis.Ntrip
{
    /// <summary>
    /// Represents a configuration parameter that allows selection of the RTK protocol to use in correction communications
    /// based on user input.
    /// </summary>
    /// <remarks>Use this parameter to enable users to choose between different message protocols for RTK
    /// communications. The available protocols are defined by the RtkProtocol enumeration. This
    /// parameter is typically used in scenarios where configuration of communication settings is required, such as in
    /// GNSS or network applications.</remarks>
    public class RtkProtocolParameter : EnumPickListConfigurationParameter<RtkProtocol>
    {
        public RtkProtocolParameter(ReceiverConfiguration parent) : base(parent)
        {
        }

        /// <summary>
        /// Gets the currently selected RTK protocol, or null if no protocol is selected.
        /// </summary>
        public RtkProtocol? SelectedRtkProtocol => SelectedItem?.Item as RtkProtocol?;

        /// <summary>
        /// Unknown enum values have no display text and come back as null.
        /// </summary>
        protected override string GetDisplayValue(RtkProtocol type)
        {
            return type switch
            {
                RtkProtocol.Ntrip => "NTRIP",
                RtkProtocol.DirectIp => Resources.DirectIp,
                _ => null
            };
        }
    }
}
