/*
 * Event data naming deleted trait data by key; unlike the other args types here, its key can be
 * reassigned after construction.
 */
namespace ELBELIA.Alta.Storage.Map;

using ELBELIA.Alta.Map;
using System;

public class TraitDataDeletedEventArgs : EventArgs
{
    public TraitDataDeletedEventArgs( TraitDataKey key )
    {
        Key = key;
    }

    public TraitDataKey Key { get; set; }
}
