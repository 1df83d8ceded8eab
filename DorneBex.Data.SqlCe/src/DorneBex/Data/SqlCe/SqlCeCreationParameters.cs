/*
 * Adds settings that apply only when a database file is created; the factory includes them through
 * GetSqlCeCreationString.
 */
namespace DorneBex.Data.SqlCe
{
    public class SqlCeCreationParameters : SqlCeConnectionParameters
    {
        [SqlCeConnectionStringProperty("Case Sensitive", false)]
        public bool CaseSensitive { get; set; }

        [SqlCeConnectionStringProperty("Encrypt", false)]
        public bool Encrypt { get; set; }

        [SqlCeConnectionStringProperty("Encryption Mode", SqlCeEncryptionMode.PlatformDefault)]
        public SqlCeEncryptionMode EncryptionMode { get; set; }

        /// <summary>
        /// The default of 0 keeps LCID out of the string unless a different locale id is set.
        /// </summary>
        [SqlCeConnectionStringProperty("LCID", 0)]
        public int LocaleId { get; set; }
    }
}
