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
        /// The name the VCG commands use for <see cref="NoReply"/> (unsolicited-message handlers).
        /// </summary>
        Handler = NoReply,

        /// <summary>
        /// Send a command while bypassing checks.
        /// </summary>
        NoRestrict = 2
    }
}
