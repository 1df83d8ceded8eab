/*
 * Builds and saves filler plot records for a four-row map layout. Every even 1-based row in every
 * range becomes a Filler plot, and odd rows get no record. Progress is split into 30% for building
 * the list in memory and 70% for saving it inside one storage transaction, and both phases check
 * for cancellation at regular intervals.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Mvvm;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.ViewModels.Maps
{
	public static class FourRowGenerationViewModel
	{
		public static async Task GeneratePlotRecords(FourRowSetup setup, IProgressNotifier progressNotifier)
		{
			var mapInfo = setup.MapInfo;
			// Counts every grid cell, e.g. 10 ranges by 6 rows gives 60; used only for build-phase
			// progress.
			var totalPlots = mapInfo.MapSize.RangesDeep * mapInfo.MapSize.RowsWide;
			// Integer division equals the number of even rows: 6 rows gives 3, and 5 rows gives 2
			// (rows 2 and 4).
			var fillerPlotsPerRange = mapInfo.MapSize.RowsWide / 2;
			var fillerPlotsTotal = mapInfo.MapSize.RangesDeep * fillerPlotsPerRange;

			var currentPlotIndex = 0;
			
			var progressSplitter = new ProgressSplitter(progressNotifier);
			var plotGenerateProgress = progressSplitter.Split(0.3);
			var plotSaveProgress = progressSplitter.Split(0.7);
			// Updates about every 1% of cells, and Max keeps the modulus at least 1 for grids
			// under 100 cells.
			var plotGenerateUpdateThreshold = Math.Max(1, totalPlots / 100);
			
			var fillerPlots = new List<Plot>();
			for (int range = 0; range < mapInfo.MapSize.RangesDeep; range++)
			{
				var rangeIndex = range + 1; // 1-indexed
				for (int row = 0; row < mapInfo.MapSize.RowsWide; row++)
				{
					var rowIndex = row + 1; // 1-indexed;
					if (rowIndex % 2 == 0) // even row
					{
						fillerPlots.Add(new Plot(rangeIndex, rowIndex)
						{
							Status = PlotStatus.Filler
						});
					}

					// update our progress occasionally
					currentPlotIndex++;
					if (currentPlotIndex % plotGenerateUpdateThreshold == 0)
					{
						plotGenerateProgress.CancellationToken.ThrowIfCancellationRequested();
						plotGenerateProgress.UpdateProgress(Progress.FromRatio(currentPlotIndex, totalPlots));
					}
				}

				// Checks cancellation after each range, even between threshold hits.
				plotGenerateProgress.CancellationToken.ThrowIfCancellationRequested();
			}
			plotGenerateProgress.UpdateProgress(Progress.Complete);

			plotSaveProgress.UpdateStatus(Properties.Resource.FourRowGenerationViewModel_Saving_plots___);
			var plotSaveThreshold = Math.Max(1, fillerPlotsTotal / 100);
			// All saves run in one transaction tied to the save-phase token.
			await setup.MapStorage.DoInTransaction(async (t) =>
				{
					var currentPlotIndex = 0;
					foreach (var p in fillerPlots)
					{
						await setup.MapStorage.SavePlot(p);

						currentPlotIndex++;
						if (currentPlotIndex % plotSaveThreshold == 0)
						{
							// Cancellation is checked through the transaction argument, only at
							// threshold points.
							t.ThrowIfCancellationRequested();
							plotSaveProgress.UpdateProgress(Progress.FromRatio(currentPlotIndex, fillerPlotsTotal));
						}
					}
				},
				plotSaveProgress.CancellationToken);
			plotSaveProgress.UpdateProgress(Progress.Complete);
		}
	}
}
