using ELBELIA.Devices;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using AsyncAwaitBestPractices;
using DorneBex.DataSync;
using System.Windows.Interop;

namespace ELBELIA.Alta
{
    /// <summary>
    /// Handles the shutdown process for the main application window.
    /// </summary>
    public sealed class MainWindowCloseHelper
    {
        private readonly Window _window;
        private readonly Func<Task> _onShuttingDown;

        /// <summary>
        /// Set only after shutdown-pending listeners agree, letting the next Closing pass through.
        /// </summary>
        private bool _allowWindowClose;
        /// <summary>
        /// Stops repeated close requests from starting more than one pending-shutdown round.
        /// </summary>
        private bool _closeInProgress;

        public MainWindowCloseHelper(Window window, Func<Task> onShuttingDown)
        {
            _window = window;
            _onShuttingDown = onShuttingDown ?? throw new ArgumentNullException(nameof(onShuttingDown));

            _window.Closing += WhenWindowClosing;
            _window.Closed += WhenWindowClosed;
        }

        /// <summary>
        /// Called when the application is actually closing.          
        /// </summary>
        private async Task Shutdown()
        {
            // The caller's shutdown work finishes before the shutdown service is notified, and
            // both finish before the application ends.
            await _onShuttingDown().ConfigureAwait(false);
            await ShutdownService.NotifyShutdown().ConfigureAwait(false);

            // Application.Shutdown must run on the UI thread, but this method runs on a pool
            // thread.
            _window.Dispatcher.Invoke(() =>
            {
                Application.Current?.Shutdown();
            });
        }

        /// <summary>
        /// Called when the window has closed.
        /// </summary>
        private void WhenWindowClosed(object sender, EventArgs e)
        {
            // Shutdown runs off the UI thread, since it marshals back via Dispatcher.Invoke and
            // would deadlock if awaited there.
            Task.Run(async () =>
            {
                await Shutdown().ConfigureAwait(false);

                // The process is killed only after Shutdown completes, and only when the serial
                // port requires it.
                if (SerialCanPort.RequiresProcessKill)
                {
                    Trace.TraceInformation("Killing Mirus process from main window");

                    Process.GetCurrentProcess().Kill();
                }

            }).SafeFireAndForget();

            Trace.TraceInformation("Closed Main Window");
        }

        private void WhenWindowClosing(object sender, CancelEventArgs e)
        {
            // Second pass, raised by the Close call below once shutdown was confirmed.
            if (_allowWindowClose)
            {
                return;
            }

            // This is clumsy, without an async process we can't await the confirmation of the shutdown process.
            // To not block the main thread, we run this in a task, and when it completes, 
            // and the allowWindowClose is true then we close the window (at this point the call is allowed)
            // If the close is cancelled, then we set allowWindowClose to false (so this method can be called again)
            // and we redo the messaging without actually shutting down.

            e.Cancel = true;

            // The window stays open while a check is already running; further requests are
            // ignored.
            if (_closeInProgress)
                return;

            _closeInProgress = true;

            Task.Run(async () =>
            {
                var shutdownPendingMessage = await ShutdownService.NotifyShutdownPending().ConfigureAwait(false);

                // If no listener cancels, the window is closed again from the UI thread, and this
                // time Closing lets it through.
                if (!shutdownPendingMessage.Cancel)
                {
                    _allowWindowClose = true;
                    _window.Dispatcher.Invoke(_window.Close); // this causes the WhenWindowClosed method to be called
                }
                else
                {
                    // Both flags are reset so the user can try closing again later.
                    _allowWindowClose = false;
                    _closeInProgress = false;
                }

            }).SafeFireAndForget();
        }
    }
}
