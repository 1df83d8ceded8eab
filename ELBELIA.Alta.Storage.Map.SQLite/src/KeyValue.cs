// ELBELIA.Alta.Storage.SQLite.Map.KeyValue.cs

using SQLite;

namespace ELBELIA.Alta.Storage.Map.SQLite
{
    /// <summary>
    /// Generic string pair row. Key is the primary key with at most 100 characters, so each key is
    /// stored once. With no Table attribute, sqlite-net names the table KeyValue.
    /// </summary>
    internal class KeyValue
    {
        #region Auto-Implemented Properties

        [PrimaryKey]
        [MaxLength(100)]
        public string Key { get; set; }

        public string Value { get; set; }

        #endregion Auto-Implemented Properties
    }
}
