using ELBELIA.Devices;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

// The field-region look-up of GeoMapStorage.CancellablePlotSave.cs, kept out of the build: nothing calls it, and
// GetFieldRegions (GeoMapStorage.PlotSearchAndFieldRegions.cs) does its work.
namespace ELBELIA.Alta.Storage.DataSync
{
    public partial class GeoMapStorage
    {
        #region Geo Private Methods

        /// <summary>
        /// Gets the field regions in the storage.
        /// </summary>
        /// <param name="mapPath">The map path</param>
        /// <param name="regionWidth">The width of each region.</param>
        /// <param name="regionLength">The length of each region.</param>
        /// <param name="rowsPerPlot">The number of rows per plot.</param>
        /// <returns>A <see cref="Task{TResult}"/> which will retrieve the list of field regions.</returns>
        private async Task<IReadOnlyList<Gnss.FieldRegion>?> GetFieldRegionsAsync(string mapPath, double regionWidth, double regionLength, int rowsPerPlot)
        {
            try
            {
                // The settings are only loaded here and the result is unused; a failure to load
                // them is logged and yields null rather than an empty list.
                await GetMapSettingsAsync(mapPath).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError("The field regions could not be generated using preferred sizes: {Message}", ex.Message);
                return null;
            }

            var regions = new List<Gnss.FieldRegion>();
            IAsyncEnumerable<Gnss.FieldRegion> fieldRegions = EnumerableStorage.Select(r => DataSyncExtensions.ToFieldRegion(r, rowsPerPlot, _logger))
                .Where(Gnss.FieldRegion.IsValid!);

            await foreach (Gnss.FieldRegion r in fieldRegions)
            {
                // Distinct regions keep the order they were first seen; the linear Contains makes
                // this quadratic in the number of records.
                if (regions.Contains(r))
                {
                    continue;
                }
                regions.Add(r);
            }

            return regions;
        }
        #endregion
    }
}
