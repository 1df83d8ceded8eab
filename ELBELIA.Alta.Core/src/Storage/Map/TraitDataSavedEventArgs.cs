/*
 * Event data for saved trait data: the key, the untyped value (which may be null) and a DataType
 * telling how to read that value.
 */
namespace ELBELIA.Alta.Storage.Map;

using ELBELIA.Alta.Map;
using System;

public class TraitDataSavedEventArgs : EventArgs
{
    public TraitDataSavedEventArgs( TraitDataKey traitDataKey, object? value, DataType dataType )
    {
        TraitDataKey = traitDataKey;
        Value = value;
        DataType = dataType;
    }

    public DataType DataType { get; }

    public TraitDataKey TraitDataKey { get; }

    public object? Value { get; }
}
