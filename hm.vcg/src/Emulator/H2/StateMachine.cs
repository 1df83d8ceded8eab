/*
 * Adds a current state to a CommandProcessor. Every write to State raises StateChanged with the
 * old and new values. Start resets State to the constructor's initial value before starting the
 * base processor.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;

    using DorneBex.Core;

    using Microsoft.Extensions.Logging;

    public abstract class StateMachine<TState, TCommand> : CommandProcessor<TCommand>
    {
        private readonly TState _initialState;
        private TState _state;

        protected StateMachine(TState initialState, ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            this._state = this._initialState = initialState;
        }

        public TState State
        {
            get => this._state;
            // The event fires on every assignment, even when the value is unchanged. It fires
            // after the field is updated, so handlers reading State see the new value.
            set
            {
                var oldState = this._state;
                this._state = value;
                this.StateChanged?.Invoke(this, new ValueChangedEventArgs<TState>(oldState, value));
            }
        }

        public override Task Start()
        {
            // This runs before base.Start, so a restart raises StateChanged back to the initial
            // state first.
            this.State = this._initialState;
            return base.Start();
        }

        public event EventHandler<ValueChangedEventArgs<TState>> StateChanged;
    }
}
