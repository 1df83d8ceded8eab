/*
 * A byte-stream socket that offers blocking calls and cancellable async calls to connect, receive
 * and send, along with a receive timeout and shutdown.
 */
namespace DorneBex.Core.IO
{
	using System.Threading;
	using System.Threading.Tasks; 
	
	public interface IStreamSocket
	{
		bool Connected { get; }

		int ReceiveTimeout { get; set; }

		void Connect(string hostName, int port);

		Task ConnectAsync(string hostName, int port, CancellationToken token = default(CancellationToken));

		int Receive(byte[] buffer);

		Task<int> ReceiveAsync(byte[] buffer, CancellationToken token = default(CancellationToken));

		int Send(byte[] buffer);

		Task<int> SendAsync(byte[] buffer, CancellationToken token = default(CancellationToken));

		void Shutdown();
	}
}
