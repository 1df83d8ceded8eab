namespace ELBELIA.Devices.Commands
{
    /// <summary>
    /// Outcome of waiting for a command handler signal; Abort and Success both end the wait loop.
    /// </summary>
    public enum CommandHandlerWaitResult
    {
        /// <summary>
        /// Not predicted so stop loop
        /// </summary>
        Abort,
        /// <summary>
        /// Signal not received
        /// </summary>
        NoSignal,
        /// <summary>
        /// Ack received, but predicts a done later
        /// </summary>
        Retry,

        /// <summary>
        /// All like done
        /// </summary>
        Success,
        /// <summary>
        /// Finished, but at least one step reported an error.
        /// </summary>
        CompletedWithErrors
    }
}
