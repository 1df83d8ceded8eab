/*
 * Immutable snapshot of one grain gage cycle, set once through the constructor. Weight, moisture,
 * test weight and secondary moisture are nullable, so any reading may be absent; SecondaryMoisture
 * is null when the caller omits it.
 */
namespace ELBELIA.Devices;

public class GrainGageCycleData
{
    public GrainGageCycleData(double? weight, double? moisture, double? testWeight, int observer, bool isFlush, GrainGageDataType dataType, int count, double? secondaryMoisture = null)
    {
        Weight = weight;
        Moisture = moisture;
        TestWeight = testWeight;
        Observer = observer;
        IsFlush = isFlush;
        DataType = dataType;
        Count = count;
        SecondaryMoisture = secondaryMoisture;
    }

    public int Count { get; }
    public GrainGageDataType DataType { get; }
    public bool IsFlush { get; }
    public double? Moisture { get; }
    public int Observer { get; }
    public double? SecondaryMoisture { get; }
    public double? TestWeight { get; }
    public double? Weight { get; }
}
