/*
 * Builds an unsaved plot data record for one plot key, always linking it to the plot's own record
 * and optionally adding a repetitive date and the plot's polygon. The plot record is found by an
 * id derived from range and row. If it is absent, an active plot is saved first and the lookup is
 * repeated. Trait definitions come from the template, the geometry comes from the field region
 * that contains the plot, and the record id comes from the plot key plus the repetitive id.
 */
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

namespace ELBELIA.Alta.Storage.DataSync
{
	/// <summary>
	///		Data storage for geo map data.
	/// </summary>
	public partial class GeoMapStorage : SynchronizableDataStorage, ICloudMapStorage, IGeoMapStorage, IMapStorage, IIdentifierStorage, ITraitStorage, ICollectionStorage, IDisposable, IMapSettingStore
	{
		
		#region Private class methods ------------------------------------------------------------------
        
		/// <summary>
		///		Create plot data record.
		///	</summary>
		private async Task<Record> CreatePlotDataRecord(PlotKey plotKey, DateTime? repetitiveId)
		{
			var plotRecordId = MirusTemplate.GetPlotRecordId(plotKey.PlotRange, plotKey.PlotRow);
			var plotRecord = await LookupAsync<Record>(plotRecordId).ConfigureAwait(false);

			// A missing plot record is created here, so the link trait below always has a target
			// record.
			if (plotRecord == null)
			{
				await SavePlot(new ELBELIA.Alta.Map.Plot(plotKey) {
					Status = PlotStatus.Active
				}).ConfigureAwait(false);
				plotRecord = await LookupAsync<Record>(plotRecordId).ConfigureAwait(false);
			}
			
			// Reached only if the plot record is still absent after the save and second lookup;
			// the link cannot be built without it.
			if (plotRecord == null)
			{
				throw new InvalidOperationException("Plot record must be created before plot data record");
			}
			
			var fieldRegions = await GetFieldRegions().ConfigureAwait(false);
			// The first region containing the plot wins; if no region contains it, plotGeometry
			// stays null and no polygon trait is added.
			var fieldRegion = fieldRegions.FirstOrDefault(fieldRegion => fieldRegion.ContainsPlot(plotKey.PlotRange, plotKey.PlotRow));
			var plotGeometry = fieldRegion?.GetSpatialPlot( new PlotPosition(
				plotKey.PlotRange,
				plotKey.PlotRow
			))?.Geometry;
			// Keyed by record type trait, so each trait can be added once; a second Add with the
			// same key would throw.
			var plotDataTraitValues = new Dictionary<RecordTypeTrait, TraitDataBase>();
			var plotDataToPlotLinkRecordTypeTrait = await Template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.PlotDataToPlotLink).ConfigureAwait(false);
			var plotDataToPlotLinkTrait = await Template.GetTemplateTrait(MirusTemplate.TemplateTrait.PlotDataLink).ConfigureAwait(false);
			
			plotDataTraitValues.Add(plotDataToPlotLinkRecordTypeTrait, new LinkTraitData(plotDataToPlotLinkTrait, plotRecord, id: null));
			
			if (repetitiveId != null)
			{
				var repetitiveIdRecordTypeTrait = await Template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.RepetitiveId).ConfigureAwait(false);
				var repetitiveIdTrait = await Template.GetTemplateTrait(MirusTemplate.TemplateTrait.RepetitiveId).ConfigureAwait(false);
				
				// The DateTime is converted to a DateTimeOffset to fill the single-element value
				// array.
				plotDataTraitValues.Add(repetitiveIdRecordTypeTrait, new DateTimeTraitData(repetitiveIdTrait, null, new DateTimeOffset[] { repetitiveId.Value }));
			}
			
			if (plotGeometry != null)
			{
				// Only the first ring of the spatial plot is written; any further rings are left
				// out of the GeoJSON polygon.
				var geoJsonPolygon = _geoJsonWriter.Write(new Polygon(new LinearRing(
					plotGeometry.Rings.First().Select(point => point.ToCoordinate()).ToArray()
				)));
				var plotGeometryValue = new GeospatialValue(geoJsonPolygon, null, null, null, null, null);
				var geoSpatialPlotTraitRecordTypeTrait = await Template.GetTemplateRecordTypeTrait(MirusTemplate.TemplateRecordTypeTrait.PlotPolygon).ConfigureAwait(false);
				var plotPolygonTrait = await Template.GetTemplateTrait(MirusTemplate.TemplateTrait.PlotPolygon).ConfigureAwait(false);
				
				plotDataTraitValues.Add(geoSpatialPlotTraitRecordTypeTrait, new GeoSpatialTraitData(plotPolygonTrait, plotGeometryValue, null, null));
			}
			
			// A null repetitiveId maps to RepetitiveId.None; a date is cast to RepetitiveId before
			// the id is built.
			var plotDataId = MirusTemplate.GetPlotDataRecordId(plotKey, repetitiveId is { } day ? (RepetitiveId)day : RepetitiveId.None);
			var plotDataRecordType = await Template.GetTemplateRecordType(MirusTemplate.TemplateRecordType.PlotData).ConfigureAwait(false);
			return new Record(plotDataId, plotDataRecordType, plotDataTraitValues, null, plotDataId, null, null);
		}
		
		#endregion Private class methods
		
	}
}
