/*
 * Adapts an EPPlus worksheet to IWorksheet. Cells come from an ExcelCellsWrapper that is created
 * on first access and then reused. Each Row call returns a fresh RowWrapper, and RowWrapper
 * equality defers to the wrapped EPPlus row object.
 */
using System;
using OfficeOpenXml;

namespace ELBELIA.Alta.Map.Excel
{
    internal class ExcelWorksheetWrapper : IWorksheet
    {
        private readonly ExcelWorksheet _worksheet;
        private ICellRange _cells;

        public ExcelWorksheetWrapper(ExcelWorksheet worksheet)
        {
            _worksheet = worksheet;
        }

        public ICellRange Cells => _cells ?? (_cells = new ExcelCellsWrapper(_worksheet));

        /// <summary>
        /// A new wrapper on every call, so compare rows with the equality members below rather than
        /// by reference.
        /// </summary>
        public IWorksheetRow Row(int row) => new RowWrapper(_worksheet.Row(row));

        public String Name => _worksheet.Name;

        public class RowWrapper : IWorksheetRow, IEquatable<RowWrapper>
        {
            private readonly ExcelRow _row;

            public RowWrapper(ExcelRow row)
            {
                _row = row;
            }

            public bool Equals(RowWrapper other)
            {
                if (ReferenceEquals(null, other))
                {
                    return false;
                }

                if (ReferenceEquals(this, other))
                {
                    return true;
                }

                // Defers to the static object.Equals, so equality is whatever the row type's own
                // Equals decides, and two wrappers around null rows count as equal.
                return Equals(_row, other._row);
            }

            public double Height {
                get => _row.Height;
                set => _row.Height = value;
            }

            public static bool operator ==(RowWrapper left, RowWrapper right)
            {
                // Static object.Equals handles null operands first, so comparing with null never
                // throws.
                return Equals(left, right);
            }

            public static bool operator !=(RowWrapper left, RowWrapper right)
            {
                return !Equals(left, right);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj))
                {
                    return false;
                }

                if (ReferenceEquals(this, obj))
                {
                    return true;
                }

                // The exact type check means an instance of a derived type never equals a plain
                // RowWrapper.
                if (obj.GetType() != GetType())
                {
                    return false;
                }

                return Equals((RowWrapper)obj);
            }

            public override int GetHashCode()
            {
                // Returns zero for a null row, which keeps hashing consistent with Equals treating
                // two null rows as equal.
                return _row?.GetHashCode() ?? 0;
            }
        }
    }
}
