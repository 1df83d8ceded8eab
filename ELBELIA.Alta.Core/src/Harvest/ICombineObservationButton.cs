using System.Collections.Generic;
using System.Threading.Tasks;

using ELBELIA.Alta.Map;

using DorneBex.Mvvm;

namespace ELBELIA.Alta.Harvest
{
    /// <summary>
    /// An interface that represents a combine observation button.
    /// </summary>
    public interface ICombineObservationButton
    {
        /// <summary>
        /// Whether there are custom traits.
        /// </summary>
        bool HasCustomTraits { get; }

        /// <summary>
        /// Whether there are post harvest traits.
        /// </summary>
        bool HasPostHarvestTraits { get; }

        /// <summary>
        /// Whether there are pre harvest traits.
        /// </summary>
        bool HasPreHarvestTraits { get; }

        /// <summary>
        /// Shows the observation dialog.
        /// </summary>
        /// <returns>The task.</returns>
        Task<IScreenChangeMessage> ShowDialog();

        /// <summary>
        /// Shows the observation dialog with the given plots.
        /// </summary>
        /// <param name="plots">The plots to use in the observation.</param>
        /// <param name="collectionTime">When traits are being collected.</param>
        /// <returns>The task.</returns>
        Task<IScreenChangeMessage> ShowDialog(IList<PlotPosition> plots, TraitCollectionTime collectionTime);
    }
}
