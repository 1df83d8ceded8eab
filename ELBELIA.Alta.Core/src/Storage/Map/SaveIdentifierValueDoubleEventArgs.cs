/*
 * Plain event data pairing a double value with the identifier data key it is to be saved under.
 */
namespace ELBELIA.Alta.Storage.Map;

using ELBELIA.Alta.Map;
using System;

public class SaveIdentifierValueDoubleEventArgs : EventArgs
{
    public SaveIdentifierValueDoubleEventArgs( double value, IdentifierDataKey key )
    {
        Value = value;
        DataKey = key;
    }

    public IdentifierDataKey DataKey { get; }

    public double Value { get; }
}
