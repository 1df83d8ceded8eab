/*
 * Writes CSV backup logs of harvest cycles, plot totals, free-form data and trait data, one file
 * per map under the settings' backup directory. Initialize must run first: it binds an ICsvWriter
 * to the map's .csv file and marks the instance ready, and every logging path ends in Write, which
 * throws until then. Each logging method merges the columns its data needs into the header list,
 * writes a fresh header row into the file whenever that list changes, then emits one field per
 * header column by switching on the column name. Which default columns exist depends on static
 * flags, so every instance shares them: GetHeaderColumnsFromTemplate sets them and Initialize
 * resets some of them.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using ELBELIA.Alta.Logging;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins.Licensing;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;
using System.IO;

namespace ELBELIA.Alta
{
    /// <summary>
    /// Each instance owns one CSV writer, the current header list and a write lock. The weight,
    /// moisture, test weight, cycle and repetitive flags are static, so they are shared by every
    /// BackupLog.
    /// </summary>
    public class BackupLog : IBackupLog
    {
        /// <summary>
        /// All three dependencies are required and are checked for null here, so the other members
        /// can use them without null checks.
        /// </summary>
        public BackupLog(IPluginLicenseManager mirusLicenseManager, ISettings settings, ILogger<BackupLog> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _mirusLicenseManager = mirusLicenseManager ?? throw new ArgumentNullException(nameof(mirusLicenseManager));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public BackupLog(ISettings settings, ILogger<BackupLog> logger)
            : this(null, settings, logger)
        {
        }

        /// <summary>
        /// Read from settings on each access, so a changed setting shows up here but not in a
        /// FilePath that was already built.
        /// </summary>
        public string BackupLogRoot => _settings.BackupLogDirectory;

        public string FilePath { get; private set; }

        /// <summary>
        /// The header is the column order used for every row. Reading it before anything is
        /// assigned builds SortHeader(null): the default columns followed by ID2, Trait Name and
        /// Trait Data.
        /// </summary>
        private IList<string> HeaderColumns
        {
            get => _headerColumns ??= SortHeader(null);
            set
            {
                // Assigning the same sequence again is ignored. Any other list is passed through
                // SortHeader, so the stored order can differ from the order assigned.
                if (!_headerColumns.SequenceEqual(value))
                {
                    _headerColumns = SortHeader(value);
                }
            }
        }

        public bool Initialized { get; private set; }

        public string MapName { get; private set; }

        /// <summary>
        /// Must be called before any logging. It resets the moisture, test weight and repetitive
        /// flags on the shared static state but leaves the weight and cycle flags alone.
        /// </summary>
        public void Initialize(string mapName, ICsvWriter writer)
        {
            _hasRepetitiveData = false;
            _hasTestWeight = true;
            _hasMoisture = true;
            MapName = mapName;

            // An empty name is rejected because the name becomes the log file name.
            if (string.IsNullOrEmpty(mapName))
            {
                var msg = new ArgumentNullException(nameof(mapName));

                // ReSharper disable once LocalizableElement
                _logger.LogError(msg, Resource.BackupLog_Initialize_The_Backuplog_requires_a_valid_mapName_to_be_used_as_the_log_file_name_);

                throw msg;
            }

            // A null writer is replaced by a CsvWriter built from settings. The retry action below
            // captures this same writer, so a retry reuses it.
            writer ??= new CsvWriter(_settings);
            _csvWriter = writer;
            // The log file lives in the backup directory and is named after the map. For example,
            // the map "Trial" gives "Trial.csv" in that directory.
            FilePath = Path.Combine(_settings.BackupLogDirectory, mapName + ".csv");

            try
            {
                // Only an IOException is caught and shown to the user as a notification offering
                // Retry or Ignore. Any other exception propagates and leaves Initialized
                // unchanged.
                _csvWriter.Initialize(FilePath);
            }
            catch (IOException ex)
            {
                UserNotificationPost.SendError(
                    ex.Message,
                    Resource.BackupLog_Initialize_Failed_to_initialize_backup_log,
                    NotificationAction.ForAction(() => Initialize(mapName, writer), Resource.MessageBtnRetry, true),
                    NotificationAction.NoOp(Resource.MessageBtn_Ignore));
            }

            // Reached after a caught IOException as well, so the instance counts as initialized
            // even if the writer could not open the file. Later failures are handled by Write's
            // own notification.
            Initialized = true;
        }

        /// <summary>
        /// Builds one CSV row for a weighing cycle. The header is extended first if the cycle
        /// carries new columns, then a value is looked up for each header column.
        /// </summary>
        public void LogCycle(DateTime time, CycleData data, int cycleCount, string displayRange, string displayRow, string id2)
        {
            CheckInitilization();

            var fields = new List<string>();

            // Ensure columns for logging GG and additional data are present and up to date
            if (HeaderColumns != null)
            {
                // The column set wanted by this cycle: the default header plus the names of its
                // dependency and additional-data properties.
                var columns = GetHeaderColumnsFromCycleData(data);

                var mergedColumns = HeaderColumns.Union(columns).ToList();

                // Union drops duplicates, so a larger count means the cycle brought at least one
                // new column name. For example, a 9-column header plus a cycle adding "Protein"
                // yields 10, so the header is re-sorted (Protein goes before ID2) and written
                // again as a new header row in the middle of the file.
                if (mergedColumns.Count() != HeaderColumns.Count)
                {
                    HeaderColumns = mergedColumns;
                    Write(HeaderColumns);
                }
            }
            else
            {
                WriteHeader(GetHeaderColumnsFromCycleData(data));
            }

            // Make sure we only get the additional data once per dependency
            var dependencyValueDictionary = new Dictionary<string, IDeviceProperty>();
            var dependencyValueValueDictionary = new Dictionary<string, object>();

            // Handle any dependency values
            if (data.Weight?.DependencyValues != null)
            {
                foreach (var value in data.Weight.DependencyValues)
                {
                    // TryAdd keeps the first value for a repeated key. A display name shared
                    // between the weight, moisture and test weight dependencies is therefore
                    // logged once, from its first source.
                    dependencyValueDictionary.TryAdd(value.Value.Property.DisplayName, value.Value.Property);
                }

                foreach (var value in data.Weight.DependencyValues)
                {
                    dependencyValueValueDictionary.TryAdd(value.Value.Property.DisplayName, value.Value.Value);
                }
            }

            if (data.Moisture?.DependencyValues != null)
            {
                foreach (var value in data.Moisture.DependencyValues)
                {
                    dependencyValueDictionary.TryAdd(value.Value.Property.DisplayName, value.Value.Property);
                }

                foreach (var value in data.Moisture.DependencyValues)
                {
                    dependencyValueValueDictionary.TryAdd(value.Value.Property.DisplayName, value.Value.Value);
                }
            }

            if (data.TestWeight?.DependencyValues != null)
            {
                foreach (var value in data.TestWeight.DependencyValues)
                {
                    dependencyValueDictionary.TryAdd(value.Value.Property.DisplayName, value.Value.Property);
                }


                foreach (var value in data.TestWeight.DependencyValues)
                {
                    dependencyValueValueDictionary.TryAdd(value.Value.Property.DisplayName, value.Value.Value);
                }
            }

            // Handle any additional available data
            foreach (var additionalData in data.AdditionalData)
            {
                var key = additionalData.Capture.Property.DisplayName;

                // On a name clash the whole additional-data entry is skipped, including its own
                // dependencies, and only a warning is logged. The value that was already stored is
                // kept.
                if (dependencyValueDictionary.ContainsKey(key) || dependencyValueValueDictionary.ContainsKey(key))
                {
                    _logger.LogWarning(
                        "Cannot log dependency data from {Key} with value {Value} because value {DependencyValue} already exists",
                        key,
                        additionalData.Value,
                        dependencyValueValueDictionary[key]);
                    continue;
                }

                dependencyValueDictionary.Add(key, additionalData.Capture.Property);
                dependencyValueValueDictionary.Add(key, additionalData.Value);

                // Add dependencies
                foreach (var additionalDataDependencies in additionalData.DependencyValues)
                {
                    var dependencyKey = additionalDataDependencies.Value.Property.DisplayName;

                    // Already present so don't double log it just because it's attached as both
                    if (dependencyValueDictionary.ContainsKey(dependencyKey) || dependencyValueValueDictionary.ContainsKey(dependencyKey))
                    {
                        _logger.LogWarning(
                            "Cannot log dependency data from {Key} with value {Value} because value {DependencyValue} already exists",
                            dependencyKey,
                            additionalDataDependencies.Value.Value,
                            dependencyValueValueDictionary[dependencyKey]);

                        continue;
                    }

                    dependencyValueDictionary.Add(dependencyKey, additionalDataDependencies.Value.Property);
                    dependencyValueValueDictionary.Add(dependencyKey, additionalDataDependencies.Value.Value);
                }
            }

            // Add data based on the column and order in the CSV file
            foreach (var column in HeaderColumns)
            {
                // The adjusted name is only used to choose a case. The default branch still looks
                // values up by the original column name.
                var currentColumn = GetAdjustedColumn(column);

                switch (currentColumn)
                {
                    case "__Date/Time":
                        // Uses the current culture's general date/time format, unlike
                        // LogTraitData, which uses the round-trip "O" format.
                        fields.Add(time.ToString());
                        break;
                    case "Cycle":
                        if (data is SubCycleData subCycleData)
                        {
                            // For a sub-cycle the cell joins both numbers with a dot. For example,
                            // cycle 3, sub-cycle 2 gives "3.2".
                            fields.Add($@"{cycleCount.ToString(CultureInfo.CurrentCulture)}.{subCycleData.SubCycleNumber.ToString(CultureInfo.CurrentCulture)}");
                        }
                        else
                        {
                            fields.Add(cycleCount.ToString(CultureInfo.CurrentCulture));
                        }

                        break;
                    case "Range":
                        fields.Add(displayRange ?? string.Empty);
                        break;
                    case "Row":
                        fields.Add(displayRow ?? string.Empty);
                        break;
                    case "ID2":
                        fields.Add(id2 ?? string.Empty);
                        break;
                    case "Weight":
                        if (data.Weight == null)
                        {
                            fields.Add(string.Empty);
                        }
                        else
                        {
                            // Cycle weights are formatted with the backup-log formatter in the
                            // units carried by the data itself. Plot totals use the data-source
                            // formatter and fixed units instead.
                            fields.Add(DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(
                                GrainGageDataUnits.WeightDataSourceBackupLogFormatter,
                                data.Weight.Units,
                                data.Weight.GrainGageValue));
                        }

                        break;
                    case "Moisture":
                        if (data.Moisture == null)
                        {
                            fields.Add(string.Empty);
                        }
                        else
                        {
                            fields.Add(DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(
                                GrainGageDataUnits.MoistureDataSourceBackupLogFormatter,
                                data.Moisture.Units,
                                data.Moisture.GrainGageValue));
                        }

                        break;
                    case "TestWeight":
                        if (data.TestWeight == null)
                        {
                            fields.Add(string.Empty);
                        }
                        else
                        {
                            fields.Add(DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(
                                GrainGageDataUnits.TestWeightDataSourceBackupLogFormatter,
                                data.TestWeight.Units,
                                data.TestWeight.GrainGageValue));
                        }

                        break;
                    default:
                        if (dependencyValueDictionary.TryGetValue(column, out var property)
                            && dependencyValueValueDictionary.TryGetValue(column, out var value))
                        {
                            fields.Add(DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(property.Formatter, property.DevicePropertyUnits, value));
                        }
                        else
                        {
                            fields.Add(string.Empty);
                        }

                        break;
                }
            }

            Write(fields);
        }

        /// <summary>
        /// Converts the physical plot position to its display range and row before delegating, so
        /// the CSV always shows display coordinates.
        /// </summary>
        public void LogCycle(DateTime time, CycleData data, int cycleCount, PlotPosition physicalPlot, PhysicalToDisplayConverter plotDisplayConverter, string id2)
        {
            var displayPlot = plotDisplayConverter.CalculateDisplayPosition(physicalPlot);
            LogCycle(time, data, cycleCount, displayPlot.Range.ToString(CultureInfo.CurrentCulture), displayPlot.Row.ToString(CultureInfo.CurrentCulture), id2);
        }

        /// <summary>
        /// Logs a free-form row keyed by column name. New keys are appended straight onto the
        /// current header list through Add, without going through the sorting setter.
        /// </summary>
        public void LogData(DateTime time, Dictionary<string, string> data, PlotPosition plot, Identifier id2)
        {
            CheckInitilization();

            var fields = new List<string>();

            HeaderColumns ??= new List<string>();

            var changed = false;
            // Keys not yet in the header are appended in dictionary order, so they land after ID2,
            // Trait Name and Trait Data. Any new key triggers a single header rewrite.
            foreach (var key in data.Keys)
            {
                if (!HeaderColumns.Contains(key))
                {
                    HeaderColumns.Add(key);
                    changed = true;
                }
            }

            if (changed)
            {
                Write(HeaderColumns);
            }

            foreach (var column in HeaderColumns)
            {
                var currentColumn = GetAdjustedColumn(column);

                switch (currentColumn)
                {
                    case "__Date/Time":
                        fields.Add(time.ToString());
                        break;
                    case "Cycle":
                        // Free-form rows have no cycle or grain gauge readings, so those cells
                        // stay empty.
                        fields.Add(string.Empty);
                        break;
                    case "Range":
                        fields.Add(plot.Range.ToString(CultureInfo.CurrentCulture));
                        break;
                    case "Row":
                        fields.Add(plot.Row.ToString(CultureInfo.CurrentCulture));
                        break;
                    case "ID2":
                        fields.Add(id2 == null ? string.Empty : id2.DisplayName);
                        break;
                    case "Weight":
                        fields.Add(string.Empty);
                        break;
                    case "Moisture":
                        fields.Add(string.Empty);
                        break;
                    case "TestWeight":
                        fields.Add(string.Empty);
                        break;
                    default:
                        // Matches on the adjusted name. A missing key yields the default
                        // KeyValuePair, whose null Value becomes an empty cell.
                        var value = data.Where(trait => trait.Key == currentColumn).FirstOrDefault();
                        fields.Add(value.Value ?? string.Empty);
                        break;
                }
            }

            Write(fields);
        }

        /// <summary>The log data.</summary>
        public void LogData(IList<string> data)
        {
            Write(data);
        }

        /// <summary>
        /// Logs the per-plot total row. The Cycle cell holds "T" to mark it apart from the numbered
        /// cycle rows.
        /// </summary>
        public void LogPlotTotal(DateTime time, PlotData data, PlotPosition physicalPlot, PhysicalToDisplayConverter displayConverter, string id2)
        {
            CheckInitilization();

            var fields = new List<string>();

            if (HeaderColumns == null)
            {
                HeaderColumns = GetDefaultHeader();
            }

            var plotHeaders = GetHeaderColumnsFromPlotData(data);
            // Union keeps the existing header order and appends only unseen names. The sequence
            // comparison below is therefore true exactly when nothing new was added.
            var mergedColumns = HeaderColumns.Union(plotHeaders).ToList();

            if (!mergedColumns.SequenceEqual(HeaderColumns))
            {
                HeaderColumns = mergedColumns;
                Write(HeaderColumns);
            }

            foreach (var column in HeaderColumns)
            {
                var currentColumn = GetAdjustedColumn(column);

                switch (currentColumn)
                {
                    case "__Date/Time":
                        fields.Add(time.ToString());
                        break;
                    case "Cycle":
                        fields.Add("T");
                        break;
                    case "Range":
                        // The physical range is formatted with the invariant culture because the
                        // converter takes a string position and returns the display text.
                        var displayRange = displayConverter.CalculateDisplayRangePosition(physicalPlot.Range.ToString(CultureInfo.InvariantCulture));
                        fields.Add(displayRange);
                        break;
                    case "Row":
                        var displayRow = displayConverter.CalculateDisplayRowPosition(physicalPlot.Row.ToString(CultureInfo.InvariantCulture));
                        fields.Add(displayRow);
                        break;
                    case "ID2":
                        fields.Add(id2 ?? string.Empty);
                        break;
                    case "Weight":
                        if (data.Weight != null)
                        {
                            // Totals use the data-source formatter and the fixed data-source
                            // units, not the units stored on the data.
                            fields.Add(DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(
                                GrainGageDataUnits.WeightDataSourceFormatter,
                                GrainGageDataUnits.WeightDataSourceUnits,
                                data.Weight.GrainGageValue));
                        }
                        else
                        {
                            fields.Add(string.Empty);
                        }

                        break;
                    case "Moisture":
                        fields.Add(data.Moisture == null ? string.Empty : DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(
                            GrainGageDataUnits.MoistureDataSourceFormatter,
                            GrainGageDataUnits.MoistureDataSourceUnits,
                            data.Moisture.GrainGageValue));

                        break;
                    case "TestWeight":
                        fields.Add(data.TestWeight == null ? string.Empty : DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(
                            GrainGageDataUnits.TestWeightDataSourceFormatter,
                            GrainGageDataUnits.TestWeightDataSourceUnits,
                            data.TestWeight.GrainGageValue));

                        break;
                    default:
                        // Looks up the additional capture by the column name converted to a
                        // DevicePropertyIdentifier. Without a matching capture the cell is left
                        // empty.
                        fields.Add(data.TryGetAdditionalDataCapture((DevicePropertyIdentifier)column, out var capture)
                            ? DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(capture.Property.Formatter, capture.Property.DevicePropertyUnits, capture.Value)
                            : string.Empty);

                        break;
                }
            }

            Write(fields);
        }

        /// <summary>
        /// Writes one row for a single trait value. It fills only the date/time, position, ID2 and
        /// trait columns. Cycle, weight and every other column are left empty because they fall
        /// through to the default case.
        /// </summary>
        public async Task LogTraitData(IMapStorageAccess mapStorageAccess, IIdentifierContext identifierContext, TraitDataKey dataKey, string value)
        {
            var row = new List<string> { };
            // The local clock is read once, so every date/time cell in the row shares one
            // timestamp.
            var time = DateTime.Now;

            var plotPosition = new PlotPosition(dataKey.PlotKey.PlotRange, dataKey.PlotKey.PlotRow);

            foreach (var column in HeaderColumns)
            {
                var currentColumn = GetAdjustedColumn(column);

                switch (currentColumn)
                {
                    case "__Date/Time":
                        row.Add(time.ToString("O")); // round trip format.
                        break;
                    case "Range":
                        var displayRange = mapStorageAccess.PlotDisplayConverter.CalculateDisplayRangePosition(plotPosition.Range.ToString(CultureInfo.InvariantCulture));
                        row.Add(displayRange);
                        break;
                    case "Row":
                        var displayRow = mapStorageAccess.PlotDisplayConverter.CalculateDisplayRowPosition(plotPosition.Row.ToString(CultureInfo.InvariantCulture));
                        row.Add(displayRow);
                        break;
                    case "ID2":
                        // The ID2 lookup is awaited only when the header has an ID2 column.
                        // ConfigureAwait(false) means the rest of the loop and the Write may
                        // continue on a thread-pool thread.
                        var id2 = await identifierContext.GetId2Value(dataKey.PlotKey).ConfigureAwait(false);
                        row.Add(id2 ?? string.Empty);
                        break;
                    case "Trait Name":
                        row.Add(dataKey.TraitName ?? string.Empty);
                        break;
                    case "Trait Data":
                        row.Add(value ?? string.Empty);
                        break;
                    default:
                        row.Add(string.Empty);
                        break;
                }
            }

            Write(row);
        }

        /// <summary>
        /// Turns the typed trait value into text, then delegates to the string overload.
        /// </summary>
        public Task LogTraitData(IMapStorageAccess mapStorageAccess, IIdentifierContext identifierContext, TraitData data)
        {
            string sVal;
            switch (data.DataType)
            {
                case DataType.Int:
                    // The value must already be boxed as the matching CLR type. A value of a
                    // different type, for example a long under DataType.Int, logs an empty cell
                    // rather than failing.
                    sVal = data.Value is int i ? i.ToString(CultureInfo.CurrentCulture) : string.Empty;
                    break;
                case DataType.Float:
                    // Float values must be boxed doubles. They are formatted in the current
                    // culture, so the decimal separator follows the machine's locale.
                    sVal = data.Value is double d ? d.ToString(CultureInfo.CurrentCulture) : string.Empty;
                    break;
                case DataType.DateTime:
                    sVal = data.Value is DateTime dateTime ? dateTime.ToShortDateString() : string.Empty;
                    break;
                case DataType.String:
                    sVal = data.Value == null ? string.Empty : data.Value.ToString();
                    break;
                default:
                    // Any DataType outside these four throws before anything is written.
                    throw new ArgumentOutOfRangeException();
            }

            return LogTraitData(mapStorageAccess, identifierContext, data.TraitKey, sVal);
        }

        /// <summary>
        /// Orders a header: default columns first, then the extra names sorted with the default
        /// string comparer, then ID2, Trait Name and Trait Data. For example, with defaults
        /// [__Date/Time, Range, Row, Cycle, Weight] and input {Protein, Weight, ID2, Awn}, the
        /// result is the defaults, then Awn, Protein, then ID2, Trait Name, Trait Data.
        /// </summary>
        public IList<string> SortHeader(IEnumerable<string> newHeaders)
        {
            var headers = GetDefaultHeader();

            // Needs these at the end regardless
            var endingHeaders = GetEndingHeaders();

            if (newHeaders != null)
            {
                var newOrderedHeaders = newHeaders.OrderBy(x => x);
                // Names already in the defaults or in the ending set are skipped here, so each
                // appears only once in the result.
                foreach (var value in newOrderedHeaders.Where(value => !endingHeaders.Contains(value) && !headers.Contains(value)))
                {
                    headers.Add(value);
                }
            }

            foreach (var endingHeader in endingHeaders)
            {
                headers.Add(endingHeader);
            }

            return headers;
        }

        /// <summary>
        /// Replaces the header and writes it as a row.
        /// </summary>
        public void WriteHeader(IList<string> header)
        {
            CheckInitilization();

            // if the header hasn't changed, no need to rewrite it
            if (HeaderColumns != null && !HeaderColumns.Except(header).Any() && !header.Except(HeaderColumns).Any())
            {
                return;
            }

            // The assignment goes through the setter, so the stored order is SortHeader's order,
            // not the order passed in.
            HeaderColumns = header;

            if (HeaderColumns != null && HeaderColumns.Count > 0)
            {
                Write(HeaderColumns);
            }
        }

        public static IList<string> GetColumnNamesFromTraits(IList<Trait> traits)
        {
            return traits.Select(trait => trait.DisplayName).ToList();
        }

        /// <summary>
        /// Builds the default leading columns from the static flags. The date/time, range and row
        /// columns are always present. Cycle is added when weight or cycle data is enabled.
        /// Moisture and test weight are added only together with weight.
        /// </summary>
        public static IList<string> GetDefaultHeader()
        {
            // Always log
            var list = new List<string>
            {
                "__Date/Time",
                "Range",
                "Row"
            };

            if (_hasWeight || _hasCycleData)
            {
                list.Add("Cycle");
            }

            if (_hasWeight)
            {
                // With repetitive data the weight and moisture names gain a colon and today's
                // short date. TestWeight never gets this suffix.
                list.Add("Weight" + GetRepId());

                if (_hasMoisture)
                {
                    list.Add("Moisture" + GetRepId());
                }

                if (_hasTestWeight)
                {
                    list.Add("TestWeight");
                }
            }

            return list;
        }

        /// <summary>
        /// Every call returns a new list, so callers may change it without affecting the others.
        /// </summary>
        public static IList<string> GetEndingHeaders()
        {
            return new List<string>
            {
                "ID2",
                "Trait Name",
                "Trait Data",
            };
        }

        /// <summary>The get header columns from plot data.</summary>
        /// <param name="plotData">The plot data.</param>
        /// <returns>The list of columns names for log file.</returns>
        private static IList<string> GetHeaderColumnsFromPlotData(PlotData plotData)
        {
            // The cast holds because GetDefaultHeader builds a List<string>. Dependency names are
            // appended without de-duplication. Only additional-data names are checked, and callers
            // merge the result with Union.
            var list = (List<string>)GetDefaultHeader();

            if (plotData.Weight?.DependencyValues != null)
            {
                list.AddRange(plotData.Weight.DependencyValues.Values.Select(v => v.Property.DisplayName));
            }

            if (plotData.Moisture?.DependencyValues != null)
            {
                list.AddRange(plotData.Moisture.DependencyValues.Values.Select(v => v.Property.DisplayName));
            }

            if (plotData.TestWeight?.DependencyValues != null)
            {
                list.AddRange(plotData.TestWeight.DependencyValues.Values.Select(v => v.Property.DisplayName));
            }

            foreach (var additionalData in plotData.AdditionalData)
            {
                if (!list.Contains(additionalData.Capture.Property.DisplayName))
                {
                    list.Add(additionalData.Capture.Property.DisplayName);
                }
            }

            return list;
        }

        /// <summary>The get header columns from cycle data.</summary>
        /// <param name="cycleData">The cycle data.</param>
        /// <returns>The list of columns names for log file.</returns>
        public static IList<string> GetHeaderColumnsFromCycleData(CycleData cycleData)
        {
            // Same as the plot version, except that the dependencies attached to each
            // additional-data entry also become columns here.
            var list = (List<string>)GetDefaultHeader();

            if (cycleData.Weight?.DependencyValues != null)
            {
                list.AddRange(cycleData.Weight.DependencyValues.Values.Select(v => v.Property.DisplayName));
            }

            if (cycleData.Moisture?.DependencyValues != null)
            {
                list.AddRange(cycleData.Moisture.DependencyValues.Values.Select(v => v.Property.DisplayName));
            }

            if (cycleData.TestWeight?.DependencyValues != null)
            {
                list.AddRange(cycleData.TestWeight.DependencyValues.Values.Select(v => v.Property.DisplayName));
            }

            foreach (var additionalData in cycleData.AdditionalData)
            {
                if (!list.Contains(additionalData.Capture.Property.DisplayName))
                {
                    list.Add(additionalData.Capture.Property.DisplayName);
                }

                foreach (var dependency in additionalData.DependencyValues)
                {
                    if (!list.Contains(dependency.Value.Property.DisplayName))
                    {
                        list.Add(dependency.Value.Property.DisplayName);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Sets the static flags from the template and returns the default header followed by the
        /// template's columns. A null template returns an empty list and leaves every flag
        /// unchanged.
        /// </summary>
        public static IList<string> GetHeaderColumnsFromTemplate(Template template, bool grainGageConnected, bool hasCycleData)
        {
            var columnNames = new List<string>();

            if (template == null)
            {
                return columnNames;
            }

            // Moisture and test weight are switched off first and switched back on only if the
            // template has those reserved traits.
            _hasMoisture = false;
            _hasTestWeight = false;
            _hasCycleData = hasCycleData;

            // If there is no weight trait or no grain gage then weight columns shouldn't be added.
            if (template.DataSourcesAndDependencies == null || template.DataSourcesAndDependencies.Count == 0)
            {
                // Without data sources weight is off. Otherwise it is turned off when no grain
                // gauge is connected, and the loop then turns it on whenever the weight trait is
                // present. If a gauge is connected and no weight trait appears, the earlier value
                // is kept.
                _hasWeight = false;
            }
            else
            {
                if (!grainGageConnected)
                {
                    _hasWeight = false;
                }

                foreach (var traitAndDependencies in template.DataSourcesAndDependencies)
                {
                    if (traitAndDependencies.Key == ReservedTraits.WeightTrait)
                    {
                        // The repetitive flag is taken from the weight trait, so GetRepId starts
                        // adding the date suffix to the weight and moisture columns.
                        _hasRepetitiveData = traitAndDependencies.Key.Repetitive;
                        _hasWeight = true;
                    }
                    else if (traitAndDependencies.Key == ReservedTraits.MoistureTrait)
                    {
                        _hasMoisture = true;
                    }
                    else if (traitAndDependencies.Key == ReservedTraits.TestWeightTrait)
                    {
                        _hasTestWeight = true;
                    }
                    else
                    {
                        // Reserved traits are not added by name because the default header
                        // supplies their columns. Dependency names are added for every trait,
                        // reserved traits included.
                        columnNames.Add(traitAndDependencies.Key.DisplayName);
                    }

                    columnNames.AddRange(traitAndDependencies.Value.Select(t => t.DisplayName));
                }
            }

            // The default header is built after the flags are set, so it reflects this template.
            var list = (List<string>)GetDefaultHeader();
            list.AddRange(columnNames);
            return list;
        }

        [LocalizableAttribute(false)]
        public void Write(IList<string> fields)
        {
            lock (_writeLocker)
            {
                CheckInitilization();
                try
                {
                    // Only an IOException is caught and shown with Retry and Ignore options. Other
                    // exceptions, including the one from CheckInitilization, reach the caller.
                    _csvWriter.Write(fields);
                }
                catch (IOException ex)
                {
                    UserNotificationPost.SendError(
                        ex.Message,
                        Resource.BackupLog_Write_Failed_to_write_to_backup_log,
                        NotificationAction.ForAction(() => Retry(fields), Resource.MessageBtnRetry, true),
                        NotificationAction.NoOp(Resource.MessageBtn_Ignore));
                }
            }
        }

        /// <summary>
        /// Returns ":" plus the current short date in the current culture when data is repetitive,
        /// otherwise an empty string. The suffix is therefore recomputed each time a default header
        /// is built.
        /// </summary>
        private static string GetRepId()
        {
            if (_hasRepetitiveData)
            {
                return ":" + DateTime.Now.ToShortDateString();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Logs the error before throwing, so the failure shows in the log even if the caller
        /// swallows the exception.
        /// </summary>
        private void CheckInitilization()
        {
            if (!Initialized)
            {
                // ReSharper disable once LocalizableElement
                _logger.LogError(Resource.BackupLog_CheckInitilization_The_backup_logger_must_be_initialized_before_performing_this_operation);
                throw new InvalidOperationException(Resource.BackupLog_CheckInitilization_The_backup_logger_must_be_initialized_before_performing_this_operation);
            }
        }

        /// <summary>
        /// Maps date-suffixed weight and moisture column names back to their plain case names so
        /// the switch statements can match them. Any column containing both "Weight" and ":" is
        /// treated as the weight column, and that check runs before the moisture check.
        /// </summary>
        private string GetAdjustedColumn(string column)
        {
            var currentColumn = column;

            // Repetitive dates cause an issue with matching columns!
            // Only adjust columns we need to, nothing else!
            if (_hasRepetitiveData)
            {
                if (column.Contains("Weight") && column.Contains(":"))
                {
                    currentColumn = "Weight";
                }
                else if (column.Contains("Moisture") && column.Contains(":"))
                {
                    currentColumn = "Moisture";
                }
            }

            return currentColumn;
        }

        [LocalizableAttribute(false)]
        private void Retry(IList<string> fields)
        {
            Write(fields);

            var builder = new StringBuilder();
            foreach (var item in fields)
            {
                builder.Append(item + " ");
            }

            // ReSharper disable once LocalizableElement
            _logger.LogError("Failed to write: " + builder);
        }

        /// <summary>
        /// Read once when the type is initialized, so later culture changes are not reflected.
        /// </summary>
        public static readonly string ListSeperator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
        /// <summary>
        /// Static and shared by every instance. Weight starts enabled, and the other flags start
        /// false until Initialize or GetHeaderColumnsFromTemplate sets them.
        /// </summary>
        static bool _hasWeight = true;
        private static bool _hasCycleData;
        private static bool _hasMoisture;
        private static bool _hasRepetitiveData;
        private static bool _hasTestWeight;

        private readonly ILogger _logger;
        private readonly IPluginLicenseManager _mirusLicenseManager;
        private readonly ISettings _settings;
        private readonly object _writeLocker = new object(); // prevents writing to the stream multiple times at once.
        private ICsvWriter _csvWriter;
        /// <summary>
        /// Null until the header is first read or assigned. Read it only through HeaderColumns,
        /// which fills it lazily.
        /// </summary>
        private IList<string> _headerColumns;
    }
}
