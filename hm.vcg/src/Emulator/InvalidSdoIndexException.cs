namespace ELBELIA.Devices.VCG.Emulator;

/// <summary>
///     Exception thrown for using invalid SDO indexes.
/// </summary>
public class InvalidSdoIndexException : SdoException
{
    /// <summary>
    /// The sub-index is recorded too, even though only the index was invalid.
    /// </summary>
    public InvalidSdoIndexException(int index, int subIndex)
        : base(index, subIndex)
    {
    }
}
