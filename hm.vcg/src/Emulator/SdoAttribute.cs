/*
 * Property attribute that enables file persistence and carries an SDO index and sub-index. The
 * one-argument constructor sets only SubIndex.
 */
namespace ELBELIA.Devices.VCG.Emulator;

[AttributeUsage(AttributeTargets.Property)]
public class SdoAttribute : PersistentPropertyAttribute
{
    public SdoAttribute()
        : base(true)
    {
    }

    public SdoAttribute(int subIndex)
        : base(true)
    {
        SubIndex = subIndex;
    }

    public SdoAttribute(int index, int subIndex)
        : base(true)
    {
        Index = index;
        SubIndex = subIndex;
    }

    /// <summary>
    ///     SDO index
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// No constructor assigns Multiplier or SdoType; they are set only as named arguments.
    /// </summary>
    public float Multiplier { get; set; }

    public Type SdoType { get; set; }

    /// <summary>
    ///     SDO sub-index
    /// </summary>
    public int SubIndex { get; set; }
}
