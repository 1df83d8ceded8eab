/*
 * Adds to the single-provider contract the enabled providers and a lookup that resolves an
 * attribute straight to a spatial provider, which may be null.
 */
using ELBELIA.Alta.Spatial;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins
{
    public interface ISpatialScreenServices : ISpatialScreenServiceProvider, IDisposable
    {
        Task<ISpatialProvider?> GetSpatialProvider(SpatialAttribute spatialAttribute);
        IEnumerable<ISpatialScreenServiceProvider> EnabledServices { get; }
    }
}
