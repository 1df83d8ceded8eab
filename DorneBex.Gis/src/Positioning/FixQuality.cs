namespace DorneBex.Gis.Positioning;

public enum FixQuality
{
    /// <summary>
    /// invalid (horizontal DOP >6)
    /// </summary>
    Invalid = 0,

    /// <summary>
    /// GPS - 1 meter to 3 meter
    /// </summary>
    GPS,
    
    /// <summary>
    /// Differential GPS - 50 cm to 1 meter
    /// </summary>
    DGPS,

    /// <summary>
    /// Precise Positioning Service - &lt;= 1 meter
    /// </summary>
    PPS,
    
    /// <summary>
    /// Real-Time Kinematics/"Carrier Phase" - 2 cm
    /// </summary>
    RTK,

    /// <summary>
    /// Real-Time Kinematics Float - 20 cm to 1 meter
    /// </summary>
    RTKFloat,
    /// <summary>
    /// DeadReckoning, Manual and Simulation have no accuracy range.
    /// </summary>
    DeadReckoning,
    Manual,
    Simulation,

    /// <summary>
    /// Satellite-Based Augmentation System (WAAS in the US) - Better than 1 meter
    /// </summary>
    WAAS
}
