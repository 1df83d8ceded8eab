/*
 * Backs the actuator controls view by wrapping each actuator in an ActuatorViewModel and exposing
 * open and close commands. Their CanExecute is recomputed whenever a plot cycle starts or
 * completes, an actuator changes state, or a command finishes. Running a command logs it and calls
 * the actuator. It then watches the actuator's pending flags until they clear or a timeout fires,
 * and reports failures as toast notifications. Dispose detaches every event handler the
 * constructor attached and disposes the child view models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ELBELIA.Alta;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.VCG;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using DorneBex.Mvvm.Notification;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices.VCG.Commands;

namespace ELBELIA.Devices
{
    [Injectable(InjectAs.Transient)]
    public partial class ActuatorControlsViewModel : ViewModelBase
    {
        private readonly IPlotCollector _plotCollector;
        private readonly List<ActuatorViewModel> _actuators = new List<ActuatorViewModel>();

        public ActuatorControlsViewModel(
            IPlotCollector plotCollector,
            IEnumerable<IActuator> actuators,
            ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            _plotCollector = plotCollector;
            _plotCollector.CycleStarted += OnCycleStarted;
            _plotCollector.CycleCompleted += OnCycleCompleted;

            // Do attaches the state handler while AddRange enumerates the sequence, so each
            // actuator is hooked once, at the same time its wrapper is created.
            _actuators.AddRange(actuators
                .Do(actuator => actuator.StateChanged += this.OnStateChanged)
                .Select(actuator => new ActuatorViewModel(actuator, this, loggerFactory.CreateLogger<ActuatorViewModel>())));
        }

        private void OnCycleCompleted(object? sender, CollectionEventArgs e) => InvalidateCommands();

        private void OnCycleStarted(object? sender, CollectionEventArgs e) => InvalidateCommands();

        public IList<ActuatorViewModel> Actuators => _actuators;

        public void InvalidateCommands()
        {
            this.CloseActuatorCommand.InvalidateCanExecute();
            this.OpenActuatorCommand.InvalidateCanExecute();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            _plotCollector.CycleStarted -= OnCycleStarted;
            _plotCollector.CycleCompleted -= OnCycleCompleted;

            foreach (var actuatorViewModel in this.Actuators)
            {
                actuatorViewModel.Actuator.StateChanged -= OnStateChanged;
                actuatorViewModel.Dispose();
            }
        }

        /// <summary>
        /// Both commands are disabled while the collector is cycling or while the actuator has an
        /// open or close pending. A null actuator also yields false.
        /// </summary>
        private bool CanCloseActuator(IActuator? actuator) => !(_plotCollector?.IsCycling ?? false)
                                                              && actuator is { OpenPending: false, ClosePending: false };

        private bool CanOpenActuator(IActuator? actuator) => !(_plotCollector?.IsCycling ?? false)
                                                             && actuator is { OpenPending: false, ClosePending: false };

        [RelayCommand(CanExecute = nameof(CanCloseActuator))]
        private async Task CloseActuator(IActuator actuator)
        {
            Logger.LogInformation("Manual Close {Actuator}", actuator.Name);
            var result = actuator.Close();
            await StartCommandWatchdog(actuator, result);
        }

        private void OnStateChanged(object? sender, ActuatorStateChangedEventArgs e) => InvalidateCommands();

        [RelayCommand(CanExecute = nameof(CanOpenActuator))]
        private async Task OpenActuator(IActuator actuator)
        {
            Logger.LogInformation("Manual Open {Actuator}", actuator.Name);
            var result = actuator.Open();
            await StartCommandWatchdog(actuator, result);
        }

        private async Task StartCommandWatchdog(IActuator actuator, Task result)
        {
            // Timing starts before the actuator task is awaited, so the timeout covers the task
            // and the pending wait together.
            var commandStarted = DateTime.Now;
            try
            {
                await result;
            }
            catch (Exception exception)
            {
                Logger.LogWarning(exception, "Actuator command failed");
                ToastNotificationPost.SendError(string.Format(Resource.ActuatorControlsViewModel_StartCommandWatchdog_Failed_to_actuate__0__ + "\n\n{1}", actuator.Name, exception.Message), Resource.ActuatorControlsViewModel_StartCommandWatchdog_Actuator_Command_Failed);
                // A faulted command returns here after clearing the pending flags, and skips the
                // command invalidation at the end.
                actuator.ResetPending();
                return;
            }

            while (actuator.ClosePending || actuator.OpenPending)
            {
                //watchdog
                if ((DateTime.Now - commandStarted).TotalMilliseconds > 2000 * 2)
                {
                    // OpenPending is tested first, so if both flags are set the open verb is
                    // reported. "unknown" appears only if both flags cleared after the loop check.
                    var verb = actuator switch
                    {
                        { OpenPending: true } => actuator.OpenVerb,
                        { ClosePending: true } => actuator.CloseVerb,
                        _ => "unknown",
                    };
                    actuator.ResetPending();
                    await DorneBex.Mvvm.Notification.ToastNotification.ShowError(
                        string.Format(Resource.ActuatorControlsViewModel_StartCommandWatchdog_Pending_actuation___0___never_completed_on___1__, verb, actuator.Name),
                        Resource.ActuatorControlsViewModel_StartCommandWatchdog_Actuator_Command_Failed);
                    break;
                }

                await Task.Delay(50);
            }
            // Commands are re-evaluated after the short final delay, so CanExecute is recomputed
            // against the settled flags.
            await Task.Delay(50);
            InvalidateCommands();
        }
    }
}
