/*
 * Encryption choices for a SQL Compact database, with fixed numeric values.
 */
namespace DorneBex.Data.SqlCe
{
    public enum SqlCeEncryptionMode
    {
        EngineDefault = 0,
        PlatformDefault = 1,
        Ppc2003Compatibility = 2
    }
}
