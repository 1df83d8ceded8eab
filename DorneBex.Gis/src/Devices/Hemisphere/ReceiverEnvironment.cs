namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// Prepackaged uses of receiver options.
/// </summary>
public enum ReceiverEnvironment
{
    /// <summary>
    /// Custom is for settings that match none of the prepackaged environments.
    /// </summary>
    OpenSky = 0,
    Forest = 1,
    Fast = 2,
    Custom = 3
}
