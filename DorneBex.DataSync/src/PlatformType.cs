/*
 * Client platforms; Unspecified is zero, the value when none is set.
 */
namespace DorneBex.DataSync;

public enum PlatformType
{
    Unspecified,
    Wpf,
    Android,
    AppleIos,
}
