namespace ELBELIA.Devices
{
    /// <summary>
    /// Command type to send.
    /// </summary>
    public enum CanCommandType
    {
        /// <summary>
        /// Normal command expecting a reply.
        /// </summary>
        Normal = 0,

        /// <summary>
        /// Send a command without expecting a reply.
        /// </summary>
        NoReply = 1,

        /// <summary>
        /// Send a command while bypassing checks.
        /// </summary>
        NoRestrict = 2
    }
}
