/*
 * Exports a map's plot data to CSV files. Export first reshapes ExportAttributes in place: it
 * splits a combined range/row column, expands sequence placeholders into one column per navigation
 * order and may insert a Cycle column. It then streams rows from a MapDataEnumerable through an
 * AsyncCsvExporter under a header built from that same list. Four-row maps produce two files, the
 * data file and a sibling with a _FILLER suffix. The running exporter is shared under _lock so
 * Cancel can reach it, and its progress is forwarded through ProgressChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core;

namespace ELBELIA.Alta.Map
{
    public class MapExporter
        : IMapExporter, IDataEnumerableExporter
    {
        /// <summary>
        /// Sequence trait names are built as order plus this suffix, e.g. "Harvest_Seq#".
        /// IncludeModifyingUser tests for it to keep sequence columns from getting a User column.
        /// </summary>
        public const string SequenceAttributePostFix = "_Seq#";
        /// <summary>
        /// These lazily built statics back the Cycle, sequence, Range and Row properties and are
        /// shared by every instance.
        /// </summary>
        private static SpatialAttribute _cycleAttribute;
        private static SpatialAttribute _harvestSequence;
        private static SpatialAttribute _noteTakingSequence;
        private static SpatialAttribute _rangeAttribute;
        private static SpatialAttribute _rowAttribute;
        /// <summary>
        /// This is a private copy of the caller's list, because header determination inserts and
        /// removes entries in it. GetHeader and GetDataExtractor read it after those changes.
        /// </summary>
        protected readonly List<SpatialAttribute> ExportAttributes;
        protected readonly bool IncludeAdditionalCycleData;
        protected readonly IMapStorageAccess MapAccess;
        protected readonly SubMapIdentifier SubMapIdentifier;
        /// <summary>
        /// Guards _exporter, which Export assigns and clears while Cancel may read it from another
        /// thread.
        /// </summary>
        private readonly object _lock = new();
        private AsyncCsvExporter _exporter;
        /// <summary>
        /// Set by DetermineCycleHeader from the strip scan of the plot grid.
        /// </summary>
        protected bool HasStripData;

        public MapExporter(IMapStorageAccess mapAccess, SubMapIdentifier subMapIdentifier,
            IList<SpatialAttribute> exportAttributes, ILoggerFactory loggerFactory, bool includeAdditionalCycleData = false)
        {
            ArgumentNullException.ThrowIfNull(exportAttributes);
            this.MapAccess = mapAccess ?? throw new ArgumentNullException(nameof(mapAccess));
            this.SubMapIdentifier = subMapIdentifier;
            ExportAttributes = new List<SpatialAttribute>(exportAttributes);
            this.LoggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            this.Logger = loggerFactory.CreateLogger(this.GetType());
            IncludeAdditionalCycleData = includeAdditionalCycleData;
        }

        public static SpatialAttribute Cycle => _cycleAttribute ??= new SpatialAttribute(new Identifier("Cycle", DataType.Int) {DisplayName = Resource.Cycle});

        /// <summary>
        /// On first access _harvestSequence is still null, so GetOrCreateSequenceAttribute builds a
        /// new attribute and ??= caches it here.
        /// </summary>
        public static SpatialAttribute HarvestSequenceNumber => _harvestSequence ??= GetOrCreateSequenceAttribute(NavigationOrder.Harvest, RepetitiveId.None);

        public static SpatialAttribute NoteTakingSequenceNumber => _noteTakingSequence ??= GetOrCreateSequenceAttribute(NavigationOrder.NoteTaking, RepetitiveId.None);

        public IReadOnlyList<SpatialAttribute> HeaderAttributes => ExportAttributes;

        public static SpatialAttribute Range => _rangeAttribute ??= new SpatialAttribute(new Identifier("Range", DataType.Int) {DisplayName = Resource.Range});

        public static SpatialAttribute Row => _rowAttribute ??= new SpatialAttribute(new Identifier("Row", DataType.Int) {DisplayName = Resource.Row});
        protected ILogger Logger { get; }
        protected ILoggerFactory LoggerFactory { get; }

        /// <summary>
        /// Runs no header determination, so the rows follow ExportAttributes in whatever state it
        /// is in when this is called.
        /// </summary>
        public IAsyncEnumerable<IReadOnlyList<string>> GetDataEnumerable(ExportType type = ExportType.AllData)
        {
            return GetDataExtractor(type);
        }

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        public virtual async Task Export(string filepath)
        {
            if (ExportAttributes.Count == 0)
            {
                throw new InvalidOperationException(Resource.There_are_no_exportable_attributes);
            }

            // Header determination must finish before any file is written, because both the header
            // and the row extractor read the reshaped ExportAttributes. The strip scan always uses
            // an AllData extractor, whatever the map type.
            await DetermineAppropriateHeader(new MapDataEnumerable(MapAccess.Storage, SubMapIdentifier, ExportAttributes,
                    LoggerFactory, ExportType.AllData, IncludeAdditionalCycleData))
                .ConfigureAwait(false);

            if ((await MapAccess.Storage.GetMapInfo().ConfigureAwait(false)).MapType == MapType.FourRow)
            {
                await Export(filepath, ExportType.FourRowData).ConfigureAwait(false);
                var directory = System.IO.Path.GetDirectoryName(filepath);
                var extension = System.IO.Path.GetExtension(filepath);
                var noextension = System.IO.Path.GetFileNameWithoutExtension(filepath);
                // A bare file name such as "map.csv" gives an empty directory. In that case the
                // throw comes after the main file has already been written.
                if (string.IsNullOrEmpty(directory))
                {
                    throw new InvalidOperationException();
                }

                // For example, "out/map.csv" gives "out/map_FILLER.csv".
                var filler = System.IO.Path.Combine(directory, noextension + "_FILLER" + extension);
                await Export(filler, ExportType.FourRowFiller).ConfigureAwait(false);
            }

            else
            {
                await Export(filepath, ExportType.AllData).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Tell any in-progress export operations to stop.
        /// </summary>
        public void Cancel()
        {
            // Taking the lock means Cancel sees either the exporter Export just assigned or the
            // null it leaves afterwards. With no export running, this does nothing.
            lock (_lock)
            {
                _exporter?.Cancel(5000);
            }
        }

        /// <summary>
        /// Gets (or creates) the correct instance of a <see cref="SpatialAttribute"/> matching the provided navigation order
        /// </summary>
        /// <param name="order">the order desired</param>
        /// <param name="repetitiveId">The rep id</param>
        /// <returns>A copy of the spatial attribute requested</returns>
        public static SpatialAttribute GetOrCreateSequenceAttribute(NavigationOrder order,
            RepetitiveId repetitiveId)
        {
            // With no rep id the cached static is returned if one was built. Otherwise a fresh
            // instance is returned, and only the property getters cache it.
            if (repetitiveId.IsNone)
            {
                // Only NoteTaking and Harvest are accepted here. The rep-id branch below builds a
                // name for any order without this check.
                var existing = order switch
                {
                    NavigationOrder.NoteTaking => _noteTakingSequence,
                    NavigationOrder.Harvest => _harvestSequence,
                    _ => throw new InvalidOperationException($"Invalid Navigation Order {order}"),
                };

                if (existing != null)
                {
                    return existing;
                }

                var name = $"{order}{SequenceAttributePostFix}";
                var displayName = string.Format(Resource.SequenceNumberFormat, order);
                return new SpatialAttribute(new Trait(name, displayName, DataType.Int));
            }

            // For a rep id whose ToString is "R1", a Harvest order gives the name
            // "Harvest_Seq#:R1".
            var traitName = $"{order}{SequenceAttributePostFix}:{repetitiveId.ToString()}";
            var displayTraitName = string.Format(Resource.SequenceNumberFormat, order) + ": " + repetitiveId.ToString();
            return new SpatialAttribute(new Trait(traitName, displayTraitName, DataType.Int));
        }

        /// <summary>
        /// Returns an empty string for non-trait attributes, and for traits whose unit for the
        /// current display system is blank. A unit short string of "lb" gives " (lb)".
        /// </summary>
        private static string AddMeasurementUnit(SpatialAttribute attribute)
        {
            var measurementUnitString = string.Empty;
            var trait = attribute.Attribute as Trait;
            if (trait != null)
            {
                if (DevicePropertyFormatter.DisplayUnits == Units.English && !string.IsNullOrWhiteSpace(trait.EnglishUnit.ToShortString()))
                {
                    measurementUnitString = " (" + trait.EnglishUnit.ToShortString() + ")";
                }
                if (DevicePropertyFormatter.DisplayUnits == Units.Metric && !string.IsNullOrWhiteSpace(trait.MetricUnit.ToShortString()))
                {
                    measurementUnitString = " (" + trait.MetricUnit.ToShortString() + ")";
                }
            }

            return measurementUnitString;
        }

        protected virtual async Task DetermineAppropriateHeader(MapDataEnumerable dataExtractor)
        {
            // This fresh instance serves as the probe for IndexOf and Remove, so matching depends
            // on SpatialAttribute equality rather than on reference.
            var rangeRow = new SpatialAttribute(ReservedIdentifiers.RangeRowIdentifier);
            var spot = ExportAttributes.IndexOf(rangeRow);
            if (spot >= 0)
            {
                var existingCombo = ExportAttributes[spot];
                SpatialAttribute newRange = null;
                SpatialAttribute newRow = null;
                // Contains checks only for a comma, but the split uses the culture's list
                // separator. Where that separator differs, the name stays one part and the
                // defaults apply.
                if (existingCombo.DisplayName.Contains(','))
                {
                    //range,row ex where 1,2 == "1,2"
                    var list = CleanIdentifierDisplayName(existingCombo.DisplayName);
                    if (list != null)
                    {
                        // Only the first and last parts are used. For example, "Block,Plot" names
                        // Range "Block" and Row "Plot"; a single part falls back to the static
                        // Range and Row.
                        if (list.Count >= 2)
                        {
                            newRange = new SpatialAttribute(new Identifier("Range", DataType.Int) {DisplayName = list.First()});
                            newRow = new SpatialAttribute(new Identifier("Row", DataType.Int) {DisplayName = list.Last()});
                        }
                    }
                }

                newRange ??= Range;
                newRow ??= Row;

                // Inserting Row and then Range at the same index leaves Range, Row and the
                // combined attribute in that order before Remove drops the combined one. For
                // example, [A, RangeRow, B] becomes [A, Range, Row, B].
                ExportAttributes.Insert(spot, newRow);
                ExportAttributes.Insert(spot, newRange);
                ExportAttributes.Remove(rangeRow);
            }

            // The order matters: the cycle step places Cycle after Row, so the range/row split has
            // to run first.
            await DetermineSequenceHeaders().ConfigureAwait(false);

            await DetermineCycleHeader(dataExtractor).ConfigureAwait(false);
        }

        protected virtual async Task DetermineCycleHeader(MapDataEnumerable dataExtractor)
        {
            // This only logs. The cycle decision below is made separately.
            if (!ExportAttributes.Select(attribute => attribute.Attribute).OfType<Trait>().Any(trait => trait.Hidden))
            {
                Logger.LogInformation("Export attributes does not include hidden traits. Cycle column will not be included in export");
            }

            HasStripData = await DetermineIfStrip(dataExtractor).ConfigureAwait(false);

            if (IncludeAdditionalCycleData || HasStripData)
            {
                //Old behavior would only put the cycle value in as a strip trait
                var hasStrip = ExportAttributes.Select(attribute => attribute.Attribute as Trait).Any(trait => trait != null && trait.Hidden);

                if (IncludeAdditionalCycleData || hasStrip)
                {
                    // IndexOf returns -1 when Row is absent, so Cycle then lands at index 0.
                    ExportAttributes.Insert(ExportAttributes.IndexOf(Row) + 1, Cycle);
                }
            }
        }

        /// <summary>
        /// Returns true at the first plot that has a positive cycle count or any sub-cycle above 1,
        /// and false when no scanned plot qualifies. Empty plot slots are skipped.
        /// </summary>
        protected virtual async Task<bool> DetermineIfStrip(MapDataEnumerable dataExtractor)
        {
            //To avoid recursing the entire map, skip to the last ranges
            for (var range = dataExtractor.StartRange; range <= dataExtractor.EndRange; range++)
            {
                for (var row = dataExtractor.StartRow; row <= dataExtractor.EndRow; row++)
                {
                    var plot = await MapAccess.Storage.GetPlot(new PlotKey(range, row)).ConfigureAwait(false);
                    if (plot == null)
                    {
                        continue;
                    }

                    var key = new PlotKey(range, row);
                    // The rep-id list is fetched again for every non-empty plot.
                    var repIds = await MapAccess.Storage.GetAllRepetitiveIds().ConfigureAwait(false);
                    foreach (var repId in repIds)
                    {
                        var cycleCount = await MapAccess.Storage.GetCycleCounts(key, repId).ConfigureAwait(false);
                        // A null cycle count makes both tests fail, so that rep id is not counted.
                        if (cycleCount?.Cycles > 0 || cycleCount?.SubCycles.Any(subCycleCount => subCycleCount.Value > 1) == true)
                        {
                            return true;
                        }
                    }
                }
                // For example, with ranges 1 to 100, ranges 1 to 5 are scanned. After range 5 the
                // index is set to 96 and the loop increments it to 97, so ranges 97 to 100 are
                // scanned last.
                if (range > 4 && range < dataExtractor.EndRange - 4)
                {
                    //No Need to check every range
                    Logger.LogInformation("To avoid recursing the entire map to determine strip, skipping to the last 5 ranges");
                    range = dataExtractor.EndRange - 4;
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces each attribute whose name starts with "__SEQ#" with concrete sequence
        /// attributes carrying the placeholder's rep id, one per navigation order judged present.
        /// </summary>
        protected virtual async Task DetermineSequenceHeaders()
        {
            // Indexes are captured before any edit; the loops below rely on them staying valid.
            var seqHeaders = ExportAttributes
                .Select((a, i) => (Attribute: a, Index: i))
                .Where(x => x.Attribute.Name.StartsWith("__SEQ#", StringComparison.Ordinal))
                .ToList();

            //dont need to check for navigations when there are no exportable attribtues that require it
            if (seqHeaders.Count == 0)
            {
                return;
            }

            var navs = await MapAccess.Storage.GetExecutedNavigations().ConfigureAwait(false);

            if (navs.Count == 0)
            {
                //Case 1025 #4
                //this is a bad case.  Those older versions of note taking didnt have system navigations.
                //so we can't tell if the map has had a native nav performed already.
                //so the best thing to do is defer to see if we have some sequences hanging around
                //if we do, they are probably close enough for whatever they want them for
                //  but the plan is that this will get fixed once per device when it reads a normal harvest
                var hasHarvestSequences = await MapAccess.Storage.GetLastSequenceNumber(NavigationOrder.Harvest)
                        .ConfigureAwait(false) > 1;
                var hasNoteTakingSequence = await MapAccess.Storage.GetLastSequenceNumber(NavigationOrder.NoteTaking)
                        .ConfigureAwait(false) > 1;

                // With no evidence for either order, this falls back to a Harvest column alone.
                if (!hasHarvestSequences && !hasNoteTakingSequence)
                {
                    Logger.LogInformation("No navigations have occurred on this map.  Assuming Harvest sequence number is desired for export");
                    hasHarvestSequences = true;
                }

                // Working from the last placeholder backwards keeps the earlier captured indexes
                // valid as entries are removed and inserted.
                for (var i = seqHeaders.Count - 1; i >= 0; i--)
                {
                    var index = seqHeaders[i].Index;
                    var (_, rep) = TraitExtensions.DeconstructTraitName(seqHeaders[i].Attribute.Name);
                    ExportAttributes.RemoveAt(index);
                    if (hasNoteTakingSequence)
                    {
                        // NoteTaking is inserted first and Harvest at the same index afterwards,
                        // so when both apply Harvest ends up ahead of NoteTaking.
                        ExportAttributes.Insert(index, GetOrCreateSequenceAttribute(NavigationOrder.NoteTaking, rep));
                    }

                    if (hasHarvestSequences)
                    {
                        ExportAttributes.Insert(index, GetOrCreateSequenceAttribute(NavigationOrder.Harvest, rep));
                    }
                }

                return;
            }

            // Holds the distinct orders in the sequence they first appear among the executed
            // navigations.
            var navigationOrders = new List<NavigationOrder>();
            foreach (var nav in navs)
            {
                if (!navigationOrders.Contains(nav.NavigationOrder))
                {
                    navigationOrders.Add(nav.NavigationOrder);
                }
            }

            for (var i = seqHeaders.Count - 1; i >= 0; i--)
            {
                var index = seqHeaders[i].Index;
                var (_, rep) = TraitExtensions.DeconstructTraitName(seqHeaders[i].Attribute.Name);
                ExportAttributes.RemoveAt(index);
                foreach (var order in navigationOrders)
                {
                    // Each insert goes at the same index, so the columns end up in reverse of
                    // navigationOrders. For example, [Harvest, NoteTaking] yields NoteTaking then
                    // Harvest.
                    ExportAttributes.Insert(index, GetOrCreateSequenceAttribute(order, rep));
                }
            }
        }

        protected virtual async Task Export(string filepath, ExportType type)
        {
            Logger.LogDebug("Starting map export to {File}", filepath);

            // The extractor is built before the file is opened, from ExportAttributes as it stands
            // now.
            var exportEnumerable = GetDataExtractor(type);

            if (File.Exists(filepath))
            {
                Logger.LogInformation("Overwriting existing file to export {File}", filepath);
                // File.OpenWrite does not truncate an existing file. Deleting first keeps leftover
                // bytes from a longer old file out of the output.
                File.Delete(filepath);
            }
            //we use using here just so that if something crashes we dispose the filestream
            await using (var filestream = new StreamWriter(File.OpenWrite(filepath)))
            {
                // The header comes from the same attribute list as the rows, so the columns line
                // up, including the extra User columns.
                var payload = new AsyncCsvPayload(GetHeader(), exportEnumerable);

                lock (_lock)
                {
                    // Unsubscribing the old exporter stops its progress from still reaching this
                    // instance's ProgressChanged.
                    if (_exporter != null)
                    {
                        _exporter.ProgressChanged -= WhenProgressChanges;
                        Logger.LogWarning("Exporter existed previously");
                    }
                    _exporter = new AsyncCsvExporter(filestream);
                }
                _exporter.ProgressChanged += WhenProgressChanges;
                await _exporter.ExportCsvPayload(payload).ConfigureAwait(false);
            }

            lock (_lock)
            {
                // This is cleared only after the writer is disposed, so a Cancel arriving after
                // that point does nothing.
                _exporter = null;
            }
            Logger.LogInformation("Finished export to {File}", filepath);
        }

        protected virtual IAsyncEnumerable<IReadOnlyList<string>> GetDataExtractor(ExportType type)
        {
            return new MapDataEnumerable(MapAccess.Storage, SubMapIdentifier, ExportAttributes, LoggerFactory, type,
                IncludeAdditionalCycleData);
        }

        protected virtual void RaiseProgressChanged(ProgressChangedEventArgs e)
        {
            ProgressChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Splits on the current culture's list separator only where the separator lies outside
        /// double quotes. The lookahead accepts a split only when an even number of quotes follows.
        /// With "," as the separator, "\"A,B\",C" gives "A,B" and "C".
        /// </summary>
        private List<string> CleanIdentifierDisplayName(string lineToCheck)
        {
            var list = CultureInfo.CurrentCulture.TextInfo.ListSeparator;

            var re = new Regex($"{list}(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))",
                RegexOptions.Compiled);
            var r = re.Split(lineToCheck);

            var all = new List<string>();
            foreach (var line in r)
            {
                string cleaned;
                // Surrounding quotes are stripped only when both the first and the last character
                // are quotes.
                if (line.Length > 0 && line[0] == '\"' && line[^1] == '\"')
                {
                    cleaned = line[1..^1];
                }
                else
                {
                    cleaned = line;
                }

                // Doubled quotes inside a part are reduced to a single quote, as in CSV escaping.
                cleaned = cleaned.Replace("\"\"", '\"'.ToString());
                cleaned = cleaned.Trim();
                all.Add(cleaned);
            }

            return all;
        }

        /// <summary>
        /// Gives one column per attribute, or two for user-tracked traits. A trait displayed as
        /// "Weight" with unit "lb" gives "Weight (lb)" and "Weight User", and Name is used when
        /// DisplayName is null.
        /// </summary>
        private IList<string> GetHeader()
        {
            return ExportAttributes.SelectMany<SpatialAttribute, string>(a =>
            {
                var measurementUnitString = AddMeasurementUnit(a);

                var name = a.DisplayName ?? a.Name;
                if (!IncludeModifyingUser(a))
                {
                    return new[] {name + measurementUnitString};
                }

                return new[] {name + measurementUnitString, name + " User"};
            }).ToList();
        }

        /// <summary>
        /// Only traits get a User column. Collection date, quick-note and sequence traits are
        /// excluded.
        /// </summary>
        private static bool IncludeModifyingUser(SpatialAttribute attribute)
        {
            if (attribute.SpatialAttributeType != SpatialAttributeType.Trait)
            {
                //location attributes do not have an associated user
                return false;
            }

            return attribute != SpatialAttribute.CollectionDate
                && !attribute.Name.StartsWith("__QuickNote", StringComparison.Ordinal)
                && !attribute.Name.Contains(SequenceAttributePostFix);
        }

        private void WhenProgressChanges(object sender, ProgressEventArgs e)
        {
            // The percentage is converted to an int, and the original args are passed on as the
            // UserState.
            RaiseProgressChanged(new ProgressChangedEventArgs(Convert.ToInt32(e.ProgressPercent), e));
        }
    }
}
