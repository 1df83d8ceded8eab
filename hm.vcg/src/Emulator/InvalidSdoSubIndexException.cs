namespace ELBELIA.Devices.VCG.Emulator;

/// <summary>
///     Exception thrown for using invalid SDO sub-indexes.
/// </summary>
public class InvalidSdoSubIndexException : SdoException
{
    /// <summary>
    /// Use this when the index exists but the sub-index does not.
    /// </summary>
    public InvalidSdoSubIndexException(int index, int subIndex)
        : base(index, subIndex)
    {
    }
}
