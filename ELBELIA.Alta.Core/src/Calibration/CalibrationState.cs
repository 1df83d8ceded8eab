/*
 * Abstract view model base for one calibration step: each [ObservableProperty] field becomes a
 * generated bindable property, Initialize is an async hook that does nothing unless overridden,
 * and each subclass picks the next step in Transition. PreviewSettingChanged is an empty hook that
 * a subclass may override.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;

using ELBELIA.Devices;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;

using DorneBex.Mvvm.ViewModel;

using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Calibration
{
    public abstract partial class CalibrationState : ViewModelBase, IAsyncCalibrationState
    {
        /// <summary>
        /// Starts true, so leaving calibration is allowed until a subclass turns it off; the other
        /// flags start false.
        /// </summary>
        [ObservableProperty]
        private bool _canExitCalibration = true;
        [ObservableProperty]
        private bool _canTransition;
        [ObservableProperty]
        private bool _canToggleView;
        [ObservableProperty]
        private object _customView;
        /// <summary>
        /// Both collections start empty rather than null, so bindings can enumerate them before a
        /// subclass fills them.
        /// </summary>
        [ObservableProperty]
        private IList<IDeviceProperty> _dataProperties = new List<IDeviceProperty>();
        [ObservableProperty]
        private ObservableCollection<IDeviceSetting> _settingProperties = new();
        [ObservableProperty]
        private string _message;
        [ObservableProperty]
        private string _transitionMessage;
        [ObservableProperty]
        private string _videoPath;
        [ObservableProperty]
        private bool _isPortraitVideo;

        protected CalibrationState(ILoggerFactory loggerFactory) :
            base(loggerFactory)
        {
            // The null check runs after the base constructor; the factory is kept so subclasses
            // can reach it.
            LoggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        protected ILoggerFactory LoggerFactory { get; }

        public abstract Task<ICalibrationStateTransition> Transition(CancellationToken cancellationToken);

        public virtual Task Initialize() => Task.CompletedTask;

        public virtual void PreviewSettingChanged(IDeviceSetting setting, object value)
        {
            // Does Nothing
        }
    }
}
