using ELBELIA.Devices.VCG;
using Vcg = ELBELIA.Devices.VCG.VCG;

namespace ELBELIA.ServiceApp;

/// <summary>
/// CAN node IDs of the modules the service app names. The VCG and CCI nodes sit two and three above
/// their DSP board (0x30, and 0x38 for the secondary "ANS" chain); module detection skips them.
/// </summary>
public enum Modules
{
    System = ModuleAddresses.CanConverter,
    Console = ModuleAddresses.Console,
    AnalogDSP = Vcg.DspNodeId,
    VCG = Vcg.GatewayNodeId,
    CCI = 0x33,
    DSP = Vcg.Dsp2NodeId,
    VCG_ANS = Vcg.Gateway2NodeId,
    CCI_ANS = 0x3B,
    Actuator1 = Vcg.Actuator1NodeId,
    Actuator2 = Vcg.Actuator2NodeId,
    BDS = ModuleAddresses.BDSHybrid,
}
