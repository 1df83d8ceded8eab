using System;
using System.Windows.Interop;

namespace ELBELIA.Alta
{
    /// <summary>
    /// Raises an event for each window message received by the handler.
    /// </summary>
    public interface IWindowMessageHandler
    {
        /// <summary>
        /// Occurs when a Windows WM_? message is received.
        /// </summary>
        event EventHandler<WindowsMessageReceivedEventArgs> MessageReceived;
    }
}
