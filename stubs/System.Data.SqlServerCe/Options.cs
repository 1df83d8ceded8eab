// Stand-in for System.Data.SqlServerCe's option enums: only the values the project uses.
namespace System.Data.SqlServerCe
{
    [Flags]
    public enum ResultSetOptions
    {
        None = 0,
        Updatable = 1,
        Scrollable = 2
    }

    [Flags]
    public enum DbRangeOptions
    {
        Default = 0,
        /// <summary>The rows whose index columns equal the start values.</summary>
        Match = 16
    }

    public enum DbInsertOptions
    {
        KeepCurrentPosition = 0,
        PositionOnInsertedRow = 1
    }
}
