/*
 * Exception type that only passes its message to the base Exception.
 */
namespace ELBELIA.PluginManager;

public class DependencyNotInstalledException : Exception
{
	public DependencyNotInstalledException(string msg) : base(msg)
	{
	}
}
