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

namespace ELBELIA.Alta.Storage.DataSync
{
    /// <summary>
    /// Represents a data synchronizable storage of geospatial map data.
    /// </summary>
    public partial class GeoMapStorage : SynchronizableDataStorage, Cloud.ICloudMapStorage, Gnss.IGeoMapStorage, Map.IMapStorage, Map.IIdentifierStorage,
        Map.ITraitStorage, Map.ICollectionStorage, IDisposable, IMapSettingStore, ISynchronizableDataStorage, IDataStorage, ITemplateStorage, ITransactionalStorage
    {
        #region Public Methods

        /// <inheritdoc/>
        public async Task SaveAsync(IEnumerable<Alta.Map.Plot> plots, CancellationToken cancellationToken)
        {
            // The plots are enumerated once, before the transaction starts, so a lazy or one-shot
            // sequence is not re-run inside it and any failure while enumerating happens before
            // the store is touched.
            List<Alta.Map.Plot> enumeratedPlots = plots.ToList();

            // The transaction gets CancellationToken.None, so the caller's token is checked only
            // between plots through t; a cancellation there throws and the plots already written
            // are not committed.
            await DoInTransaction(async t =>
            {
                foreach (var p in enumeratedPlots)
                {
                    t.ThrowIfCancellationRequested();
                    // The record id depends only on range and row, so two plots with the same
                    // range and row in one call share a record, and the later one is applied as an
                    // update to it.
                    string id = MirusTemplate.GetPlotRecordId(p.Key.PlotRange, p.Key.PlotRow);
                    Record? record = await this.LookupAsync<Record>(id).ConfigureAwait(false);
                    
                    if (record != null)
                    {
                        await Update(await record.Update(p, Template).ConfigureAwait(false)).ConfigureAwait(false);
                    }
                    else
                    {
                        await Insert(await p.ToRecord(Template).ConfigureAwait(false)).ConfigureAwait(false);
                    }
                }

                // Reached only when every plot was saved without an exception.
                return TransactionCompletionBehavior.Commit;
            }, CancellationToken.None).ConfigureAwait(false);
        }

        #endregion
        #region Private Methods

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
        #endregion
    }

}
