/*
 * Wraps one actuator for binding and passes its name, verbs and state straight through. When the
 * actuator raises StateChanged, the wrapper raises change notifications for IsClosed, IsOpen and
 * State. It also asks the parent controls view model to recompute both commands' CanExecute.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Devices.Actuators;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices
{
    public class ActuatorViewModel : ViewModelBase
    {
        private readonly ActuatorControlsViewModel _actuatorControls;

        public ActuatorViewModel(IActuator actuator, ActuatorControlsViewModel actuatorControls, ILogger<ActuatorViewModel> logger)
            : base(logger)
        {
            _actuatorControls = actuatorControls;
            Actuator = actuator ?? throw new ArgumentNullException(nameof(actuator));
            Actuator.StateChanged += this.WhenActuatorStateChanges;
        }

        public IActuator Actuator { get; }

        public string CloseVerb => Actuator.CloseVerb;

        public bool IsClosed => Actuator.IsClosed;

        public bool IsOpen => Actuator.IsOpen;

        public string Name => Actuator.Name;

        public string OpenVerb => Actuator.OpenVerb;

        public ActuatorState State => Actuator.State;

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Removing the handler stops the actuator from keeping a reference to this wrapper.
            Actuator.StateChanged -= this.WhenActuatorStateChanges;
        }

        private void WhenActuatorStateChanges(object? sender, EventArgs e)
        {
            // Name and the verbs are not re-raised here, so bindings to them pick up changes only
            // when they are read again.
            OnPropertyChanged(nameof(IsClosed));
            OnPropertyChanged(nameof(IsOpen));
            OnPropertyChanged(nameof(State));
            this._actuatorControls.CloseActuatorCommand.InvalidateCanExecute();
            this._actuatorControls.OpenActuatorCommand.InvalidateCanExecute();
        }
    }
}
