/*
 * Adapts an EPPlus range to the ICellRange interface. Each property reads or writes the underlying
 * range or its style, and the Set methods return the wrapper so calls can be chained. Enumeration
 * goes through the cell enumerator nested in ExcelCellsWrapper, and the indexers wrap sub-ranges
 * in new wrappers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace ELBELIA.Alta.Map.Excel
{
    internal class ExcelRangeWrapper : ICellRange
    {
        private readonly ExcelRangeBase _range;

        public ExcelRangeWrapper(ExcelRangeBase range)
        {
            _range = range;
        }

        /// <summary>
        /// The cast yields null when the wrapped object is a base range but not an ExcelRange, and
        /// every indexer then returns null instead of a sub-range.
        /// </summary>
        private ExcelRange ExcelRange => _range as ExcelRange;

        public IEnumerator<ICellRange> GetEnumerator()
        {
            return new ExcelCellsWrapper.EnumeratorWrapper(_range);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Each indexer wraps the addressed sub-range in a new wrapper, so the font and background
        /// colors cached in this wrapper do not carry over to it.
        /// </summary>
        ICellRange ICellRange.this[string address] => ExcelRange == null ? null : new ExcelRangeWrapper(ExcelRange[address]);

        ICellRange ICellRange.this[int row, int col] => ExcelRange == null ? null : new ExcelRangeWrapper(ExcelRange[row, col]);

        ICellRange ICellRange.this[int fromRow, int fromCol, int toRow, int toCol] 
            => ExcelRange == null ? null : new ExcelRangeWrapper(ExcelRange[fromRow, fromCol, toRow, toCol]);

        public WorksheetAddress Range => new WorksheetAddress(_range.Address);

        

        /// <summary>
        /// This first assigns the nullable style properties, whose setters skip null, and then
        /// passes the same arguments to the range's own SetValue; only that call receives
        /// hasTopBorder.
        /// </summary>
        public ICellRange SetValue(object value, float? fontSize = null, bool? isBold = null, bool? underline = null, bool hasTopBorder = false)
        {
            Value = value;
            FontSize = fontSize;
            Bold = isBold;
            Underline = underline;
            _range.SetValue(value, fontSize, isBold, underline, hasTopBorder);
            return this;
        }

        

        public ICellRange SetFontColor(Color color)
        {
            FontColor = color;
            _range.SetFontColor(color);
            return this;
        }

        public ICellRange SetBackground(Color color)
        {
            Background = color;
            _range.SetBackground(color);
            return this;
        }

        /// <summary>
        /// Unlike the other Set methods, nothing is stored in the wrapper here; Alignment always
        /// reads back from the range.
        /// </summary>
        public ICellRange SetAlignment(ContentAlignment alignment)
        {
            _range.SetAlignment(alignment);
            return this;
        }

        public object Value {
            get => _range.Value;
            set => _range.Value = value;
        }

        /// <summary>
        /// Setting null leaves the current font size as it is, so null means keep rather than
        /// clear; Bold and Underline behave the same way.
        /// </summary>
        public float? FontSize {
            get => _range.Style.Font.Size;
            set {
                if (value.HasValue)
                {
                    _range.Style.Font.Size = value.Value;
                }
            }
        }

        public bool? Bold {
            get => _range.Style.Font.Bold;
            set {
                if (value.HasValue)
                {
                    _range.Style.Font.Bold = value.Value;
                }
            }
        }

        public bool? Underline {
            get => _range.Style.Font.UnderLine;
            set {
                if (value.HasValue)
                {
                    _range.Style.Font.UnderLine = value.Value;
                }
            }
        }

        /// <summary>
        /// This is the last color set through this wrapper. The getter returns it rather than the
        /// range's real font color, so a color applied by other means is not seen here.
        /// </summary>
        private Color? _color;
        public Color? FontColor {
            get => _color;
            set {
                _color = value;
                if (value.HasValue)
                {
                    _range.Style.Font.Color.SetColor(value.Value);
                }
            }
        }

        private Color? _bgColor;
        public Color? Background {
            get => _bgColor;
            set {
                // The stored value changes even for null, but a null leaves the existing fill on
                // the sheet untouched.
                _bgColor = value;
                if (value.HasValue)
                {
                    // EPPlus rejects a fill color while no pattern type is set, so the pattern is
                    // made solid before the color is applied.
                    _range.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    _range.Style.Fill.BackgroundColor.SetColor(value.Value);
                }
            }
        }

        public ContentAlignment Alignment {
            get => _range.GetAlignment();
            set => _range.SetAlignment(value);
        }
    }
}
