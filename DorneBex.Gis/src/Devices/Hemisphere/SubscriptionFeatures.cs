/*
 * Bit flags for subscription features; composite members group them, and bits 0x80 and 0x200 are
 * unassigned.
 */
namespace DorneBex.Gis.Devices.Hemisphere;

[Flags]
public enum SubscriptionFeatures
{
    None = 0x0,
    TwentyHertz = 0x1,
    EDif = 0x2,
    RtkRoverBaseRawOut = 0x4,
    RtkBaseRawOut = 0x8,
    RawOut = 0x10,
    MultiFrequency = 0x20,
    MultiConstellation = 0x40,
    Heading = 0x100,
    AtlasLBandTracking = 0x400,
    AtlasH10 = 0x800,
    AtlasH30 = 0x1000,
    AtlasBasic = 0x2000,
    AtlasOffshore = 0x4000,
    FiftyHertz = 0x8000,
    TenHertz = 0x10000,
    /// <summary>
    /// Equals 0x3861; ExpirableSubscriptions (0x1800) is a subset of it.
    /// </summary>
    ActivableSubscriptions = TwentyHertz | MultiFrequency | MultiConstellation | AtlasH10 | AtlasH30 | AtlasBasic,
    ExpirableSubscriptions = AtlasH10 | AtlasH30,

    /// <summary>
    /// Equals 0x3800, leaving out AtlasLBandTracking and AtlasOffshore.
    /// </summary>
    AllAtlas = AtlasH10 | AtlasH30 | AtlasBasic
}
