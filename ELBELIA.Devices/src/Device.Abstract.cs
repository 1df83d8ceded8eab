/*
 * Declares the hooks a concrete device supplies; Enable and Disable call them.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices;

public partial class Device
{
	#region Abstract Methods

	protected abstract Task DisableDevice();

	protected abstract Task<bool> EnableDevice();

	#endregion
}
