/*
 * Service plugin that is permanently enabled: IsEnabled is fixed at true, and enabling or
 * disabling changes nothing.
 */
using System;
using System.Threading.Tasks;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;

namespace ELBELIA.Plugins
{
    public class AlwaysOnServicePlugin : IServicePlugin
    {
        /// <summary>
        /// The add and remove accessors of each event are empty, so subscriptions are dropped and
        /// no handler is ever called.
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

        public bool IsEnabled => true;

        public Task Disable()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// raiseDisableEvents has no effect, and every call returns an already-completed task.
        /// </summary>
        public Task Disable(bool raiseDisableEvents)
        {
            return Task.CompletedTask;
        }

        public Task Enable()
        {
            return Task.CompletedTask;
        }
    }
}
