/*
 * Reports which application platform the code is running on.
 */
namespace DorneBex.Core
{
	public interface IApplicationPlatformProvider
	{
		ApplicationPlatform Platform { get; }
	}
}
