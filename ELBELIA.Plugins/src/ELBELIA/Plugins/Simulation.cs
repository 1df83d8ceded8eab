/*
 * Simulates a remote ENTER press on a grain gage after a delay in milliseconds, without blocking
 * the caller.
 */
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using ELBELIA.Devices;

namespace ELBELIA.Plugins;

public static class Simulation
{
    public static void PressRemoteEnter(IHMGrainGage device, int delay)
    {
        Task.Factory.StartNew(async () =>
        {
            await Task.Delay(delay);
            await device.SimulateRemoteEnter();
        }).SafeFireAndForget();
    }
}
