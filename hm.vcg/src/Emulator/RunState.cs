/*
 * Lists emulator run states. Stopped is zero, so a default value means stopped.
 */
namespace ELBELIA.Devices.VCG.Emulator;

public enum RunState
{
    Stopped = 0,
    Paused = 1,
    Running = 2
}
