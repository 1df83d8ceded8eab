/*
 * Property attribute that enables file persistence and records a start index and a count.
 */
namespace ELBELIA.Devices.VCG.Emulator;

[AttributeUsage(AttributeTargets.Property)]
public class MultiIndexSdoAttribute : PersistentPropertyAttribute
{
    public MultiIndexSdoAttribute(int startIndex, int count)
        : base(true)
    {
        Count = count;
        StartIndex = startIndex;
    }

    public int Count { get; set; }

    public int StartIndex { get; set; }
}
