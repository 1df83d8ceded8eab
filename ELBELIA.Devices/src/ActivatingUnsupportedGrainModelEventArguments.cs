namespace ELBELIA.Devices
{
    /// <summary>
    /// Small wrapper class to pass grain model information when an unsupported instrument is connected.
    /// </summary>
    public class ActivatingUnsupportedGrainModelEventArguments : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ActivatingUnsupportedGrainModelEventArguments"/> class.
        /// </summary>
        /// <param name="unsupportedGrainTypeInformation">The unsupported grain type information that was detected from device.</param>
        public ActivatingUnsupportedGrainModelEventArguments(GrainTypeInformation unsupportedGrainTypeInformation)
        {
            // Stored as given with no null check. Handlers receive exactly the information
            // detected from the instrument.
            UnsupportedGrainTypeInformation = unsupportedGrainTypeInformation;
        }

        /// <summary>
        /// Gets the unsupported grain type information.
        /// </summary>
        /// <value>The unsupported grain type information.</value>
        public GrainTypeInformation UnsupportedGrainTypeInformation
        {
            get;
        }
    }
}
