/*
 * Keeps cell values and formatting in memory instead of writing them to a workbook, and serves
 * sub-ranges as child instances of the same type. Every indexer turns its arguments into a
 * WorksheetAddress and goes through Get, which creates a child on first request and returns that
 * same instance afterwards, so each child in turn caches its own children. Enumeration yields only
 * the children requested so far.
 */
using System.Collections;
using System.Drawing;

namespace ELBELIA.Alta.Map.Excel;

public class CellRangeCache(WorksheetAddress range) : ICellRange
{
    #region Property/Properties

    /// <summary>
    /// The cell on the row of Range.BottomRight in column Range.NextColumn, fetched through the
    /// same cache as the indexers.
    /// </summary>
    public ICellRange NextColumnCell => Get(new WorksheetAddress(new CellLocation(Range.BottomRight.Row, Range.NextColumn)));

    #endregion Property/Properties

    #region Field(s)

    private readonly Dictionary<WorksheetAddress, ICellRange> _data = new();

    #endregion Field(s)

    #region Method(s)

    public ICellRange SetAlignment(ContentAlignment alignment)
    {
        Alignment = alignment;
        return this;
    }

    public object? Value { get; set; }
    public float? FontSize { get; set; }
    public bool? Bold { get; set; }
    public bool? Underline { get; set; }
    public Color? FontColor { get; set; }
    public Color? Background { get; set; }
    public ContentAlignment Alignment { get; set; }

    public ICellRange this[string address]
    {
        get
        {
            var worksheetAddress = new WorksheetAddress(address);
            return Get(worksheetAddress);
        }
    }

    public ICellRange this[int row,
        int col]
    {
        get
        {
            var from = new CellLocation { Column = col, Row = row };
            return Get(new WorksheetAddress(from));
        }
    }

    public ICellRange this[int fromRow,
        int fromCol,
        int toRow,
        int toCol]
    {
        get
        {
            var from = new CellLocation { Row = fromRow, Column = fromCol };
            var to = new CellLocation { Row = toRow, Column = toCol };
            return Get(new WorksheetAddress { From = from, To = to });
        }
    }

    public WorksheetAddress Range { get; } = range;

    /// <summary>
    /// Each call overwrites all four properties, so omitted arguments reset font size, bold and
    /// underline to null rather than keeping earlier values.
    /// </summary>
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
        return this;
    }

    public ICellRange SetFontColor(Color color)
    {
        FontColor = color;
        return this;
    }

    public ICellRange SetBackground(Color color)
    {
        Background = color;
        return this;
    }

    public IEnumerator<ICellRange> GetEnumerator() => _data.Values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    #endregion Method(s)

    #region Private member(s)

    /// <summary>
    /// Addresses that compare equal share one child, so values set through one lookup are seen by
    /// every later lookup of that address.
    /// </summary>
    private ICellRange Get(WorksheetAddress range)
    {
        if (_data.ContainsKey(range))
        {
            return _data[range];
        }

        var cell = new CellRangeCache(range);
        _data.Add(range, cell);
        return cell;
    }

    #endregion Private member(s)
}
