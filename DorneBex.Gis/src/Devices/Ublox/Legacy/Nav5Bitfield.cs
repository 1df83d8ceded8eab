/*
 * Mask bits selecting which navigation settings take effect; the second block gives other names to
 * existing bits, so each alias equals its source flag, while DrLim and Utc have no alias and bit
 * 0x0200 is unused.
 */
namespace DorneBex.Gis.Devices.Ublox.Legacy;

[Flags]
public enum Nav5Bitfield
{
    DynModel = 0x0001,
    MinEl = 0x0002,
    PosFixMode = 0x0004,
    DrLim = 0x0008,
    PosMask = 0x0010,
    TimeMask = 0x0020,
    StaticHoldMask = 0x0040,
    DgpsMask = 0x0080,
    CnoThreshold = 0x0100,
    Utc = 0x0400,

    // The names NavigationEngineSettingsCommand sets the mask bits under.
    AppliedDynModel = DynModel,
    ApplyMinElevation = MinEl,
    ApplyFixedAlt = PosFixMode,
    DisablePositionalAccuracy = PosMask,
    DisableTimeAccuracy = TimeMask,
    ApplyStaticHold = StaticHoldMask,
    EnableTimeOutRtcm = DgpsMask,
    EnableCnoThreshold = CnoThreshold
}
