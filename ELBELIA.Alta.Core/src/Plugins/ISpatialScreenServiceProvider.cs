/*
 * Feeds the spatial screen, and Initialize hands it the screen's view model. It lists spatial
 * attributes and returns a ranked provider result for one attribute, or null. It raises
 * InvalidateSpatialAttributes when its attribute list should be read again.
 */
using ELBELIA.Alta.Spatial;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace ELBELIA.Alta.Plugins
{
    public interface ISpatialScreenServiceProvider : IDisposable
    {
        Task<IEnumerable<SpatialAttribute>> GetSpatialAttributes();
        Task<SpatialProviderResult?> GetRankedSpatialProvider(SpatialAttribute spatialAttribute);
        event EventHandler<AsyncEventArgs>? InvalidateSpatialAttributes;
        void Initialize(ISpatialScreenViewModel viewModel);
    }
}
