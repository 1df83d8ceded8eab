/*
 * Creates plain or secure stream sockets and resolves a host name to address bytes.
 */
namespace DorneBex.Core.IO
{
	public interface ISocketProvider
	{
		IStreamSocket CreateStream();

		IStreamSocket CreateSecureStream();

		byte[] GetHostAddress(string casterAddress);
	}
}
