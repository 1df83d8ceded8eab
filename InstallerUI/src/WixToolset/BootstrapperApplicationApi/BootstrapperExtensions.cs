/*
 * Plans the given launch action with the supplied planner, blocks until planning finishes, then
 * applies it. Apply is reached only when planning did not fail; on failure, an InstallerException
 * carrying the planner's status is thrown instead.
 */
using InstallerUI.Engine;
using WixToolset.Dtf.WindowsInstaller;

namespace WixToolset.BootstrapperApplicationApi
{
    public static class BootstrapperExtensions
    {
        public static void PlanAndApply(this IEngine engine, Planner customPlanner, LaunchAction launchAction, nint windowHandle)
        {
            customPlanner.Plan(launchAction);
            customPlanner.WaitForCompletion();

            if (customPlanner.PlanFailed)
                throw new InstallerException($"Failed to plan the installation. Error code: {customPlanner.Status}");

            engine.Apply(windowHandle);
        }
    }
}
