namespace DorneBex.Data.Schema
{
    /// <summary>
    /// Work run after a step's schema script has loaded and before its version is recorded.
    /// </summary>
    public interface IPostSchemaUpdateFinalizer
    {
        void FinalizeSchemaUpdate(Database database);
    }
}
