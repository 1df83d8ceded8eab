/*
 * Writes plot-by-plot maps from map storage into Excel worksheets: a heat map of one trait's
 * values, or a yield map with its settings block. Each map is a grid with display range numbers
 * down both sides and display row numbers across the top and bottom. Both exports go through
 * AddMap, which walks physical plot positions from the top-left given by GetPhysicalTopLeft and
 * runs a per-cell callback that loads a value, writes it rounded to three significant figures and
 * may colour it. Map and sub-map info are loaded once and cached in fields that every export on
 * the instance shares. Progress is raised as the grid is filled, ending at 100 after the last
 * cell.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core.Units;
using OfficeOpenXml;
using MediaColor = System.Windows.Media.Color;

namespace ELBELIA.Alta.Map.Excel
{
	/// <summary>
	/// File-based exports open or create the workbook, replace the worksheet named for the trait or
	/// for yield, fill it and save only at the end, so a cancellation or failure part-way leaves
	/// the file as it was.
	/// </summary>
	public class ExcelMapExporter : IExcelMapExporter
	{
		/// <summary>
		/// Result of a worksheet heat-map export. Min and Max are in display units and are NaN when
		/// no bounds were given and no plot had a value. LegendLocation stays default when no
		/// legend was drawn.
		/// </summary>
		public class HeatMapData
		{
			public WorksheetAddress LegendLocation { get; set; }
			public WorksheetAddress MapInfoLocation { get; set; }
			public WorksheetAddress MapLocation { get; set; }
			public double Max { get; set; }
			public double Min { get; set; }
		}

		/// <summary>
		/// Passed to GetColors and the colour dictionary. In the legend it decides between
		/// single-value labels and "from - to" labels.
		/// </summary>
		private readonly bool _interpolate;
		private readonly SigFigFormatter _sigFigFormatter;
		private readonly IMapStorage _storage;
		private readonly SubMapIdentifier _subMapIdentifier;
		private readonly Units _units;
		/// <summary>
		/// Null until GetMapInfo first loads it; the sub-map field below is cached the same way by
		/// GetSubMapInfo.
		/// </summary>
		private MapInfo _mapInfo;
		private SubMapInfo _subMapInfo;

		static ExcelMapExporter()
		{
			// Registers the code-page encodings process-wide before any instance is built, so
			// legacy code-page encodings can be looked up by the code that runs later.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		/// <summary>
		/// A null or empty subMapIdentifier exports the whole map; otherwise only the sub-map's
		/// ranges and rows are exported.
		/// </summary>
		public ExcelMapExporter(IMapStorage storage, Units units, SubMapIdentifier subMapIdentifier = null,
		                        bool interpolateColors = false)
		{
			_storage = storage;
			_subMapIdentifier = subMapIdentifier;
			_units = units;
			_sigFigFormatter = new SigFigFormatter(_units);
			_interpolate = interpolateColors;
		}

		/// <summary>
		/// The first call reads from storage, and later calls return the cached object. A null
		/// result is not cached, so storage is read again on the next call.
		/// </summary>
		public async ValueTask<MapInfo> GetMapInfo() => _mapInfo ??= await _storage.GetMapInfo();

		public async ValueTask<SubMapInfo> GetSubMapInfo()
		{
			if (_subMapInfo != null) return _subMapInfo;
			// With no identifier there is no sub-map, and callers treat null as "use the whole
			// map".
			if (string.IsNullOrEmpty(_subMapIdentifier)) return null;

			_subMapInfo = await _storage.GetSubMapInfo(_subMapIdentifier);
			return _subMapInfo;
		}

		/// <summary>
		/// Raised synchronously on the exporting thread through OnProgressChanged, carrying a
		/// percentage and no user state.
		/// </summary>
		public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

		public Task ExportHeatMap(string filename, Trait trait, double min, double max,
		                          DevicePropertyUnits units, RepetitiveId repetitiveId)
		{
			return ExportHeatMap(filename, trait, min, max, units, repetitiveId, CancellationToken.None);
		}

		public async Task ExportHeatMap(string filename, Trait trait, double min, double max,
		                                DevicePropertyUnits units,
		                                RepetitiveId repetitiveId, CancellationToken token)
		{
			// Checked before the package is created, so a cancelled export never touches the file.
			token.ThrowIfCancellationRequested();
			var pkg = new ExcelPackage(new FileInfo(filename));
			await ExportHeatMap(pkg, trait, min, max, units, repetitiveId, token);
			
			// Saving happens only after the whole sheet is filled. Any exception or cancellation
			// thrown by the await above skips it.
			pkg.Save();
		}

		public Task<HeatMapData> ExportHeatMap(IWorksheet worksheet, Trait trait, double minRaw,
		                                       double maxRaw,
		                                       DevicePropertyUnits units, RepetitiveId repetitiveId)
		{
			return ExportHeatMap(worksheet, trait, minRaw, maxRaw, units, repetitiveId, CancellationToken.None);
		}

		/// <summary>
		/// Converts the raw bounds to display units for colouring. If either raw bound is NaN, no
		/// colours or legend are produced, and the observed minimum and maximum of the plotted
		/// values are tracked and reported instead. For example, plot values 3.2, 5.0 and 4.1 with
		/// NaN bounds give Min 3.2 and Max 5.0.
		/// </summary>
		public async Task<HeatMapData> ExportHeatMap(IWorksheet worksheet, Trait trait, double minRaw,
		                                             double maxRaw,
		                                             DevicePropertyUnits units, RepetitiveId repetitiveId,
		                                             CancellationToken token)
		{
			double min = DevicePropertyFormatter.GetConvertedValueInDisplayUnits(units, minRaw);
			double max = DevicePropertyFormatter.GetConvertedValueInDisplayUnits(units, maxRaw);

			
			HeatMapColorProvider.ColorDictionary colors = null;
			var hasLegend = false;
			// The test uses the raw values. The converted ones were computed above regardless, and
			// are only used when both raw bounds are real numbers.
			if (!double.IsNaN(minRaw) && !double.IsNaN(maxRaw))
			{
				colors = HeatMapColorProvider.ToColorDictionary(GetColors(min, max, _interpolate),
				                                                _interpolate);
				hasLegend = true;
			}
			else
			{
				// Sentinel start values: the first plotted value is always below MaxValue and
				// above MinValue, so it replaces both. If they survive the callback, no plot had
				// data.
				min = double.MaxValue;
				max = double.MinValue;
			}

			// The grid starts at row 4, column 4 so it clears the map-info block in A1:B3. Labels
			// sit in row 4 and column 4, and plot cells begin at row 5, column 5.
			WorksheetAddress mapLocation = await AddMap(worksheet, startingRow: 4, startingColumn: 4,
			                                            new Func<ICellRange, PlotPosition, int, int, Task>(async (cell,
				                                             physical, _, _) =>
				                                             {
					                                             // Checked for each plot, so cancellation stops the
					                                             // export between storage reads rather than only at
					                                             // the start.
					                                             token.ThrowIfCancellationRequested();


					                                             PlotKey plotKey = new PlotKey(physical);
					                                             TraitDataKey traitKey = new TraitDataKey(
						                                             trait.Name, repetitiveId, plotKey);
					                                             TraitData td =
						                                             await _storage.GetPlotData(traitKey);
					                                             // Plots with no record, or with neither value set,
					                                             // stay blank and do not affect the tracked minimum
					                                             // and maximum.
					                                             if (td == null || !td.DecimalValue.HasValue && !td.NumericValue.HasValue)
					                                             {
						                                             return;
					                                             }

					                                             // DecimalValue wins when both are present. Either
					                                             // one is widened to double before conversion.
					                                             double val = Convert.ToDouble(td.DecimalValue ??
						                                                                           td.NumericValue);

					                                             // Converted to the same display units as min and
					                                             // max, so the colour lookup and the tracked range
					                                             // compare like with like.
					                                             val =
						                                             DevicePropertyFormatter
						                                             .GetConvertedValueInDisplayUnits(units, val);

					                                             // The written value is rounded by SigFigFormatter,
					                                             // but the colour lookup and the min/max tracking
					                                             // below use the unrounded value.
					                                             cell.SetValue(_sigFigFormatter.Convert(val))
					                                                 .SetAlignment(ContentAlignment
						                                                               .MiddleCenter);
					                                             if (colors != null)
					                                             {
						                                             // Text colour is derived from the chosen background
						                                             // colour by GetTextColor.
						                                             MediaColor color = colors[val];
						                                             cell.SetBackground(color.ToDrawingColor())
						                                                 .SetFontColor(
							                                                 HeatMapColorProvider.GetTextColor(color)
							                                                       .ToDrawingColor());
					                                             }
					                                             else
					                                             {
						                                             // Runs only when no colour range was given. The
						                                             // captured min and max locals are updated in place,
						                                             // and AddMap awaits cells one at a time, so these
						                                             // updates happen in sequence.
						                                             if (val < min)
						                                             {
							                                             min = val;
						                                             }

						                                             if (val > max)
						                                             {
							                                             max = val;
						                                             }
					                                             }
				                                             }));


			// The settings block starts below the map-info block in its first column, headed by
			// the trait's display name in bold with a top border.
			WorksheetAddress mapInfoLoc =
				AddMapInfo(worksheet, await GetMapInfo(), await GetMapSize());
			WorksheetAddress range = worksheet.Cells[mapInfoLoc.NextRow + 1, mapInfoLoc.BottomLeft.Column]
			                                  .SetValue(
				                                  string.Format(Alta.Properties.Resource.ExcelMapExporter_ExportHeatMap__0__Settings,
				                                                trait.DisplayName), isBold: true, hasTopBorder:true).Range;

			// Each of the Minimum and Maximum rows holds a label, its value in the next column and
			// the unit text in the column after that.
			range = worksheet.Cells[range.NextRow, range.From.Column].SetValue("Minimum").Range;
			object minVal;
			// MaxValue still here means no plot had data while tracking. The cell is left empty
			// and NaN is reported, so callers can tell that nothing was found.
			if (double.MaxValue.Equals(min))
			{
				minVal = null;
				min = double.NaN;
			}
			else
			{
				minVal = _sigFigFormatter.Convert(min);
			}

			worksheet.Cells[range.BottomRight.Row, range.NextColumn].SetValue(minVal);
			// The unit text follows the exporter's unit system, English or Metric, picked from the
			// DevicePropertyUnits pair.
			worksheet.Cells[range.BottomRight.Row, range.NextColumn + 1].SetValue(
				_units == Units.English ? units.EnglishUnit.ToShortString() : units.MetricUnit.ToShortString());


			// Placed on the row after Minimum, because range still refers to the Minimum label
			// cell.
			worksheet.Cells[range.NextRow, range.From.Column].SetValue("Maximum");

			object maxVal;
			if (double.MinValue.Equals(max))
			{
				maxVal = null;
				max = double.NaN;
			}
			else
			{
				maxVal = _sigFigFormatter.Convert(max);
			}
			
			worksheet.Cells[range.NextRow, range.NextColumn].SetValue(maxVal);
			worksheet.Cells[range.NextRow, range.NextColumn + 1].SetValue(
				_units == Units.English ? units.EnglishUnit.ToShortString() : units.MetricUnit.ToShortString());


			WorksheetAddress legendLoc = default;
			// A legend needs real input bounds that differ. Equal bounds span no range to divide
			// into colour bands.
			if (hasLegend && Math.Abs(min - max) > double.Epsilon)
			{
				// Placed two rows below the Maximum row, leaving one blank row, in the settings
				// block's first column.
				legendLoc = AddHeatMapLegend(worksheet, new CellLocation(range.NextRow + 2, range.BottomLeft.Column),
				                             min, max);
			}

			return new HeatMapData
			{
				Min = min,
				Max = max,
				LegendLocation = legendLoc,
				MapInfoLocation = mapInfoLoc,
				MapLocation = mapLocation
			};
		}

		public async Task ExportYieldMap(string filename, YieldSettings settings, CancellationToken token)
		{
			var pkg = new ExcelPackage(new FileInfo(filename));
			await ExportYieldMap(pkg, settings, token);
			pkg.Save();
		}

		public Task ExportYieldMap(string filename, YieldSettings settings)
		{
			return ExportYieldMap(filename, settings, CancellationToken.None);
		}

		public Task ExportYieldMap(IWorksheet worksheet, YieldSettings settings)
		{
			return ExportYieldMap(worksheet, settings, CancellationToken.None);
		}

		/// <summary>
		/// Fills the map-info block, the yield unit beside it, the settings block, a legend and
		/// then the map. Colours come from the configured minimum and maximum yield rather than
		/// from the data.
		/// </summary>
		public async Task ExportYieldMap(IWorksheet worksheet, YieldSettings settings, CancellationToken token)
		{
			WorksheetAddress addr = AddMapInfo(worksheet, await GetMapInfo(), await GetMapSize());
			// Written on the info block's last row, one column past its right edge, with the
			// unit's long name in the column after that.
			worksheet.Cells[addr.BottomRight.Row, addr.NextColumn + 1]
			         .SetValue(Alta.Properties.Resource.YieldUnits, isBold: true);
			string yieldUnitLabel;
			Unit unit;
			// English yields depend on the forage flag, while metric always uses the single metric
			// yield unit.
			if (_units == Units.English)
			{
				unit = settings.IsForageYield
					       ? YieldSettings.ForageEnglishYieldUnits.EnglishUnit
					       : YieldSettings.EnglishYieldUnits.EnglishUnit;
				yieldUnitLabel = unit.ToLongString();
			}
			else
			{
				unit = YieldSettings.MetricYieldUnits.MetricUnit;
				yieldUnitLabel = unit.ToLongString();
			}

			worksheet.Cells[addr.BottomRight.Row, addr.NextColumn + 2].SetValue(yieldUnitLabel);
			// Starts two rows below the info block, in column A.
			int row = addr.BottomLeft.Row + 2;
			WorksheetAddress range =
				worksheet.Cells[row, 1].SetValue(Alta.Properties.Resource.YieldSettings, isBold: true, hasTopBorder: true).Range;

			// Each SetValue returns the written range, and its NextRow is the row for the next
			// setting. This chains bulk density, moisture, plot width, plot depth, maximum and
			// minimum yield onto consecutive rows.
			int bulkDensityRow = range.NextRow;
			worksheet.Cells[bulkDensityRow, 1].SetValue(Alta.Properties.Resource.StandardBulkDensity);
			double standardBulkDensity = _sigFigFormatter.Convert(settings.GetStandardBulkDensity(_units));
			worksheet.Cells[bulkDensityRow, 2].SetValue(standardBulkDensity);
			int moistureRow = worksheet.Cells[bulkDensityRow, 3].SetValue(
				                 _units == Units.English
					                 ? YieldSettings.BulkDensityUnits.EnglishUnit.ToShortString()
					                 : YieldSettings.BulkDensityUnits.MetricUnit.ToShortString()).Range.NextRow;

			worksheet.Cells[moistureRow, 1].SetValue(Alta.Properties.Resource.StandardMoisture);
			// Moisture is written as stored, without significant-figure rounding and without a
			// unit cell.
			int plotWidthRow = worksheet.Cells[moistureRow, 2].SetValue(settings.StandardMoisture).Range.NextRow;

			worksheet.Cells[plotWidthRow, 1].SetValue(Alta.Properties.Resource.PlotWidth);
			worksheet.Cells[plotWidthRow, 2].SetValue(_sigFigFormatter.Convert(settings.GetPlotWidth(_units)));
			int plotDepthRow = worksheet.Cells[plotWidthRow, 3].SetValue(
				                   _units == Units.English
					                   ? YieldSettings.PlotDimensionsUnits.EnglishUnit.ToShortString()
					                   : YieldSettings.PlotDimensionsUnits.MetricUnit.ToShortString()).Range
			                   .NextRow;

			worksheet.Cells[plotDepthRow, 1].SetValue(Alta.Properties.Resource.PlotDepth);
			worksheet.Cells[plotDepthRow, 2].SetValue(_sigFigFormatter.Convert(settings.GetPlotDepth(_units)));
			int maximumYieldRow = worksheet.Cells[plotDepthRow, 3].SetValue(
				                   _units == Units.English
					                   ? YieldSettings.PlotDimensionsUnits.EnglishUnit.ToShortString()
					                   : YieldSettings.PlotDimensionsUnits.MetricUnit.ToShortString()).Range
			                   .NextRow;

			// Both are in the exporter's unit system. The legend gets them converted through
			// GetYieldUnits, and the map cells get them as they are here.
			double maximumYield = settings.GetMaximumYield(_units);
			double minimumYield = settings.GetMinimumYield(_units);
			
			worksheet.Cells[maximumYieldRow, 1].SetValue(Alta.Properties.Resource.MaximumYield);
			worksheet.Cells[maximumYieldRow, 2].SetValue(_sigFigFormatter.Convert(maximumYield));
			int minimumYieldRow = worksheet.Cells[maximumYieldRow, 3].SetValue(unit.ToShortString()).Range.NextRow;

			worksheet.Cells[minimumYieldRow, 1].SetValue(Alta.Properties.Resource.MinimumYield);
			worksheet.Cells[minimumYieldRow, 2].SetValue(_sigFigFormatter.Convert(minimumYield));
			int settingsEndRow = worksheet.Cells[minimumYieldRow, 3].SetValue(unit.ToShortString()).Range.NextRow;

			DevicePropertyUnits units = GetYieldUnits(_units, settings);
			double minimumYieldInDisplayUnits = DevicePropertyFormatter.GetConvertedValueInDisplayUnits(units, minimumYield);
			double maximumYieldInDisplayUnits =
				DevicePropertyFormatter.GetConvertedValueInDisplayUnits(units, maximumYield);

			token.ThrowIfCancellationRequested();
			// The legend starts one blank row after the minimum-yield row, in column A.
			AddHeatMapLegend(worksheet, new CellLocation(settingsEndRow + 1, 1), minimumYieldInDisplayUnits, maximumYieldInDisplayUnits);

			// Reported before the grid, so AddMap's label passes continue the count upward from
			// 10.
			NotifyProgress(10);
			token.ThrowIfCancellationRequested();
			await AddYieldMap(worksheet, startingRow: 4, startingColumn: 4, settings,
			                  _units, minimumYield, maximumYield, token);
		}

		/// <summary>
		/// Picks how many colour bands to use between min and max, then builds them. Starting from
		/// the default count, it lowers the count while each band would span under 0.1, and never
		/// goes below 1. For integer inputs with a span under 1 per band, it uses one band per
		/// unit, so 2 to 7 gives 5. If bands would span over 20, it raises the count until the span
		/// is at most 30 or the maximum count is reached.
		/// </summary>
		public static SortedDictionary<double, MediaColor> GetColors(object minNumber, object maxNumber,
		                                                             bool interpolate = false)
		{
			var integer = false;
			// Only the boxed type of minNumber is checked. The callers in this class pass doubles,
			// so for them integer stays false.
			if (minNumber is int || minNumber is short || minNumber is long) integer = true;

			double min = Convert.ToDouble(minNumber);
			double max = Convert.ToDouble(maxNumber);
			var numRanges = HeatMapColorProvider.DEFAULT_COLOR_RANGES;
			double increment = HeatMapColorProvider.GetIncrement(min, max, numRanges);

			if (increment < 0.1)
			{
				while (HeatMapColorProvider.GetIncrement(min, max, numRanges) < 0.1)
				{
					numRanges--;
					if (numRanges == 1) break;
				}
			}

			// The tests here and below use the increment computed from the default count, not one
			// recomputed after the loop above.
			if (increment < 1.0 && integer)
			{
				numRanges = (int)(max - min);
			}

			if (increment > 20)
			{
				while (HeatMapColorProvider.GetIncrement(min, max, numRanges) > 30)
				{
					numRanges++;

					if (numRanges >= HeatMapColorProvider.MAX_COLOR_RANGES) break;
				}
			}

			return HeatMapColorProvider.CreateColors(min, max, numRanges);
		}

		/// <summary>
		/// Sub-map bounds are inclusive at both ends. A sub-map from range 3 to range 7 is 5 ranges
		/// deep, and the same applies to rows.
		/// </summary>
		public static MapSize GetMapSize(MapInfo mapInfo, SubMapInfo subMapInfo)
		{
			if (subMapInfo != null)
			{
				// NOTE: add one so that map size just picks up first and last ranges/rows
				int ranges = subMapInfo.EndPlotPosition.Range - subMapInfo.StartPlotPosition.Range + 1;
				int rows = subMapInfo.EndPlotPosition.Row - subMapInfo.StartPlotPosition.Row + 1;

				return new MapSize(ranges, rows);
			}

			return mapInfo.MapSize;
		}

		/// <summary>
		/// The grid's top-left plot is the highest physical range and the lowest row. For the whole
		/// map that is (RangesDeep, 1). A sub-map starting at range 3 and 5 ranges deep gives range
		/// 7 and the sub-map's start row.
		/// </summary>
		public static PlotPosition GetPhysicalTopLeft(MapInfo mapInfo, SubMapInfo subMapInfo)
		{
			MapSize mapSize = GetMapSize(mapInfo, subMapInfo);
			if (subMapInfo != null)
			{
				// NOTE: subtract one from physical value because mapSize is inclusive
				return new PlotPosition(subMapInfo.StartPlotPosition.Range + mapSize.RangesDeep - 1,
				                        subMapInfo.StartPlotPosition.Row);
			}

			return new PlotPosition(mapSize.RangesDeep, 1);
		}

		/// <summary>
		/// With a package, any worksheet of the same name is deleted and a new one added, so
		/// re-exporting replaces the sheet and keeps the others. Without a package, a standalone
		/// worksheet is made by name.
		/// </summary>
		private static IWorksheet GetWorksheet(string sheetname, ExcelPackage pkg)
		{
			if (pkg != null)
			{
				if (pkg.Workbook.Worksheets.Count > 0)
				{
					ExcelWorksheet existing1 = pkg.Workbook.Worksheets[sheetname];
					if (existing1 != null)
					{
						pkg.Workbook.Worksheets.Delete(existing1);
					}
				}

				pkg.Workbook.Worksheets.Add(sheetname);
				// The new sheet is fetched back by name and wrapped for the export code.
				ExcelWorksheet existing = pkg.Workbook.Worksheets[sheetname];
				existing.Name = sheetname;
				return new Worksheet(existing);
			}

			return new Worksheet(sheetname);
		}

		/// <summary>
		/// Metric is always tonnes per hectare, whatever the forage flag. English uses tons per
		/// acre for forage and bushels per acre otherwise.
		/// </summary>
		private static DevicePropertyUnits GetYieldUnits(Units units, YieldSettings settings)
		{
			Unit unit;
			if (units == Units.Metric)
			{
				unit = Unit.MetricTonsPerHectare;
			}
			else if (settings.IsForageYield)
			{
				unit = Unit.TonsPerAcre;
			}
			else
			{
				unit = Unit.BushelsPerAcre;
			}

			return new DevicePropertyUnits(unit);
		}

		/// <summary>
		/// Occurs when the Progress Change method is called.
		/// </summary>
		/// <param name="e">EventArgs with the event's data.</param>
		protected virtual void OnProgressChanged(ProgressChangedEventArgs e)
		{
			ProgressChanged?.Invoke(this, e);
		}

		/// <summary>
		/// Creates or replaces the trait-named sheet and exports into it. When the caller gave no
		/// bounds, Excel's three-colour scale is added over the plot cells using the observed
		/// range. For a grid 3 ranges deep and 4 rows wide, the map address D4:I8 is trimmed by one
		/// on each side to E5:H7, which leaves out the label cells.
		/// </summary>
		internal async Task ExportHeatMap(ExcelPackage pkg, Trait trait, double min, double max,
		                                  DevicePropertyUnits units,
		                                  RepetitiveId repetitiveId, CancellationToken token)
		{
			IWorksheet worksheet = GetWorksheet(trait.Name, pkg);
			Task<HeatMapData> exportHeatMap = ExportHeatMap(worksheet, trait, min, max, units, repetitiveId, token);
			
			HeatMapData data = await exportHeatMap;
			if (double.IsNaN(min) || double.IsNaN(max))
			{
				// No plot had a value, so there is nothing to scale.
				if (double.IsNaN(data.Min) || double.IsNaN(data.Max))
				{
					return;
				}

				min = data.Min;
				max = data.Max;

				// Applies formatting only when both tracked values moved off their sentinels.
				if (min > double.MinValue && min < double.MaxValue && max > double.MinValue &&
				    max < double.MaxValue)
				{
					// The raw sheet is looked up by the trait name that GetWorksheet used, so the
					// formatting lands on the sheet just filled.
					ExcelWorksheet workSheet = pkg.Workbook.Worksheets[trait.Name];
					var tempRange = new WorksheetAddress
					{
						From = new CellLocation(data.MapLocation.TopLeft.Row + 1, data.MapLocation.TopLeft.Column + 1),
						To = new CellLocation(data.MapLocation.BottomRight.Row - 1, data.MapLocation.BottomRight.Column - 1)
					};
					workSheet.ConditionalFormatting.AddThreeColorScale(
						new ExcelAddress(tempRange.Address));
				}
			}
		}

		internal async Task ExportYieldMap(ExcelPackage pkg, YieldSettings settings, CancellationToken token)
		{
			// The yield sheet is named by the localized Yield resource, so a second yield export
			// replaces the first.
			string loc_YieldSettings = Alta.Properties.Resource.Yield;
			IWorksheet sheet = GetWorksheet(loc_YieldSettings, pkg);
			token.ThrowIfCancellationRequested();
			await ExportYieldMap(sheet, settings, token);
		}

		/// <summary>
		/// Writes a bold "Legend" header, then one row per entry: a colour swatch in the first
		/// column and its label in the next, highest band first. The returned area runs from the
		/// header to the row after the last entry in the label column.
		/// </summary>
		private WorksheetAddress AddHeatMapLegend(IWorksheet worksheet, CellLocation legendTopLeft, double min,
		                                          double max)
		{
			IEnumerable<Tuple<Color, string>> colors = CreateLegend(min, max, _sigFigFormatter);

			int currentRow = legendTopLeft.Row;
			int i = legendTopLeft.Column;
			worksheet.Cells[currentRow, legendTopLeft.Column].SetValue("Legend", isBold: true, hasTopBorder: true);
			currentRow++;

			foreach (Tuple<Color, string> color in colors)
			{
				worksheet.Cells[currentRow, i].SetBackground(color.Item1);
				worksheet.Cells[currentRow, i + 1].SetValue(color.Item2);
				currentRow++;
			}

			return new WorksheetAddress {From = legendTopLeft, To = new CellLocation(currentRow, i + 1)};
		}

		/// <summary>
		/// Makes three passes: range labels on the left and right, row labels on the top and
		/// bottom, then every plot cell in turn. Worksheet row r shows physical range topLeft.Range
		/// − (r − startingRow − 1), and column c shows physical row topLeft.Row + (c −
		/// startingColumn − 1). For a whole map 3 ranges deep, rows 5, 6 and 7 hold ranges 3, 2 and
		/// 1.
		/// </summary>
		private async Task<WorksheetAddress> AddMap(IWorksheet worksheet, int startingRow, int startingColumn,
		                                            Func<ICellRange, PlotPosition, int, int, Task> cellAction)
		{
			MapInfo mapInfo = await GetMapInfo();
			SubMapInfo subMapInfo = await GetSubMapInfo();
			MapSize size = GetMapSize(mapInfo, subMapInfo);
			// Turns physical range and row numbers into the numbers shown in the labels, taking
			// the sub-map into account.
			var converter = new PhysicalToDisplayConverter(mapInfo, subMapInfo);

			PlotPosition topLeft = GetPhysicalTopLeft(mapInfo, subMapInfo);
			int physicalRange = topLeft.Range;
			int physicalRow = topLeft.Row;

			
			for (int row = startingRow + 1; row <= size.RangesDeep + startingRow; row++)
			{
				int displayPosition = converter.CalculateDisplayRangePosition(physicalRange);
				worksheet.Cells[row, startingColumn].SetValue(displayPosition, isBold: true)
				         .SetAlignment(ContentAlignment.MiddleRight);

				worksheet.Cells[row, startingColumn + size.RowsWide + 1].SetValue(displayPosition, isBold: true)
				         .SetAlignment(ContentAlignment.MiddleLeft);

				physicalRange = physicalRange - 1;
				// Label passes report between 10 and about 20, and the cell pass reports from 20
				// to 100.
				NotifyProgress((int)(10 + ((double)(topLeft.Range - physicalRange) / topLeft.Range)*100*0.05));
			}

			for (int column = startingColumn + 1; column <= size.RowsWide + startingColumn; column++)
			{
				int displayPosition = converter.CalculateDisplayRowPosition(physicalRow);
				worksheet.Cells[startingRow, column].SetValue(displayPosition, isBold: true)
				         .SetAlignment(ContentAlignment.BottomCenter);

				worksheet.Cells[startingRow + size.RangesDeep + 1, column].SetValue(displayPosition,
				                                                                    isBold: true)
				         .SetAlignment(ContentAlignment.TopCenter);

				physicalRow = physicalRow + 1;
				NotifyProgress((int)(15 + ((double)physicalRow / size.RowsWide)*100*0.05));
			}

			// Reset because the label passes moved both counters off the top-left.
			physicalRange = topLeft.Range;
			physicalRow = topLeft.Row;
			var total = size.RangesDeep * size.RowsWide;
			var current = 0;
			int endRow = startingRow;
			int endColumn = startingColumn;
			
			for (int row = startingRow + 1; row <= size.RangesDeep + startingRow; row++)
			{
				for (int column = startingColumn + 1; column <= size.RowsWide + startingColumn; column++)
				{
					// Each cell is awaited before the next, so storage reads run one plot at a
					// time in grid order.
					await cellAction(worksheet.Cells[row, column], 
					                 new PlotPosition(physicalRange, physicalRow), row, column);
					physicalRow = physicalRow + 1;
					NotifyProgress((int)(20 +
					                       ((double)(++current) / total) *
					                       100 * 0.80));
					endColumn = column;
				}

				// Every data row is set to height 30.
				worksheet.Row(row).Height = 30;

				physicalRange = physicalRange - 1;
				// Each new worksheet row starts again at the first physical row.
				physicalRow = topLeft.Row;
				endRow = row;
			}

			// The address runs from the top-left label corner to the bottom-right label corner.
			// With an empty grid, the end stays at the start, so it covers only the start cell and
			// the one diagonal to it.
			var tempRange = new WorksheetAddress
			{
				From = new CellLocation(startingRow, startingColumn),
				To = new CellLocation(endRow + 1, endColumn + 1)
			};
			return tempRange;
		}

		/// <summary>
		/// Always writes the title row in size 14, the size as ranges×rows, and the unit system
		/// into A1:B3, and returns that fixed address.
		/// </summary>
		private WorksheetAddress AddMapInfo(IWorksheet worksheet, MapInfo mapInfo, MapSize mapSize)
		{
			worksheet.Cells[1, 1].SetValue(Alta.Properties.Resource.Map_, 14, isBold: true);
			worksheet.Cells[1, 2].SetValue(mapInfo.Name, 14);

			worksheet.Cells[2, 1].SetValue(Alta.Properties.Resource.MapSize_ExcelMapExporter, isBold: true);
			worksheet.Cells[2, 2].SetValue(mapSize.RangesDeep + "x" + mapSize.RowsWide);

			worksheet.Cells[3, 1].SetValue(Alta.Properties.Resource.Units_ExcelMapExporter, isBold: true);
			worksheet.Cells[3, 2].SetValue(_units == Units.English
				                               ? Alta.Properties.Resource.English
				                               : Alta.Properties.Resource.Metric);

			return new WorksheetAddress("A1:B3");
		}

		private Task AddYieldMap(IWorksheet worksheet, int startingRow, int startingColumn, YieldSettings settings,
		                         Units units, double minYield, double maxYield,
		                         CancellationToken token)
		{

			// Yield colours use the same adaptive range count as GetColors, matching the legend.
			SortedDictionary<double, MediaColor> colors = GetColors(minYield, maxYield, _interpolate);
			// Yields are read through this provider for each plot and come back already in display
			// form.
			var yieldProvider = new YieldProvider(_storage, units, settings);
			return AddMap(worksheet, startingRow, startingColumn, new Func<ICellRange, PlotPosition, int, int, Task>(
				              async (cell, physical, _, _) =>
				              {
					              token.ThrowIfCancellationRequested();
					              double? val =
						              await yieldProvider.GetDisplayYield(new PlotKey(physical.Range,
						                                                              physical.Row));

					              // Plots with no yield stay blank and uncoloured.
					              if (val != null)
					              {
						              double value = val.Value;
						              cell.SetValue(_sigFigFormatter.Convert(value))
						                  .SetAlignment(ContentAlignment.MiddleCenter);

						              MediaColor color = HeatMapColorProvider.GetColor(value, minYield, maxYield, colors,
						                                                               _interpolate);
						              cell.SetBackground(color.ToDrawingColor())
						                  .SetFontColor(HeatMapColorProvider.GetTextColor(color).ToDrawingColor());
					              }
				              }));
		}

		private IEnumerable<Tuple<Color, string>>
			CreateLegend(double min, double max, SigFigFormatter formatter)
		{
			return CreateLegend(null, min, max, formatter);
		}

		/// <summary>
		/// Reads the colour bands in ascending key order, then reverses them so the highest band is
		/// listed first. MinValue and MaxValue keys become "&lt;min" and "&gt;max" entries with
		/// their fixed colours. With interpolation each entry shows its key; otherwise it shows key
		/// to key plus one default-count increment, all with one decimal. Units are null from the
		/// only caller in this class, so no conversion happens here.
		/// </summary>
		private IEnumerable<Tuple<Color, string>>
			CreateLegend(DevicePropertyUnits units, double min, double max, SigFigFormatter formatter)
		{
			double increment = HeatMapColorProvider.GetIncrement(min, max, HeatMapColorProvider.DEFAULT_COLOR_RANGES);

			var legendEntries = new List<Tuple<Color, string>>();
			SortedDictionary<double, MediaColor> colors = GetColors(min, max, _interpolate);
			foreach (KeyValuePair<double, MediaColor> data in colors)
			{
				if (double.MinValue.Equals(data.Key))
				{
					legendEntries.Add(new Tuple<Color, string>(HeatMapColorProvider.BelowMinimum.ToDrawingColor(),
					                               "<" + formatter.Convert(min)));
				}
				else if (double.MaxValue.Equals(data.Key))
				{
					legendEntries.Add(new Tuple<Color, string>(HeatMapColorProvider.AboveMaximum.ToDrawingColor(),
					                               ">" + formatter.Convert(max)));
				}
				else
				{
					Color color = data.Value.ToDrawingColor();
					double key = data.Key;
					if (_interpolate)
					{
						if (units != null)
						{
							key = DevicePropertyFormatter.GetConvertedValueInDisplayUnits(units, key);
						}

						legendEntries.Add(new Tuple<Color, string>(color,
						                               $"{key:N1}"));
					}
					else
					{
						double value = data.Key + increment;
						if (units != null)
						{
							key = DevicePropertyFormatter.GetConvertedValueInDisplayUnits(units, key);
							value = DevicePropertyFormatter.GetConvertedValueInDisplayUnits(units, value);
						}

						legendEntries.Add(new Tuple<Color, string>(color,
						                               $"{key:N1} - {value:N1}"));
					}
				}
			}

			legendEntries.Reverse();

			return legendEntries;
		}

		/// <summary>
		/// Loads sub-map info only when an identifier is set. Otherwise it sizes the whole map.
		/// </summary>
		private async Task<MapSize> GetMapSize()
		{
			MapInfo mapInfo = await GetMapInfo();
			SubMapInfo subMapInfo = null;
			if (!string.IsNullOrEmpty(_subMapIdentifier))
			{
				subMapInfo = await GetSubMapInfo();
			}

			return GetMapSize(mapInfo, subMapInfo);
		}

		private void NotifyProgress(int percentage)
		{
			OnProgressChanged(new ProgressChangedEventArgs(percentage, null));
		}

		/// <summary>
		/// Rounds values to significant figures by formatting them to a string for the given unit
		/// system and parsing that string back with the current culture's number format.
		/// </summary>
		private class SigFigFormatter
		{
			private readonly DecimalValueFormatter _formatter =
				new DecimalValueFormatter(3, 3) {UseSignificantFigures = true};

			private readonly Units _units;

			public SigFigFormatter(Units units)
			{
				_units = units;
			}

			public double Convert(double value)
			{
				string s = _formatter.GetValueAsString(value, _units);
				return System.Convert.ToDouble(s);
			}
		}
	}
}
