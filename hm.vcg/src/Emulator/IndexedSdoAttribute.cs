/*
 * Property attribute that enables file persistence and optionally records an SDO Index, which
 * defaults to 0.
 */
namespace ELBELIA.Devices.VCG.Emulator;

[AttributeUsage(AttributeTargets.Property)]
public class IndexedSdoAttribute : PersistentPropertyAttribute
{
    public IndexedSdoAttribute()
        : base(true)
    {
    }

    public IndexedSdoAttribute(int index)
        : base(true)
    {
        Index = index;
    }

    /// <summary>
    ///     SDO index
    /// </summary>
    public int Index { get; set; }
}
