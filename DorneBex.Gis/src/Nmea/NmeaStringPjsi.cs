namespace DorneBex.Gis.Nmea;

public class NmeaStringPjsi : NmeaString
{
    public NmeaStringPjsi(RawNmeaString rawNmeaString) : base(rawNmeaString)
    {
    }

    /// <summary>ID of battery that the following data refers to</summary>
    public int BatteryId { get; private set; }

    /// <summary>
    /// The charge % of the battery currently used by the GPS receiver. Could represent
    /// estimated remaining life if BatteryStatus is parsed appropriately.
    /// </summary>
    public int BatteryPercentage { get; private set; }

    /// <summary>
    /// The battery status:
    /// 0 = unknown
    /// 1 = warm up
    /// 2 = discharge
    /// 3 = charge
    /// </summary>
    public int BatteryStatus { get; private set; }

    /// <summary>Checksum of the PJSI message</summary>
    public string? CheckSum { get; private set; }

    /// <summary>PJSI battery message type</summary>
    public string? JsiMsgType { get; private set; }

    /// <summary>Timestamp of JSI collection</summary>
    public DateTime? UtcTime { get; private set; }
    

    /// <summary>
    /// Unparsable numeric fields become 0, so a 0 battery ID, percentage or status can also mean
    /// the field was empty.
    /// </summary>
    protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
    {
        foreach (var item in nmeaComponents.SplitData())
        {
            switch (item.Index)
            {
                case 0:
                    JsiMsgType = item.Data.ToString();
                    break;
                case 1:
                    UtcTime = item.Data.ParseNmeaUtcTime();
                    break;
                case 2:
                    BatteryId = item.Data.ParseNmeaInt() ?? 0;
                    break;
                case 3:  
                    BatteryPercentage = item.Data.ParseNmeaInt() ?? 0;
                    break;
                case 4:
                    BatteryStatus = item.Data.ParseNmeaInt() ?? 0;
                    break;
                // This field only receives a value when the sentence carries one more comma field,
                // because any checksum after the star is removed from the data.
                case 5:
                    CheckSum = item.Data.ToString();
                    break;
            }
        }
    }
}
