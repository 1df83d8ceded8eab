/*
 * Abstract base recording the SDO index and sub-index an exception concerns.
 */
namespace ELBELIA.Devices.VCG.Emulator;

public abstract class SdoException : Exception
{
    protected SdoException(int index, int subIndex)
    {
        Index = index;
        SubIndex = subIndex;
    }

    public int Index { get; }

    public int SubIndex { get; }
}
