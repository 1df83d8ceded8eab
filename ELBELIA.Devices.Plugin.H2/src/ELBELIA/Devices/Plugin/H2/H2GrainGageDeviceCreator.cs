/*
 * Exposes the HSeriesGG creator under the plugin namespace and adds no behavior of its own.
 */
using Microsoft.Extensions.DependencyInjection;
namespace ELBELIA.Devices.Plugin.H2
{
    public class H2GrainGageDeviceCreator : ELBELIA.Devices.HSeriesGG.H2GrainGageDeviceCreator
    {
        public H2GrainGageDeviceCreator() : base()
        {
        }
    }
}
