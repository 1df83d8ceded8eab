/*
 * Infers, from the rows of a parsed CSV payload, what type each column holds and which
 * whole-number columns most likely give a field grid's range and row coordinates, with their
 * start, size and step. RunAnalysis must be called first: it walks up to 20000 rows, narrows each
 * column's type cell by cell, records the distinct integers seen per column, and flags integer
 * columns whose cells carry an x. The range/row search, the Determine methods and IntegerColumns
 * all read those shared dictionaries, and IntegerColumns throws until a column type has been
 * recorded. Duplicate and reserved header names are checked at the start of each analysis.
 */
using System.Collections.Frozen;
using System.Globalization;
using DorneBex.Core;
using DorneBex.Core.Csv;
using Microsoft.Extensions.Logging;
using Destructurama.Attributed;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices;

namespace ELBELIA.Alta.Map;

public partial class CsvImportAnalysis
{
    public const string FillerChar = "x";

    /// <summary>
    /// Rows visited, empty ones included, before RunAnalysis stops reading and marks the result
    /// partial.
    /// </summary>
    private const int MaxLineAnalysis = 20000;
    /// <summary>
    /// Largest distinct-value count a name-matched column may have and still be accepted by
    /// FindBestCandidate.
    /// </summary>
    private const int MaxSize = 999;

    private readonly ILogger _logger;
    /// <summary>
    /// Per column index: the distinct integers seen in that column, plus whether the list has
    /// already been sorted by GetSortedValues. Entries exist only for columns where an
    /// integer-parsable cell was met.
    /// </summary>
    private readonly Dictionary<int, Tuple<List<int>, bool>> _distinctValues = [];
    /// <summary>
    /// Per column index: the currently inferred type. A non-empty map is what AnalysisRan and
    /// IntegerColumns take as proof that an analysis has run.
    /// </summary>
    private readonly Dictionary<int, DataType> _headerToTypes = [];
    /// <summary>
    /// Column indices whose integer cells contained an x; entries are only ever stored as true and
    /// are removed when the column leaves the Int or DateTime path.
    /// </summary>
    private readonly Dictionary<int, bool> _isFourRowCandidate = [];

    /// <summary>
    /// Matched exactly and case-sensitively by ContainsReservedNameColumns; the list is public and
    /// mutable, so additions change what counts as reserved.
    /// </summary>
    public readonly List<string> ReservedTraitList =
    [
        "Weight",
        "Moisture",
        "TestWeight",
        "HopperWeight",
        ReservedTraits.TestWeightTrait.DisplayName,
        "__QuickNote",
        "Harvest Sequence"
    ];

    public CsvImportAnalysis(CsvPayload payload, ILogger<CsvImportAnalysis> logger)
    {
        Payload = payload ?? throw new ArgumentNullException(nameof(payload));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public bool AnalysisRan => _headerToTypes.Count > 0;

    /// <summary>
    /// Null until a duplicate is found; each matching pair adds one entry, so a name present three
    /// times is listed three times.
    /// </summary>
    public List<string> DuplicateHeaderNames { get; private set; }

    /// <summary>
    /// Set by FindBestRangeRowCandidates; neighbour and left-most fallback choices leave it false.
    /// </summary>
    public bool FoundEligibleRangeRowCandidates { get; private set; }

    public bool HasDuplicateHeaderColumns { get; private set; }

    public bool HasFillerData =>
        _isFourRowCandidate.Count > 0;

    public bool HasReservedHeaderColumns { get; private set; }

    public List<string> IntegerColumns
    {
        get
        {
            if (_headerToTypes is null || _headerToTypes.Count == 0)
            {
                throw new InvalidOperationException(Resource.Analysis_must_be_run_prior_to_retrieving_integer_columns);
            }

            // Names are looked up by position in Payload.Header, so a duplicated name appears once
            // per Int column. FindBestRangeRowCandidates indexes into this list, not into the
            // header.
            return _headerToTypes
                .Where(item => item.Value == DataType.Int)
                .Select(item => Payload.Header[item.Key])
                .ToList();
        }
    }

    /// <summary>
    /// Set by RunAnalysis when the row cap was exceeded; it switches DetermineSize from counting
    /// distinct values to measuring their span.
    /// </summary>
    public bool IsPartial { get; private set; }

    public List<string> ReservedHeaderNames { get; private set; }

    internal CsvPayload Payload { get; }

    private static int FindIndex(IReadOnlyList<string> candidateColumns, int excludeIndex, params string[] patterns)
    {
        var columnIndex = -1;
        var localPatterns = patterns.Select(item => item.ToUpperInvariant()).ToList();
        for (var index = 0; index < candidateColumns.Count; index++)
        {
            var column = candidateColumns[index];
            if (index == excludeIndex)
            {
                continue;
            }

            if (!localPatterns.Any(pattern => pattern.Contains('@')
                ? column.ToUpperInvariant().Trim().Equals(pattern.Replace("@", string.Empty))
                : column.ToUpperInvariant().Contains(pattern)))
            {
                continue;
            }

            columnIndex = index;
        }

        return columnIndex;
    }

    private static bool TryParseInteger(string column, out int integerValue)
    {
        // Filler is trimmed first, so integers carrying filler still count as integers; parsing
        // follows the current culture.
        column = PhysicalToDisplayConverter.TrimFillerChar(column);
        return int.TryParse(column, NumberStyles.Integer, CultureInfo.CurrentCulture, out integerValue);
    }

    /// <summary>
    /// The narrowest type the value reads as: a whole number (filler characters allowed), then a
    /// decimal number, then a date, otherwise text.
    /// </summary>
    private static DataType GetDataType(string column)
    {
        if (TryParseInteger(column, out _))
        {
            return DataType.Int;
        }

        // Reached only when the integer parse failed, for example a value with a fraction or
        // exponent, or one beyond the int range.
        if (double.TryParse(column, NumberStyles.Float, CultureInfo.CurrentCulture, out _))
        {
            return DataType.Float;
        }

        return DateTime.TryParse(column, CultureInfo.CurrentCulture, DateTimeStyles.None, out _) ? DataType.DateTime : DataType.String;
    }

    /// <summary>
    /// Step between neighbouring values of a column. With recorded values it is the gap between the
    /// two smallest, at least 1: {3, 5, 7} gives 2. A single recorded value gives itself unless it
    /// is 0 or 1. Otherwise it falls back to the difference between the first two rows reaching the
    /// column; a blank name, unknown column or missing data gives 1.
    /// </summary>
    public int DetermineIncrement(string column)
    {
        if (string.IsNullOrWhiteSpace(column))
        {
            return 1;
        }

        var columnIndex = Payload.Header.IndexOf(column);
        if (columnIndex < 0)
        {
            return 1;
        }

        if (_distinctValues.ContainsKey(columnIndex))
        {
            // Sorts the shared list in place on first use; later calls reuse it.
            var values = GetSortedValues(columnIndex);
            if (values.Count > 1)
            {
                return Math.Max(1, Math.Abs(values[1] - values[0]));
            }
            if (values.Count == 1)
            {
                return values[0] == 0 || values[0] == 1 ? 1 : values[0];
            }
        }

        if (Payload.Data is null || !Payload.Data.Any())
        {
            return 1;
        }

        var first = -1;
        try
        {
            // Rows too short for the column are skipped; the first usable row sets the base and
            // the second returns at once, so later rows are never read. A non-integer cell raises
            // FormatException, caught below to yield 1.
            foreach (var row in Payload.Data)
            {
                if (row.Count <= columnIndex)
                {
                    continue;
                }

                if (first < 0)
                {
                    first = int.Parse(row[columnIndex]);
                    continue;
                }

                return Math.Max(1, Math.Abs(int.Parse(row[columnIndex]) - first));
            }
        }
        catch (FormatException)
        {
            return 1;
        }

        return 1;
    }

    /// <summary>
    /// Number of positions along a column. After a full analysis it is the count of distinct
    /// values. After a partial one, values may be missing from the middle, so it uses the span max
    /// − min + 1 instead, integer-divided by the step when that exceeds 1: min 1, max 40, step 1
    /// gives 40. Blank or unknown names and columns without recorded values give 1.
    /// </summary>
    public int DetermineSize(string column)
    {
        if (string.IsNullOrWhiteSpace(column))
        {
            return 1;
        }

        var columnIndex = Payload.Header.IndexOf(column);
        if (columnIndex < 0)
        {
            return 1;
        }

        if (IsPartial && _distinctValues.ContainsKey(columnIndex))
        {
            var residualColumnValues = GetSortedValues(columnIndex);
            var partialSize = residualColumnValues.Last() - residualColumnValues.First() + 1;
            var increment = DetermineIncrement(column);
            if (increment > 1)
            {
                partialSize /= increment;
            }

            return partialSize;
        }

        if (_distinctValues.ContainsKey(columnIndex))
        {
            return _distinctValues[columnIndex].Item1.Count;
        }

        return 1;
    }

    /// <summary>
    /// Smallest recorded value of the column, or 1 when the name is blank, unknown or has no
    /// recorded integers.
    /// </summary>
    public int DetermineStart(string column)
    {
        if (string.IsNullOrWhiteSpace(column))
        {
            return 1;
        }

        var columnIndex = Payload.Header.IndexOf(column);
        if (columnIndex < 0)
        {
            return 1;
        }

        var values = _distinctValues.ContainsKey(columnIndex) ? GetSortedValues(columnIndex) : null;
        if (values is null || values.Count == 0)
        {
            return 1;
        }

        return values.First();
    }

    /// <summary>
    /// Picks range and row column names from IntegerColumns, so it throws if no analysis has run.
    /// It tries, in order: both found by header-name patterns; one found by name plus a companion
    /// whose size fits; two columns whose distinct counts multiply to the row count; and finally
    /// the left-most integer columns.
    /// </summary>
    public Tuple<string, string> FindBestRangeRowCandidates()
    {
        FoundEligibleRangeRowCandidates = false;

        var foundRangeColumn = -1;
        var foundRowColumn = -1;
        var integerColumns = IntegerColumns;
        // Pattern groups are tried in priority order; within a group any pattern may match, and @
        // marks an exact whole-header match.
        List<string[]> rangePatterns =
        [
            ["Range", "RNG"],
            ["ABSR"],
            [Resource.Range],
            ["@Y"]
        ];

        List<string[]> rowPatterns =
        [
            ["Row"],
            ["ABSC"],
            [Resource.Row],
            ["@" + Resource.Plot,"PASS"],
            ["COL"],
            ["@PLOT","@X"]
        ];

        // Both results are positions in integerColumns, searched independently, so one header
        // could satisfy both.
        foundRangeColumn = FindBestCandidate(rangePatterns, integerColumns);
        foundRowColumn = FindBestCandidate(rowPatterns, integerColumns);

        if (foundRangeColumn >= 0 && foundRowColumn >= 0)
        {
            FoundEligibleRangeRowCandidates = true;
            return new Tuple<string, string>(integerColumns[foundRangeColumn], integerColumns[foundRowColumn]);
        }

        // look for a companion column for the range
        if (foundRangeColumn >= 0)
        {
            var foundRow = FindBestCompanion(integerColumns, integerColumns[foundRangeColumn]);
            if (foundRow is not null)
            {
                FoundEligibleRangeRowCandidates = true;
                return new Tuple<string, string>(integerColumns[foundRangeColumn], foundRow);
            }

            // Without a fitting companion the right neighbour, then the left, is used, and with a
            // single integer column the same column is returned twice.
            if (foundRangeColumn + 1 < integerColumns.Count)
            {
                return new Tuple<string, string>(integerColumns[foundRangeColumn], integerColumns[foundRangeColumn+1]);
            }

            if (foundRangeColumn - 1 >= 0)
            {
                return new Tuple<string, string>(integerColumns[foundRangeColumn], integerColumns[foundRangeColumn-1]);
            }

            return new Tuple<string, string>(integerColumns[foundRangeColumn], integerColumns[foundRangeColumn]);
        }

        if (foundRowColumn >= 0)
        {
            var foundRange = FindBestCompanion(integerColumns, integerColumns[foundRowColumn]);
            if (foundRange is not null)
            {
                FoundEligibleRangeRowCandidates = true;
                return new Tuple<string, string>(foundRange, integerColumns[foundRowColumn]);
            }

            // Only the left neighbour is tried here; if the row column is first and has no
            // companion, the search continues below with foundRowColumn still set.
            if (foundRowColumn - 1 >= 0)
            {
                return new Tuple<string, string>(integerColumns[foundRowColumn - 1], integerColumns[foundRowColumn]);
            }
        }

        // Counts all data rows, empty ones included. An exact product is tried before allowing a
        // difference of one.
        var estimatedPlotCount = Payload.Data.Count();
        // look for a exact pair
        var pair = FindBestPair(integerColumns, estimatedPlotCount, 0)
            ?? FindBestPair(integerColumns, estimatedPlotCount, 1);

        if (pair is not null)
        {
            return pair;
        }

        // just default to left-most candidates
        for (var index = 0; index < integerColumns.Count; index++)
        {
            if (foundRangeColumn < 0)
            {
                foundRangeColumn = index;
                continue;
            }

            if (foundRowColumn >= 0 || index == foundRangeColumn)
            {
                continue;
            }

            foundRowColumn = index;
        }

        if (foundRangeColumn >= 0 && foundRowColumn >= 0)
        {
            return new Tuple<string, string>(integerColumns[foundRangeColumn], integerColumns[foundRowColumn]);
        }

        // Reached only with fewer than two integer columns; the missing side falls back to
        // position 0.
        if (foundRangeColumn < 0)
        {
            foundRangeColumn = 0;
        }

        if (foundRowColumn < 0)
        {
            foundRowColumn = 0;
        }

        return new Tuple<string, string>(integerColumns[foundRangeColumn], integerColumns[foundRowColumn]);
    }

    public DataType GetHeaderType(string currentHeader)
    {
        // Uses the first header with this name; an unknown name or a column not yet analysed reads
        // as String.
        var index = Payload.Header.IndexOf(currentHeader);
        if (index >= 0 && _headerToTypes.ContainsKey(index))
        {
            return _headerToTypes[index];
        }

        return DataType.String;
    }

    public bool IsFillerCandidate(string columnHeader)
    {
        // IndexOf gives -1 for an unknown name, which is never a key, so such names return false.
        var index = Payload.Header.IndexOf(columnHeader);
        return _isFourRowCandidate.ContainsKey(index) && _isFourRowCandidate[index];
    }

    public event EventHandler<ProgressEventArgs> ProgressChanged;

    public void RunAnalysis()
    {
        RunAnalysis(CancellationToken.None);
    }

    public void RunAnalysis(CancellationToken token)
    {
        // Only the type map is cleared here; distinct values, filler flags and header name lists
        // from an earlier run are kept.
        _headerToTypes.Clear();
        var emptyRowCounter = 0;

        HasDuplicateHeaderColumns = ContainsDuplicateColumns();
        HasReservedHeaderColumns = ContainsReservedNameColumns();

        // The total only feeds progress events and is taken by a separate enumeration of
        // Payload.Data.
        var totalRowCount = Payload.Data.Count();
        foreach (var row in Payload.Data)
        {
            // Empty rows advance the counter and count towards the cap but are not analysed and
            // raise no progress event.
            var emptyRow = row.All(string.IsNullOrEmpty);
            if (emptyRow)
            {
                emptyRowCounter++;
                continue;
            }

            var stringColumnCount = AnalyzeRowData(token, row);
            emptyRowCounter++;
            // Stops once every header position in this row sits in a String column, since String
            // types never change afterwards.
            if (stringColumnCount == Payload.Header.Count)
            {
                _logger.LogWarning("The payload appears to only contain string values.");
                break;
            }

            // The row that pushes the counter past the cap has already been analysed; the loop
            // ends without a progress event for it.
            if (emptyRowCounter > MaxLineAnalysis)
            {
                break;
            }

            RaiseProgressChanged(new ProgressEventArgs(emptyRowCounter, totalRowCount));
        }

        if (emptyRowCounter > MaxLineAnalysis)
        {
            IsPartial = true;
            // The last row is analysed too, so its values join the extremes DetermineSize uses for
            // the partial span.
            AnalyzeRowData(token, Payload.Data.Last());
        }
        else
        {
            IsPartial = false;
        }
    }

    /// <summary>
    /// Virtual so a subclass can intercept progress; nothing is raised without subscribers.
    /// </summary>
    protected virtual void RaiseProgressChanged(ProgressEventArgs e)
    {
        ProgressChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Folds one row into the per-column state by position and returns how many cells fall in
    /// String columns. A column's type is guessed from the first cell met, so an empty first cell
    /// makes it String for good. Later, Float turns into String on a date or text cell, and an Int
    /// or DateTime column takes the type of any differing cell: 2.5 moves Int to Float, an empty
    /// cell moves it to String. Cancellation throws from the per-cell check, keeping state gathered
    /// so far.
    /// </summary>
    private int AnalyzeRowData(CancellationToken token, IEnumerable<string> row)
    {
        var stringColumnCount = 0;
        var columnIndex = 0;
        foreach (var column in row)
        {
            token.ThrowIfCancellationRequested();

            try
            {
                // first time ever encountering this column type, so let's "guess" based on this first row
                if (!_headerToTypes.ContainsKey(columnIndex))
                {
                    _headerToTypes.TryAdd(columnIndex, GetDataType(column));
                }

                var currentHeaderType = _headerToTypes[columnIndex];

                // No point in looking at non-numeric columns
                if (currentHeaderType == DataType.String)
                {
                    stringColumnCount++;
                    continue;
                }

                var rowDataType = GetDataType(column);
                // Integer cells are recorded whatever the column's type, so a Float column also
                // collects its whole-number values.
                if (rowDataType == DataType.Int)
                {
                    // A cell counts as carrying filler when it contains x or X yet still parses as
                    // an integer after filler trimming.
                    if (column.ToLowerInvariant().Contains("x") && !_isFourRowCandidate.ContainsKey(columnIndex))
                    {
                        _isFourRowCandidate.Add(columnIndex, true);
                    }

                    TryParseInteger(column, out var integerValue); // will just pass in 0 for strings
                    InvalidateColumnData(columnIndex, integerValue);
                }

                // The new row data type and the initial assumption match...nothing changed in this regards
                if (rowDataType == currentHeaderType)
                {
                    continue;
                }

                // Float absorbs integer cells and stays Float; only dates or text demote it to
                // String.
                if (currentHeaderType == DataType.Float)
                {
                    if (rowDataType == DataType.DateTime)
                    {
                        _headerToTypes[columnIndex] = DataType.String;
                    }

                    if (rowDataType == DataType.String)
                    {
                        _headerToTypes[columnIndex] = DataType.String;
                    }

                    continue;
                }

                // At this point, we are finding data of a totally different type than currently assigned.
                // The primary assumed an integer, but we just found a decimal or some non-numeric value.
                // So overwrite this assumption.
                if (_isFourRowCandidate.ContainsKey(columnIndex))
                {
                    _isFourRowCandidate.Remove(columnIndex);
                }

                _headerToTypes[columnIndex] = rowDataType;
            }
            finally
            {
                // In finally so the position advances on every continue as well, keeping each cell
                // aligned with its header index.
                columnIndex++;
            }
        }

        return stringColumnCount;
    }

    /// <summary>
    /// Compares every pair of header names with ordinal, case-sensitive equality;
    /// DuplicateHeaderNames is created only on the first hit.
    /// </summary>
    private bool ContainsDuplicateColumns()
    {
        for (var i = 0; i < Payload.Header.Count - 1; i++)
        {
            for (var j = i + 1; j <= Payload.Header.Count - 1; j++)
            {
                if (!Payload.Header[i].Equals(Payload.Header[j]))
                {
                    continue;
                }

                DuplicateHeaderNames ??= [];
                DuplicateHeaderNames.Add(Payload.Header[i]);
            }
        }

        if (DuplicateHeaderNames is not null && DuplicateHeaderNames!.Count > 0)
        {
            return true;
        }

        return false;
    }

    private bool ContainsReservedNameColumns()
    {
        // Adds every header found in ReservedTraitList, once per occurrence, to
        // ReservedHeaderNames.
        for (var i = 0; i <= Payload.Header.Count - 1; i++)
        {
            if (!ReservedTraitList.Contains(Payload.Header[i]))
            {
                continue;
            }

            ReservedHeaderNames ??= [];
            ReservedHeaderNames.Add(Payload.Header[i]);
        }
        return ReservedHeaderNames is not null && ReservedHeaderNames.Count > 0;
    }

    /// <summary>
    /// Tries each pattern group in turn and stops at the first column whose recorded distinct count
    /// is at most MaxSize. A match lacking recorded values also stops the search and is still
    /// returned. If no group stops it, the result is whatever the last group produced, which may be
    /// -1 or a column with more than MaxSize values.
    /// </summary>
    private int FindBestCandidate(
        IEnumerable<string[]> patterns,
        IReadOnlyList<string> candidateColumns,
        int excludeIndex = -1)
    {
        var foundColumnIndex = -1;

        foreach (var pattern in patterns)
        {
            foundColumnIndex = FindIndex(candidateColumns, excludeIndex, pattern);
            if (foundColumnIndex < 0)
            {
                continue;
            }

            var columnHeader = candidateColumns[foundColumnIndex];
            var index = Payload.Header.IndexOf(columnHeader);
            if (index < 0 || !_distinctValues.ContainsKey(index))
            {
                // Bail out because something is wrong
                break;
            }

            // We want to skip header matches that are greater than 999
            var rangeValues = _distinctValues[index].Item1.Count;
            if (rangeValues <= MaxSize)
            {
                // we have what we need
                break;
            }
        }

        return foundColumnIndex;
    }

    private string FindBestCompanion(
        IEnumerable<string> candidateColumns,
        string candidateColumn)
    {
        // find the other column such that it matches this range
        // which will have the same count of values
        var range = DetermineSize(candidateColumn);
        var rowCount = Payload.Data.Count();
        // Expected companion size is rows divided by this column's size: 120 rows with 10 ranges
        // expects 12, so the first other column sized 11 to 13, and above 1, is accepted.
        var columnValueCount = rowCount / Math.Max(1, range);

        foreach (var column in candidateColumns)
        {
            if (column == candidateColumn)
            {
                continue; // skip this itself
            }

            // Irrelevant if we don't have data for this column, so skip it
            var columnIndex = Payload.Header.IndexOf(column);
            if (!_distinctValues.ContainsKey(columnIndex))
            {
                continue;
            }

            // calculate the range of values
            var rowValue = DetermineSize(column);

            // the counts must match each other to be considered
            if (rowValue <= 1 || rowValue < columnValueCount - 1 || rowValue > columnValueCount + 1)
            {
                continue;
            }

            return column;
        }

        return null;
    }

    /// <summary>
    /// Returns the first two candidate columns among the recorded ones whose distinct counts
    /// multiply to within tolerance of the row estimate: 10 and 12 values fit 120 rows exactly, or
    /// 119 and 121 at tolerance 1. Only an exact product sets FoundEligibleRangeRowCandidates.
    /// Nothing keeps the two entries apart, so a column can pair with itself when its count squared
    /// fits.
    /// </summary>
    private Tuple<string, string> FindBestPair(
        IList<string> candidateColumns,
        int totalPlotEstimate,
        int tolerance = 1)
    {
        foreach (var item1 in _distinctValues)
        {
            if (item1.Value.Item1 is null || item1.Value.Item1.Count == 0)
            {
                continue;
            }

            if (!candidateColumns.Contains(Payload.Header[item1.Key]))
            {
                continue;
            }
            foreach (var item2 in _distinctValues)
            {
                if (!candidateColumns.Contains(Payload.Header[item2.Key]))
                {
                    continue;
                }

                var product = item1.Value.Item1.Count * item2.Value.Item1.Count;
                if (Math.Abs(totalPlotEstimate - product) > tolerance)
                {
                    continue;
                }

                if (totalPlotEstimate == product)
                {
                    FoundEligibleRangeRowCandidates = true;
                }

                var column1 = Payload.Header[item1.Key];
                var column2 = Payload.Header[item2.Key];
                return new(column1, column2);
            }
        }

        return null;
    }

    private List<int> GetSortedValues(int headerIndex)
    {
        // Sorts the live list in place once and stores a new tuple marking it sorted; callers
        // receive the same list instance the analysis adds to.
        var distinctValues = _distinctValues[headerIndex].Item1;
        var areAlreadySorted = _distinctValues[headerIndex].Item2;
        if (!areAlreadySorted)
        {
            distinctValues.Sort();
            _distinctValues[headerIndex] = new(distinctValues, true);
        }

        return distinctValues;
    }

    private void InvalidateColumnData(int headerIndex, int value)
    {
        // Creates an unsorted entry on first use; duplicates are skipped by a linear search of the
        // list.
        if (!_distinctValues.ContainsKey(headerIndex))
        {
            _distinctValues.TryAdd(headerIndex, new([], false));
        }

        if (!_distinctValues[headerIndex].Item1.Contains(value))
        {
            _distinctValues[headerIndex].Item1.Add(value);
        }
    }
}
