using System;

namespace ELBELIA.Devices.VCG;

/// <summary>
/// This class captures all of the known/supported VCG module addresses.
/// </summary>
public static class ModuleAddresses
{
    /// <summary>
    /// Address where the analog module exists (DSP).
    /// </summary>
    public const byte Analog = 0x30;

    /// <summary>
    /// Address where the analog module exists (DSP).
    /// </summary>
    public const byte DspAnalog = 0x30;

    /// <summary>
    /// Console address.
    /// </summary>
    public const byte Console = 0x20;

    /// <summary>
    /// Actuator 1 module address.
    /// </summary>
    public const byte Actuator1 = 0x40;

    /// <summary>
    /// Actuator 2 module address.
    /// </summary>
    public const byte Actuator2 = 0x41;

    /// <summary>
    /// The combined BD and S CAN module address.
    /// </summary>
    public const byte BDSHybrid = 0x50;

    /// <summary>
    /// The CAN converter module address.
    /// </summary>
    public const byte CanConverter = 0x10;

    /// <summary>
    /// Determines if the module is the actuator module given its known address.
    /// </summary>
    /// <param name="moduleAddress">The address to determine if it is the actuator address.</param>
    /// <returns>True if the module is an actuator module.  False otherwise.</returns>
    public static bool IsActuatorModule(byte moduleAddress) => moduleAddress.GetHighNibble() == (Actuator1.GetHighNibble());

    /// <summary>
    /// Determines if the module is the analog module given its known address.
    /// </summary>
    /// <param name="moduleAddress">The address to determine if it is the analog address.</param>
    /// <returns>True if the module is an analog module.  False otherwise.</returns>
    public static bool IsAnalogModule(byte moduleAddress) => moduleAddress.GetHighNibble() == (Analog.GetHighNibble());

    /// <summary>
    /// Determines if the module is the BD hybrid given its known address.
    /// </summary>
    /// <param name="moduleAddress">The address to determine if it is the BD hybrid address.</param>
    /// <returns>True if the module is a BD hybrid module.  False otherwise.</returns>
    public static bool IsBDSModule(byte moduleAddress) => moduleAddress.GetHighNibble() == (BDSHybrid.GetHighNibble());

    /// <summary>
    /// Determines if the module is the console module given its known address.
    /// </summary>
    /// <param name="moduleAddress">The address to determine if it is the console address.</param>
    /// <returns>True if the module is a console module.  False otherwise.</returns>
    public static bool IsConsoleModule(byte moduleAddress) => moduleAddress.GetHighNibble() == (Console.GetHighNibble());

    /// <summary>
    /// Determines if the module is the DSP analog module given its known address.
    /// </summary>
    /// <param name="moduleAddress">The address to determine if it is the DSP analog address.</param>
    /// <returns>True if the module is a DSP analog module.  False otherwise.</returns>
    public static bool IsDspAnalogModule(byte moduleAddress) => moduleAddress.GetHighNibble() == (DspAnalog.GetHighNibble());

}
