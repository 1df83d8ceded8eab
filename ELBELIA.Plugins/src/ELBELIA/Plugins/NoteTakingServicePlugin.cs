/*
 * Service plugin that only records an enabled flag. It starts disabled, Enable sets the flag,
 * either Disable clears it, and no lifecycle event ever reaches a subscriber.
 */
using System;
using System.Threading.Tasks;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;

namespace ELBELIA.Plugins
{
    public class NoteTakingServicePlugin : IServicePlugin
    {
        /// <summary>
        /// Empty add and remove accessors drop every subscription.
        /// </summary>
        public event EventHandler<DisabledEventArgs>? Disabled
        {
            add { }
            remove { }
        }

        public event EventHandler<AsyncCancelEventArgs>? Disabling
        {
            add { }
            remove { }
        }

        public event EventHandler<EnabledEventArgs>? Enabled
        {
            add { }
            remove { }
        }

        public event EventHandler<AsyncCancelEventArgs>? Enabling
        {
            add { }
            remove { }
        }

        public bool IsEnabled { get; private set; } = false;
        public Task Disable()
        {
            return Disable(true);
        }

        /// <summary>
        /// raiseDisableEvents is ignored, as there are no handlers to raise.
        /// </summary>
        public Task Disable(bool raiseDisableEvents)
        {
            IsEnabled = false;

            return Task.CompletedTask;
        }

        public Task Enable()
        {
            IsEnabled = true;
            return Task.CompletedTask;
        }
    }
}
