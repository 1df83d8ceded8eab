using System.ComponentModel;

namespace DorneBex.Gis.Nmea;

/// <summary>
/// This message contains Novatel-specific diagnostics
/// </summary>
public class NmeaStringJascD1: NmeaString
{
    public NmeaStringJascD1(RawNmeaString rawNmeaString) : base(rawNmeaString)
    {
    }

    /// <summary>Momentary Automatic Gain Control units</summary>
    public string? AgcSignalStrength { get; private set; }

    /// <summary>ARM status character</summary>
    public string? ArmStatus { get; private set; }

    /// <summary>
    /// Lowest value of Bit Error reported.
    /// </summary>
    public int BestBitErrorRate => Math.Min(BitErrorRate1, BitErrorRate2);

    /// <summary>First Bit Error Rate value</summary>
    public int BitErrorRate1 { get; private set; }

    /// <summary>Second Bit Error Rate value</summary>
    public int BitErrorRate2 { get; private set; }

    /// <summary>Direct Digital Synthesizer</summary>
    public string? Dds { get; private set; }

    /// <summary>differential status (0 = no differential);</summary>
    [Browsable(false)]
    public int DiffStatus { get; private set; }

    /// <summary>Doppler value</summary>
    public string? Doppler { get; private set; }

    /// <summary>
    /// Indicates if the Digital Signal Processor is locked on a signal
    /// </summary>
    public bool DspLocked { get; private set; }

    /// <summary>Digital Signal Processor status</summary>
    public string? DspStatus { get; private set; }

    /// <summary>Frequency in Megahertz</summary>
    public string? FrequencyInMHz { get; private set; }

    /// <summary>UFCS Jasc GPS week number</summary>
    public string? GpsWeekNumber { get; private set; }

    /// <summary>
    /// UTC DateTime that represents the last time that this NMEA string was updated. Useful for determining how 
    /// fresh the data is being reported.
    /// </summary>
    [Browsable(false)]
    public DateTime LastUpdated { get; set; }

    /// <summary>Current navigation condition</summary>
    public string? NavCondition { get; private set; }

    /// <summary>Second of Jasc GPS week</summary>
    public string? SecondOfGpsWeek { get; private set; }

    /// <inheritdoc />
    protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
    {
        // The UTC time is recorded here, as the summary of this property states.
        LastUpdated = DateTime.UtcNow;

        foreach (var item in nmeaComponents.SplitData())
        {
            switch (item.Index)
            {
                case 0:
                    // Most fields are kept as raw text, so their format and units are not checked
                    // here.
                    SecondOfGpsWeek = item.Data.ToString();
                    break;
                case 1:
                    GpsWeekNumber = item.Data.ToString();
                    break;
                case 2:  
                    FrequencyInMHz = item.Data.ToString();
                    break;
                case 3:
                    // Only a field equal to "1" counts as locked, so empty or any other value
                    // reads as unlocked.
                    DspLocked = item.Data.Matches('1');
                    break;
                case 4:
                    // The fourth field holds two rates joined by a dash, for example "12-7" sets
                    // rates 12 and 7, and any further parts are ignored.
                    foreach (var bitErr in item.Data.Split('-'))
                    {
                        switch (bitErr.Index)
                        {
                            case 0:
                                // Missing or unparsable rates fall back to 0, and that 0 then
                                // becomes the result of BestBitErrorRate.
                                BitErrorRate1 = bitErr.Data.ParseNmeaInt() ?? 0;     
                                break;
                            case 1:
                                BitErrorRate2 = bitErr.Data.ParseNmeaInt() ?? 0;     
                                break;
                        }
                    }
                    break;
                case 5:
                    AgcSignalStrength = item.Data.ToString();
                    break;
                case 6:
                    Dds = item.Data.ToString();
                    break;
                case 7:
                    Doppler = item.Data.ToString();
                    break;
                case 8:
                    DspStatus = item.Data.ToString();
                    break;
                case 9:
                    ArmStatus = item.Data.ToString();
                    break;
                case 10:
                    // An empty status field reads as 0, which is the same as no differential.
                    DiffStatus = item.Data.ParseNmeaInt() ?? 0;
                    break;
                case 11:
                    NavCondition = item.Data.ToString();
                    break;
            }
        }
    }
}
