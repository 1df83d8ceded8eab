/*
 * Two immutable event-argument types, each holding a single payload object that is set once in the
 * constructor and exposed through a read-only property.
 */
namespace DorneBex.Gis.Nmea;

public class AtlasDiagnosticInfoRecievedEventArgs : EventArgs
{
    public AtlasDiagnosticInfoRecievedEventArgs(NmeaStringJascD1 nmeaStringJascD1)
    {
        NmeaStringJascD1 = nmeaStringJascD1;
    }
    
    public NmeaStringJascD1 NmeaStringJascD1 { get; }
}

public class BatteryInfoReceivedEventArgs : EventArgs
{
    public BatteryInfoReceivedEventArgs(BatteryInfo batteryInfo)
    {
        BatteryInfo = batteryInfo;
    }

    public BatteryInfo BatteryInfo { get; }
}
