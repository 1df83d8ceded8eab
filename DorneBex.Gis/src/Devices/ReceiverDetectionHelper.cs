using System.Text.RegularExpressions;

namespace DorneBex.Gis.Devices;

/// <summary>
/// Matches serial port hints against vendor patterns, case-insensitively, anywhere in the text.
/// </summary>
public static class ReceiverDetectionHelper
{
    #region Public Methods

    /// <summary>
    /// Any one of device id, port name or display name matching is enough; null or empty hints
    /// never match.
    /// </summary>
    public static bool IsGeode(SerialPortInfo? portInfo) =>
        portInfo is not null
        && (IsGeode(portInfo.DeviceId) || IsGeode(portInfo.PortName) || IsGeode(portInfo.DisplayName));

    public static bool IsGeode(string? hint) => !string.IsNullOrEmpty(hint) && GeodeCompiledRegex.IsMatch(hint);

    public static bool IsSpire(SerialPortInfo? portInfo) =>
        portInfo is not null
        && (IsSpire(portInfo.DeviceId) || IsSpire(portInfo.PortName) || IsSpire(portInfo.DisplayName));

    public static bool IsSpire(string? hint) => !string.IsNullOrEmpty(hint) && SpireCompiledRegex.IsMatch(hint);

    public static bool IsValo(SerialPortInfo? portInfo) =>
        portInfo is not null
        && (IsValo(portInfo.DeviceId) || IsValo(portInfo.PortName) || IsValo(portInfo.DisplayName));

    public static bool IsValo(string? hint) => !string.IsNullOrEmpty(hint) && ValoCompiledRegex.IsMatch(hint);

    /// <summary>
    /// True for any of the Geode, Spire or Valo patterns.
    /// </summary>
    public static bool IsJuniperGnss(SerialPortInfo? portInfo) =>
        IsGeode(portInfo) || IsSpire(portInfo) || IsValo(portInfo);

    public static bool IsJuniperGnss(string? hint) => IsGeode(hint) || IsSpire(hint) || IsValo(hint);

    /// <summary>
    /// Only the BadElf pattern counts as a supported external receiver.
    /// </summary>
    public static bool IsSupportedExternalGnss(SerialPortInfo? portInfo) => IsBadElfGnss(portInfo);

    public static bool IsSupportedExternalGnss(string? name) => IsBadElfGnss(name);

    public static bool IsBadElfGnss(SerialPortInfo? portInfo) =>
        portInfo is not null
        && (IsBadElfGnss(portInfo.DeviceId) || IsBadElfGnss(portInfo.PortName) || IsBadElfGnss(portInfo.DisplayName));

    public static bool IsBadElfGnss(string? hint) => !string.IsNullOrEmpty(hint) && BadElfCompiledRegex.IsMatch(hint);

    /// <summary>
    /// Anything not matching the Valo pattern, including null or empty names, counts as a Bluetooth
    /// accessory.
    /// </summary>
    public static bool IsBluetoothAccessory(string? accessoryName) => !IsValo(accessoryName);

    #endregion

    /// <summary>
    /// The regular expression that is used to determine if <see cref="SerialPortInfo.DisplayName" />, <see cref="SerialPortInfo.DeviceId" /> or <see cref="SerialPortInfo.PortName" /> is a Geode GNSS device.
    /// </summary>
    public static readonly string GeodeRegex = @"gnss(\s+)?rcvr|geode|hemisphere|vid_1735";

    /// <summary>
    /// IgnorePatternWhitespace ignores literal spaces in the pattern, so whitespace must be written
    /// as \s, as in "gnss(\s+)?rcvr".
    /// </summary>
    static readonly Regex GeodeCompiledRegex =
        new Regex(GeodeRegex, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

    /// <summary>
    /// The regular expression that is used to determine if <see cref="SerialPortInfo.DisplayName" />, <see cref="SerialPortInfo.DeviceId" /> or <see cref="SerialPortInfo.PortName" /> is a Spire GNSS device.
    /// </summary>
    public static readonly string SpireRegex = @"spire|vid_1916";

    static readonly Regex SpireCompiledRegex =
        new Regex(SpireRegex, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

    /// <summary>
    /// The regular expression that is used to determine if <see cref="SerialPortInfo.DisplayName" />, <see cref="SerialPortInfo.DeviceId" /> or <see cref="SerialPortInfo.PortName" /> is a Valo GNSS device.
    /// </summary>
    public static readonly string ValoRegex = @"valo";

    static readonly Regex ValoCompiledRegex =
        new Regex(ValoRegex, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

    /// <summary>
    /// The regular expression that is used to determine if <see cref="SerialPortInfo.DisplayName" />, <see cref="SerialPortInfo.DeviceId" /> or <see cref="SerialPortInfo.PortName" /> is a BadElf GNSS device.
    /// </summary>
    public static readonly string BadElfRegex = @"bad(\s+)?elf|vid_0483";

    static readonly Regex BadElfCompiledRegex =
        new Regex(BadElfRegex, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
}
