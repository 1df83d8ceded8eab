namespace DorneBex.DataSync;

/// <summary>
/// Determines whether a storage transaction is committed or rolled back
/// </summary>
public enum TransactionCompletionBehavior
{
    /// <summary>
    /// The action's return value picks the outcome. Zero is Commit, so a default value of this enum
    /// commits.
    /// </summary>
    Commit = 0,
    /// <summary>
    /// Return this from the action to discard every change it made inside the transaction.
    /// </summary>
    Rollback = 1,
}
