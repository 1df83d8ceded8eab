using System;
using System.Collections.Generic;
using System.Drawing;

namespace ELBELIA.Alta.Map.Excel;

/// <summary>
/// A cell or rectangular block of cells; enumerating it yields its cells as ranges, and formatting
/// setters apply to every cell in it.
/// </summary>
public interface ICellRange : IEnumerable<ICellRange>
{
    /// <summary>
    /// Gets or sets the alignment to use for the cell.
    /// </summary>
    ContentAlignment Alignment { get; set; }

    /// <summary>
    /// Gets or sets the background color to use for the cell.
    /// </summary>
    Color? Background { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the cell should be bolded.
    /// </summary>
    bool? Bold { get; set; }

    /// <summary>
    /// Gets or sets the font color for the cell.
    /// </summary>
    Color? FontColor { get; set; }

    /// <summary>
    /// Gets or sets the font size for the cell. If null, the default font size for the worksheet is used.
    /// </summary>
    float? FontSize { get; set; }

    /// <summary>
    /// Gets the cell.
    /// </summary>
    /// <param name="address">The index of the cell to get. This can be an A1 address or R1C1 address</param>
    /// <returns>The cell at the specified index.</returns>
    ICellRange this[string address] { get; }

    /// <summary>
    /// Gets the cell at the specified row and column.
    /// </summary>
    /// <param name="row">The row of the cell to get.</param>
    /// <param name="col">The column of the cell to get.</param>
    /// <returns>The cell at the specified row and column.</returns>
    ICellRange this[int row, int col] { get; }

    /// <summary>
    /// Gets the cell range within the specified rows and columns inclusively.
    /// </summary>
    /// <param name="fromRow">The starting row of the cell range.</param>
    /// <param name="fromCol">The starting column of the cell range.</param>
    /// <param name="toRow">The ending row of the cell range.</param>
    /// <param name="toCol">The ending column of the cell range.</param>
    /// <returns>The cell range within the specified rows and columns, inclusive.</returns>
    ICellRange this[int fromRow, int fromCol, int toRow, int toCol] { get; }

    /// <summary>
    /// Gets the range of cells within this range.
    /// </summary>
    WorksheetAddress Range { get; }

    /// <summary>
    /// Gets or sets a value indicating whether the cell should be underlined.
    /// </summary>
    bool? Underline { get; set; }

    /// <summary>
    /// Gets or sets the value of the cell.
    /// </summary>
    object? Value { get; set; }

    /// <summary>
    /// Sets the alignment of the cell.
    /// </summary>
    /// <param name="alignment">The alignment to set.</param>
    /// <returns>The cell.</returns>
    ICellRange SetAlignment(ContentAlignment alignment);

    /// <summary>
    /// Sets the background color of the cell.
    /// </summary>
    /// <param name="color">The color to set the background to.</param>
    /// <returns>The cell.</returns>
    ICellRange SetBackground(Color color);

    /// <summary>
    /// Sets the font color of the cell.
    /// </summary>
    /// <param name="color">The color to set the font to.</param>
    /// <returns>The cell.</returns>
    ICellRange SetFontColor(Color color);

    /// <summary>
    /// Sets the value of the cell along with additional formatting options.
    /// </summary>
    /// <param name="value">The value to set in the cell.</param>
    /// <param name="fontSize">The font size to use for the cell. If null, the default font size for the worksheet is used.</param>
    /// <param name="bold">Whether the cell should be bolded. If null, the default bold setting for the worksheet is used.</param>
    /// <param name="underline">Whether the cell should be underlined. If null, the default underline setting for the worksheet is used.</param>
    /// <returns>The cell.</returns>
    ICellRange SetValue(object? value, float? fontSize = null, bool? isBold = null, bool? underline = null, bool hasTopBorder = false);
}
