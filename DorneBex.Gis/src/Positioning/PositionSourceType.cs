namespace DorneBex.Gis.Positioning;

public enum PositionSourceType
{
    /// <summary>
    /// Unknown is zero, so a default value means the source was not set.
    /// </summary>
    Unknown = 0, // Unknown Source
    UserDefined, // User Entered
    IntegratedSystem, // Integrated System like CRC, CE and tablets
    ExternalGnssReceiver, // External GPS like Hemisphere, Javad GRIL, Geo7x
    NetworkLocationProvider, // VRS position (future use)
    MockLocation // Simulated position used for testing
}
