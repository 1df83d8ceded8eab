/*
 * Forwards every IEnableable member to one wrapped instance, so it can stand in for that instance
 * under its own type. State, events and enable or disable tasks all come from the inner object,
 * and the wrapper adds no behavior of its own.
 */
using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices
{
    public class ScioEnableableWrapper : IEnableable
    {
        private readonly IEnableable _enableable;
        public ScioEnableableWrapper(IEnableable enableable)
        {
            _enableable = enableable;
        }

        public bool IsEnabled => _enableable.IsEnabled;

        /// <summary>
        /// Handlers are attached to the inner object's event, so they receive whatever sender the
        /// inner object raises with.
        /// </summary>
        public event EventHandler<DisabledEventArgs> Disabled
        {
            add => _enableable.Disabled += value;
            remove => _enableable.Disabled -= value;
        }

        public event EventHandler<AsyncCancelEventArgs> Disabling
        {
            add => _enableable.Disabling += value;
            remove => _enableable.Disabling -= value;
        }

        public event EventHandler<EnabledEventArgs> Enabled
        {
            add => _enableable.Enabled += value;
            remove => _enableable.Enabled -= value;
        }

        public event EventHandler<AsyncCancelEventArgs> Enabling
        {
            add => _enableable.Enabling += value;
            remove => _enableable.Enabling -= value;
        }

        public Task Disable()
        {
            return _enableable.Disable();
        }

        /// <summary>
        /// Passes the flag through unchanged; its effect is decided by the inner implementation.
        /// </summary>
        public Task Disable(bool raiseDisableEvents)
        {
            return _enableable.Disable(raiseDisableEvents);
        }

        public Task Enable()
        {
            return _enableable.Enable();
        }
    }
}
