/*
 * Carries the collector piece before and after a change of current piece, plus a flag, false by
 * default, that marks a location change.
 */
namespace ELBELIA.Alta.Navigation
{
    public class CurrentCollectorPieceChangedEventArgs : AsyncEventArgs
    {
        public CurrentCollectorPieceChangedEventArgs( ICollectorPiece previous, ICollectorPiece current, bool isLocationChange = false )
        {
            Previous = previous;
            Current = current;
            IsLocationChange = isLocationChange;
        }

        public ICollectorPiece Current { get; }
        public bool IsLocationChange { get; }
        public ICollectorPiece Previous { get; }
    }
}
