/*
 * Registers the bundled SQLite native provider when this assembly's module loads.
 */
using SQLitePCL;
using System.Runtime.CompilerServices;

namespace DorneBex.DataSync
{
	internal static class ModuleInitializer
	{
		[ModuleInitializer]
		internal static void Init()
		{
			Batteries_V2.Init();
		}
	}
}
