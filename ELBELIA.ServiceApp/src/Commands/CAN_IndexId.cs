using ELBELIA.Devices.VCG;

namespace ELBELIA.ServiceApp.Commands;

/// <summary>
/// SDO indexes the service commands address.
/// </summary>
public static class CAN_IndexId
{
    /// <summary>Firmware information; <see cref="GenericSubIndex"/> picks the entry.</summary>
    public const short Generic = VCG.Sdo.FirmwareInfoIndex;

    public const short VCG_CAN_IndexId = VCG.Sdo.CanSettingsIndex;

    public const short VCG_ChassisCoefficientIndexId = VCG.Sdo.DspChassisCoefficentsIndex;

    public const short VCG_ModuleInfoIndexId = VCG.Sdo.ModuleInfoIndex;
}

/// <summary>
/// Sub-indexes of <see cref="CAN_IndexId.Generic"/>.
/// </summary>
public enum GenericSubIndex : byte
{
    /// <summary>The patch (build) part of the firmware version.</summary>
    FirmwareVersion = (byte)VCG.Sdo.FirmwareInfo.PatchVersion,
}
