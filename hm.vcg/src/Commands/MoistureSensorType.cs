namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Several different values stored in the VCG
/// </summary>
public enum MoistureSensorType
{
    /// <summary>
    /// Numbers match the sensor type values stored on the VCG.
    /// </summary>
    None = 0,
    EM = 1,
    SCiO = 2,
}
