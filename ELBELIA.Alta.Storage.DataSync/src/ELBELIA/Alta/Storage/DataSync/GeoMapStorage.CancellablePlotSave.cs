/*
 * Saves a batch of plots in one transaction and commits only after every plot has been written.
 * Each plot is matched to a stored record by an id built from its range and row. A plot with a
 * matching record updates it, and any other plot is inserted as a new record built through the
 * template.
 */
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
            // The caller's sequence is read once, before the transaction starts.
            List<Alta.Map.Plot> enumeratedPlots = plots.ToList();

            // The transaction gets the caller's token, which is checked between plots
            // through t; a cancellation there throws and the plots already written
            // are not committed.
            await DoInTransaction(async t =>
            {
                foreach (var plot in enumeratedPlots)
                {
                    t.ThrowIfCancellationRequested();
                    // Range and row alone choose the record, so a plot sharing them with a stored
                    // record updates that record.
                    string id = MirusTemplate.GetPlotRecordId(plot.Key.PlotRange, plot.Key.PlotRow);
                    Record? record = await this.LookupAsync<Record>(id).ConfigureAwait(false);
                    
                    if (record != null)
                    {
                        // The stored record is combined with the plot's values through the
                        // template, and the result is written back.
                        await Update(await record.Update(plot, Template).ConfigureAwait(false)).ConfigureAwait(false);
                    }
                    else
                    {
                        await Insert(await plot.ToRecord(Template).ConfigureAwait(false)).ConfigureAwait(false);
                    }
                }

                // This is reached only after the loop finishes without a cancellation.
                return TransactionCompletionBehavior.Commit;
            }, cancellationToken).ConfigureAwait(false);
        }

        #endregion
        #region Private Methods

        #endregion
    }

}
