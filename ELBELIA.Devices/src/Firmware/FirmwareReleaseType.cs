using System.Collections.Immutable;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;
using Newtonsoft.Json;

namespace ELBELIA.Devices.Firmware;

/// <summary>
///     Represents firmware release types.
/// </summary>
public enum FirmwareReleaseType
{
    /// <summary>
    ///     Denotes an Unknown release type
    /// </summary>
    Unknown = 1025,

    /// <summary>
    ///     Denotes a Bootloader (signed) release type.
    /// </summary>
    Bootloader = 1024,

    /// <summary>
    ///     Denotes a Development release type.
    /// </summary>
    Development = 0xff,

    /// <summary>
    ///     Denotes an Alpha release type.
    /// </summary>
    Alpha = 0x02,

    /// <summary>
    ///     Denotes a Beta release type.
    /// </summary>
    Beta = 0x03,

    /// <summary>
    ///     Denotes a Final release type.
    /// </summary>
    Release = 0x01,

    /// <summary>
    ///     Denotes None
    /// </summary>
    None = 0x0000
}
