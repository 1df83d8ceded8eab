/*
 * Registers PythonScriptingService as the singleton IScriptingService, then passes the same
 * collection to PythonScriptingServiceComposition, which adds the script-runner factory.
 */
using DorneBex.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ELBELIA.Devices;
public static class HmDevicesPythonCompositionRoot
{
    public static void Compose(IServiceCollection serviceCollection)
    {
        serviceCollection.AddSingleton<Scripting.IScriptingService, PythonScriptingService>();
        PythonScriptingServiceComposition.Compose(serviceCollection);
    }
}
