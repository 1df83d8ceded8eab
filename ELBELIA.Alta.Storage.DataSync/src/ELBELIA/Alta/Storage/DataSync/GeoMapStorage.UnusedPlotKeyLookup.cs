using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.IO;
using ELBELIA.Devices;
using ELBELIA.Alta.Cloud;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using NetTopologySuite.Geometries;

// The plot-key lookups of GeoMapStorage.PlotDataRecord.cs, kept out of the build: nothing calls them, and
// FindPlotsByStringIdentifier (GeoMapStorage.PlotSearchAndFieldRegions.cs) does their work.
namespace ELBELIA.Alta.Storage.DataSync
{
	public partial class GeoMapStorage
	{
		#region IGeoMapStorage Members -------------------------------------------------------------
		
		/// <summary>
		///		Get the identifiers of plots in the plot list of a geo map.
		/// </summary>
		/// <param name="identifierName">
		///		A <see cref="string"/> containing the field identifier name or "__name" for the plot name.
		/// </param>
		/// <param name="filterValue">
		///		An optional <see cref="string"/> containing text to filter plots by.
		/// </param>
		/// <param name="comparison">
		///		A <see cref="StringFilterComparison"/> to apply to filtering.
		/// </param>
		public async Task<IReadOnlyList<PlotKey>> GetPlotKeysAsync(string identifierName, string? filterValue, StringFilterComparison comparison)
		{
			var identifierTrait = await Template.GetTemplateTrait(identifierName).ConfigureAwait(false);
			var plotRecordTypeTrait = await Template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.Plot).ConfigureAwait(false);
			// Plot records are found by an ordinal prefix match on the partition key, so any
			// partition whose name starts with the plot record type is included.
			var plotRecords = await LookupAllInMatchingPartitionsAsync<Record>(partitionKey => partitionKey.StartsWith(MirusTemplate.TemplateRecordType.Plot, StringComparison.Ordinal)).ConfigureAwait(false);
			
			var filteredRecords = plotRecords
				.Where(record => {
					// With no filter value, every plot record is kept, including those without a
					// value for the identifier.
					if (filterValue == null)
					{
						return true;
					}
					else
					{
						var value = record.GetStringValue(plotRecordTypeTrait, identifierTrait);
						
						// Once a filter is given, records lacking the identifier value never
						// match, whatever the comparison.
						if (value == null)
						{
							return false;
						}
						
						// The stored value is trimmed and compared ignoring case, while the filter
						// value is used as given; " Plot1 " equals "plot1", but a filter of "
						// plot1" does not match.
						return comparison switch
						{
							StringFilterComparison.IsExactly => string.Equals(value.Trim(), filterValue, StringComparison.OrdinalIgnoreCase),
							StringFilterComparison.StartsWith => value.Trim().StartsWith(filterValue, StringComparison.OrdinalIgnoreCase),
							StringFilterComparison.EndsWith => value.Trim().EndsWith(filterValue, StringComparison.OrdinalIgnoreCase),
							StringFilterComparison.Contains => value.Trim().Contains(filterValue, StringComparison.OrdinalIgnoreCase),
							_ => throw new ArgumentOutOfRangeException()
						};
					}
				})
				.OrderBy(record => record.Id, StringComparer.OrdinalIgnoreCase)
				.ToList();
			var plotKeys = filteredRecords
				.Select(plotRecord => MirusTemplate.ParsePlotRecordId(plotRecord.Id))
				.ToList();
			
			return plotKeys;
		}
		
		#endregion IGeoMapStorage Members

		#region IMapStorage & IIdentifierStorage & ITraitStorage & ICollectionStorage Members ---------

		/// <summary>
		///		Get the identifiers of plots in the plot list of a map.
		/// </summary>
		/// <param name="identifierName">
		///		A <see cref="string"/> containing the field identifier name or "__name" for the plot name.
		/// </param>
		/// <param name="filterValue">
		///		An optional <see cref="string"/> containing text to filter plots by.
		/// </param>
		/// <param name="comparison">
		///		A <see cref="StringFilterComparison"/> to apply to filtering.
		/// </param>
		public ValueTask<IReadOnlyList<PlotKey>> GetPlotKeys(string identifierName, string? filterValue, StringFilterComparison comparison) =>
			new ValueTask<IReadOnlyList<PlotKey>>(GetPlotKeysAsync(identifierName, filterValue, comparison));

		#endregion IMapStorage & IIdentifierStorage & ITraitStorage & ICollectionStorage Members
	}
}
