/*
 * Progress data for a sub-cycle. It adds the current and completed sub-cycle counts to the base
 * data of observer, cycle counts and flush flag.
 */
namespace ELBELIA.Devices
{
    public class SubCycleEventArgs : CollectionEventArgs
    {
        /// <summary>
        /// Shorter form for a cycle that is not a flush cycle; it passes false for the flush flag.
        /// </summary>
        public SubCycleEventArgs(int observer, int currentCycle, int completedCycles, int currentSubCycle, int completedSubCycles)
            : this(observer, currentCycle, completedCycles, false, currentSubCycle, completedSubCycles)
        {
        }

        public SubCycleEventArgs(int observer, int currentCycle, int completedCycles, bool flushCycle, int currentSubCycle, int completedSubCycles)
            : base(observer, currentCycle, completedCycles, flushCycle)
        {
            CurrentSubCycle = currentSubCycle;
            CompletedSubCycles = completedSubCycles;
        }

        public int CompletedSubCycles { get; }

        public int CurrentSubCycle { get; }
    }
}
