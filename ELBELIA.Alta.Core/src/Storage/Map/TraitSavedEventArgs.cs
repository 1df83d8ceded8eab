/*
 * AsyncEventArgs-based event data carrying the saved Trait object, set at construction.
 */
namespace ELBELIA.Alta.Storage.Map;

using ELBELIA.Alta.Map;
using DorneBex.Mvvm;

public class TraitSavedEventArgs : AsyncEventArgs
{
    public TraitSavedEventArgs( Trait trait )
    {
        Trait = trait;
    }

    public Trait Trait { get; }
}
