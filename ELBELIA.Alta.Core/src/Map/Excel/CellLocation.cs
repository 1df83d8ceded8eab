/*
 * Holds one worksheet cell as an A1-style address string, its only state, and derives row and
 * column from it through EPPlus on each read. Setting Row or Column rebuilds the address from the
 * new value and the current other coordinate; equality, hashing and ToString all use the address
 * string.
 */
using OfficeOpenXml;

namespace ELBELIA.Alta.Map.Excel;

public struct CellLocation(string address) : IEquatable<CellLocation>
{
    #region Constructor

    public CellLocation(int row,
                        int col) : this(ExcelCellBase.GetAddress(row, col)) { }

    #endregion Constructor

    #region Property/Properties

    public string Address { get; set; } = address;

    public int Row
    {
        // Parsed from Address on every read; a null or empty address reads as 0.
        get => String.IsNullOrEmpty(Address) ? 0 : new ExcelCellAddress(Address).Row;
        set
        {
            // Excel rows and columns start at 1, so values below 1 are rejected.
            if (value <= 0)
            {
                throw new InvalidOperationException();
            }

            Address = ExcelCellBase.GetAddress(value, Column);
        }
    }

    public int Column
    {
        get => String.IsNullOrEmpty(Address) ? 0 : new ExcelCellAddress(Address).Column;
        set
        {
            if (value <= 0)
            {
                throw new InvalidOperationException();
            }

            Address = ExcelCellBase.GetAddress(Row, value);
        }
    }

    #endregion Property/Properties

    #region Method(s)

    public static int NumberFromExcelColumn(string column)
    {
        var retVal = 0;
        var col = column.ToUpper();
        // Each letter counts as its character code minus 64 ('A' is 1, 'Z' is 26), weighted by a
        // power of 26 from the right; e.g. "AB" gives 2×1 + 1×26 = 28, and an empty string gives
        // 0.
        for (var iChar = col.Length - 1; iChar >= 0; iChar--)
        {
            var colPiece = col[iChar];
            var colNum = colPiece - 64;
            retVal += colNum * (int)Math.Pow(26, col.Length - (iChar + 1));
        }

        return retVal;
    }

    /// <summary>
    /// Ordinal, case-sensitive comparison, so "a1" and "A1" are different locations.
    /// </summary>
    public bool Equals(CellLocation other) => String.Equals(Address, other.Address);

    public override bool Equals(object? obj)
    {
        if (obj is not CellLocation location)
        {
            return false;
        }

        return Equals(location);
    }

    public override int GetHashCode() => Address?.GetHashCode() ?? 0;

    public static bool operator ==(CellLocation left, CellLocation right) => left.Equals(right);

    public static bool operator !=(CellLocation left, CellLocation right) => !left.Equals(right);

    public override string ToString() => Address ?? "";

    #endregion Method(s)
}
