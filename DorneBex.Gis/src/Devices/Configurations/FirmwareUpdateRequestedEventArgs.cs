namespace DorneBex.Gis.Devices.Configurations
{
    /// <summary>
    /// Immutable payload that carries the file passed to RequestUpdate to the UpdateRequested
    /// handlers.
    /// </summary>
    public class FirmwareUpdateRequestedEventArgs
    {
        #region Constructors

        public FirmwareUpdateRequestedEventArgs(string file) {
            File = file;
        }

        #endregion Constructors

        #region Properties

        public string File { get; }

        #endregion
    }
}
