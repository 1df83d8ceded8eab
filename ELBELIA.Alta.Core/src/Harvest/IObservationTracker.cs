using System;
using System.Collections.Generic;

using ELBELIA.Alta.Map;

namespace ELBELIA.Alta.Harvest
{
    /// <summary>
    /// An interface that represents an observation tracker.
    /// </summary>
    public interface IObservationTracker : IDisposable
    {
        /// <summary>
        /// Gets the pre harvest list.
        /// </summary>
        /// <returns>The pre harvest list.</returns>
        IList<PlotPosition> GetPreHarvestPositions();

        /// <summary>
        /// Gets the post harvest list and resets them for calls pertaining to the pre harvest list.
        /// </summary>
        /// <returns>The post harvest list.</returns>
        IList<PlotPosition> PopPostHarvestPositions();

        /// <summary>
        /// Reset the lists.
        /// </summary>
        void Reset();
    }
}
