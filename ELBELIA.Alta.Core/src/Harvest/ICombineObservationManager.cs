namespace ELBELIA.Alta.Harvest
{
    /// <summary>
    /// An interface that represents a combine observation manager.
    /// </summary>
    public interface ICombineObservationManager
    {
        /// <summary>
        /// The combine observation button.
        /// </summary>
        ICombineObservationButton CombineObservationButton { get; set; }

        /// <summary>
        /// Whether automatic observation popup's are enabled.
        /// </summary>
        bool IsAutomaticObservationPopupEnabled { get; set; }

        /// <summary>
        /// The observation tracker.
        /// </summary>
        IObservationTracker ObservationTracker { get; set; }
    }
}
