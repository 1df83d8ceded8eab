// Stand-in for SharpHook.Native's KeyCode: the keys this project presses, valued as Windows virtual-key codes.
namespace SharpHook.Native;

/// <summary>
/// Windows virtual-key values here; the library's KeyCode uses libuiohook's own codes.
/// </summary>
public enum KeyCode : ushort
{
    VcBackspace = 0x08,
    VcEnter = 0x0D,
    VcLeft = 0x25,
    VcUp = 0x26,
    VcRight = 0x27,
    VcDown = 0x28,
    VcNumPad0 = 0x60,
    VcNumPad1 = 0x61,
    VcNumPad2 = 0x62,
    VcNumPad3 = 0x63,
    VcNumPad4 = 0x64,
    VcNumPad5 = 0x65,
    VcNumPad6 = 0x66,
    VcNumPad7 = 0x67,
    VcNumPad8 = 0x68,
    VcNumPad9 = 0x69,
    VcNumPadDecimal = 0x6E,
    VcF1 = 0x70,
    VcF2 = 0x71,
    VcF3 = 0x72,
    VcF4 = 0x73,
    VcF5 = 0x74,
    VcF6 = 0x75,
    VcF7 = 0x76,
    VcF8 = 0x77,
    VcF9 = 0x78,
    VcF10 = 0x79,
}

public enum UioHookResult
{
    Success = 0,
    Failure = 1,
    ErrorUnsupportedPlatform = 2,
}
