/*
 * AsyncEventArgs-based event data naming, by string, the trait that was deleted.
 */
namespace ELBELIA.Alta.Storage.Map;

using DorneBex.Mvvm;

public class TraitDeletedEventArgs : AsyncEventArgs
{
    public TraitDeletedEventArgs( string traitName )
    {
        TraitName = traitName;
    }

    public string TraitName { get; }
}
