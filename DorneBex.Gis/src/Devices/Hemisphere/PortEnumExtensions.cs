using DorneBex.Gis.Devices;
using DorneBex.Gis.Nmea;

namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// Enum for Port A and U, dynamically configured based on connection
/// </summary>
public static class PortEnumExtensions
{
    /// <summary>
    /// Translates the port to the other port if the port is the same as the connected port
    /// </summary>
    /// <param name="port">The port to translate</param>
    /// <param name="connectedPort">The port that is connected</param>
    /// <returns>String (portx or other) representing the port to use</returns>
    public static string GetOtherPortString(this Port port, Port? connectedPort)
    {
        // Port U is never turned into "OTHER", and with no connected port the real port name is
        // used.
        if (connectedPort != null && port != connectedPort && connectedPort != Port.PORTU && port != Port.PORTU)
        {
            return "OTHER";
        }
        else
        {
            return port.ToString();
        }
    }

    /// <summary>
    /// Check if the JSHOW response is from the selected port
    /// </summary>
    /// <param name="hemisphere">The Hemisphere receiver</param>
    /// <param name="reply">the JSHOW response</param>
    /// <param name="selectedPort">The SELECTED port</param>
    /// <returns>True if the response belongs to the selected port</returns>
    public static bool IsJshowDataFromSelectedPort(this HemisphereReceiver hemisphere, JshowResponse reply, string selectedPort)
    {
        // Gps only messages on port U via serial won't have a port specified
        // Ensure command is for selected port here to avoid even returning them to be parsed later
        return hemisphere.IsConfiguringConnectedPort ? reply.Data.Count <= 2 : reply.Data.Count > 2 && reply.Data[2] == selectedPort;
    }

    /// <summary>
    /// Static list of all ports (PORTA and PORTU)
    /// </summary>
    public static List<Port> PortList = Enum.GetValues(typeof(Port)).Cast<Port>().ToList();
}
