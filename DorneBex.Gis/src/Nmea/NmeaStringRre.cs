/*
 * Parses an RRE sentence whose layout depends on its own first field, the satellite count N. That
 * count decides where the PRN/residual pairs end and where the horizontal and vertical error
 * estimates sit.
 */
namespace DorneBex.Gis.Nmea;

public class NmeaStringRre : NmeaString
{
    private readonly Dictionary<int, double> _rangeResiduals = new();
    
    public NmeaStringRre(RawNmeaString rawNmeaString) : base(rawNmeaString)
    {
    }

    /// <summary>Horizontal error estimate in meters</summary>
    public double? HorizontalErrorEstimate { get; set; }

    /// <summary>The number of satellites used</summary>
    public int? NumberOfSattelites { get; private set; }

    /// <summary>Dictionary of the satellites and their associated unfiltered range residuals</summary>
    public IReadOnlyDictionary<int, double> RangeResiduals => _rangeResiduals;

    /// <summary>Vertical error estimate in meters</summary>
    public double? VerticalErrorEstimate { get; set; }

    
    protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
    {
        // Because this starts at 0, a residual is never stored until a positive PRN has been read.
        int? pendingKey = 0;
        
        foreach (var item in nmeaComponents.SplitData())
        {
            if (item.Index == 0)
            {
                NumberOfSattelites = item.Data.ParseNmeaInt();
                continue;
            }

            // With N satellites, indices 1 to 2N hold PRN/residual pairs, and 2N+1 and 2N+2 hold
            // the horizontal and vertical estimates. For N = 2 the estimates are at indices 5 and
            // 6. A null count makes every comparison false, so only index 0 is read.
            if (item.Index < NumberOfSattelites * 2 + 1)
            {
                if (item.Index % 2 != 0)
                {
                    // odd, PRN
                    pendingKey = item.Data.ParseNmeaInt();
                }
                else
                {
                    if (pendingKey > 0)
                    {
                        var value = item.Data.ParseNmeaDouble();
                        if (value is {})
                        {
                            // TryAdd keeps the first residual when a PRN repeats.
                            _rangeResiduals.TryAdd(pendingKey.Value, value.Value);
                        }
                    }
                }
                continue;
            }

            if (item.Index == NumberOfSattelites * 2 + 1)
            {
                HorizontalErrorEstimate = item.Data.ParseNmeaDouble();
                continue;
            }
            
            if (item.Index == NumberOfSattelites * 2 + 2)
            {
                VerticalErrorEstimate = item.Data.ParseNmeaDouble();
            }
        }
    }
}
