/*
 * Registers IDeviceScriptRunner as transient; each resolution gets a new runner from the
 * registered IScriptingService's CreateScriptRunner.
 */
using IronPython.Hosting;
using IronPython.Modules;
using DorneBex.Core;
using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.Devices;
[InjectableComposition]
static class PythonScriptingServiceComposition
{
	public static void Compose(IServiceCollection collection)
	{
		collection.AddTransient<Scripting.IDeviceScriptRunner>((c) =>
			c.GetRequiredService<Scripting.IScriptingService>().CreateScriptRunner());
	}
}
