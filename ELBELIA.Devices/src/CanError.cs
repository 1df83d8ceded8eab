namespace ELBELIA.Devices
{
    /// <summary>
    /// Error codes reported by CAN controller/MCU
    /// </summary>
    public enum CanError
    {
        /// <summary>
        /// The response for a command did not arrive within a specific period of time.
        /// </summary>
        ReadTimeout,
        /// <summary>
        /// A request to send a response to a command timed out.
        /// </summary>
        WriteTimeout,
        /// <summary>
        /// The CAN packet was invalid.
        /// </summary>
        InvalidPacket,
        /// <summary>
        /// A unknown error has occured.
        /// </summary>
        Unknown,
        /// <summary>
        /// Unable to communicate over port.
        /// </summary>
        PortError,
        /// <summary>
        /// Serial disconnect and reconnect are reported alongside CAN errors so listeners can track
        /// the link state through the same channel.
        /// </summary>
        SerialDisconnect,
        SerialReconnect
    }
}
