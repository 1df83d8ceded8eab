/*
 * Presents an EPPlus worksheet as an ICellRange spanning all its cells. The Set methods record
 * values on this object and also pass them to worksheet.Cells, so they apply to the whole sheet.
 * Indexers instead return ExcelRangeWrapper objects for sub-ranges, cached by address so repeated
 * lookups reuse one wrapper. Enumeration walks worksheet.Cells and wraps each cell afresh.
 */
using System.Collections;
using System.Drawing;

using OfficeOpenXml;

namespace ELBELIA.Alta.Map.Excel;

internal class ExcelCellsWrapper(ExcelWorksheet worksheet) : ICellRange
{
    #region Public member(s)

    public IEnumerator<ICellRange> GetEnumerator() => new EnumeratorWrapper(worksheet.Cells.GetEnumerator());

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    ICellRange ICellRange.this[string address] => Get(new WorksheetAddress(address));
    ICellRange ICellRange.this[int row, int col] => Get(new WorksheetAddress(new CellLocation { Row = row, Column = col }));

    ICellRange ICellRange.this[int fromRow,
        int fromCol,
        int toRow,
        int toCol]
        => Get(new WorksheetAddress
               {
                   From = new CellLocation { Row = fromRow, Column = fromCol },
                   To = new CellLocation { Row = toRow, Column = toCol }
               });

    /// <summary>
    /// Range is the default WorksheetAddress rather than an address computed from the sheet's
    /// cells.
    /// </summary>
    public WorksheetAddress Range => default;

    public ICellRange SetValue(object? value,
                               float? fontSize = null,
                               bool? isBold = null,
                               bool? underline = null,
                               bool hasTopBorder = false)
    {
        Value = value;
        FontSize = fontSize;
        Bold = isBold;
        Underline = underline;
        worksheet.Cells.SetValue(value, fontSize, isBold, underline, hasTopBorder);
        return this;
    }

    public ICellRange SetFontColor(Color color)
    {
        FontColor = color;
        worksheet.Cells.SetFontColor(color);
        return this;
    }

    public ICellRange SetBackground(Color color)
    {
        Background = color;
        worksheet.Cells.SetBackground(color);
        return this;
    }

    public ICellRange SetAlignment(ContentAlignment alignment)
    {
        worksheet.Cells.SetAlignment(alignment);
        return this;
    }

    /// <summary>
    /// Assigning these properties directly changes only the stored copy; only the Set methods reach
    /// the worksheet.
    /// </summary>
    public object? Value { get; set; }
    public float? FontSize { get; set; }
    public bool? Bold { get; set; }
    public bool? Underline { get; set; }
    public Color? FontColor { get; set; }
    public Color? Background { get; set; }

    /// <summary>
    /// Unlike the properties above, alignment is not stored here but read and written through
    /// worksheet.Cells each time.
    /// </summary>
    public ContentAlignment Alignment
    {
        get => worksheet.Cells.GetAlignment();
        set => worksheet.Cells.SetAlignment(value);
    }

    #endregion Public member(s)

    #region Private member(s)

    private readonly Dictionary<WorksheetAddress, ExcelRangeWrapper> _cache = new();

    /// <summary>
    /// Each new address gets a wrapper over worksheet.Cells indexed by that address text, kept for
    /// later calls.
    /// </summary>
    private ICellRange Get(WorksheetAddress worksheetAddress)
    {
        if (_cache.ContainsKey(worksheetAddress))
        {
            return _cache[worksheetAddress];
        }

        _cache.Add(worksheetAddress, new ExcelRangeWrapper(worksheet.Cells[worksheetAddress.Address]));
        return _cache[worksheetAddress];
    }

    #endregion Private member(s)

    #region Nested type: EnumeratorWrapper

    internal class EnumeratorWrapper(IEnumerator<ExcelRangeBase> enumerator) : IEnumerator<ICellRange>
    {
        public void Dispose() => enumerator.Dispose();

        public bool MoveNext() => enumerator.MoveNext();

        public void Reset() => enumerator.Reset();

        /// <summary>
        /// Each read of Current builds a new wrapper, so objects from enumeration are not the
        /// cached ones the indexers return.
        /// </summary>
        public ICellRange Current => new ExcelRangeWrapper(enumerator.Current);

        object IEnumerator.Current => Current;
    }

    #endregion Nested type: EnumeratorWrapper
}
