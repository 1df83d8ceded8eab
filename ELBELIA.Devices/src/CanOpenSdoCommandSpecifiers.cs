namespace ELBELIA.Devices
{
    /// <summary>
    /// The first byte of any SDO command.
    /// </summary>
    public enum CanOpenSdoCommandSpecifiers
    {
        /// <summary>
        /// The marajority of write requests packet first byte.
        /// </summary>
        WriteRequest = 35,
        /// <summary>
        /// The majority of read request packets first byte.
        /// </summary>
        ReadRequest = 64,
        /// <summary>
        /// A successful response to a write request has a first byte of 96.
        /// </summary>
        WriteSuccessResponse = 96,
        /// <summary>
        /// A transaction error
        /// </summary>
        TransferAbortError = 128,
        /// <summary>
        /// A response for a read request has a first value of 67.
        /// </summary>
        ReadResponse = 67
    }
}
