/*
 * An emulated module at a CAN address. It processes incoming packets, resets either soft or hard,
 * and switches between run states.
 */
namespace ELBELIA.Devices.VCG.Emulator;

public interface IEmulatorModule : IAsyncDisposable
{
    byte Address { get; }
    string Name { get; }
    RunState RunState { get; }
    Task ProcessPacket(CanData data);
    Task Reset(bool isHardReset);
    Task SetRunState(RunState runState);
}
