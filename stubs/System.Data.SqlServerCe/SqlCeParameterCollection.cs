// Stand-in for System.Data.SqlServerCe's SqlCeParameterCollection: named values handed to the SQLite command.
namespace System.Data.SqlServerCe
{
    public sealed class SqlCeParameterCollection
    {
        internal List<KeyValuePair<string, object?>> Items { get; } = new();

        public int Count => Items.Count;

        public void AddWithValue(string parameterName, object? value)
            => Items.Add(new KeyValuePair<string, object?>(parameterName, value));

        public void Clear()
            => Items.Clear();
    }
}
