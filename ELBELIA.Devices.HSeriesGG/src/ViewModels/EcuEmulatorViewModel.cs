/*
 * Mirrors the CCI module's idle, cycling, gate, flushing and remote-cycle state into observable
 * flags for an emulator screen. Its commands toggle lock flags or pulse remote cycle start on the
 * module, then call SendRpdo1 to push the flags out. The constructor requires the active plot
 * collector to be an IH2GrainGage and throws otherwise. Every device property change re-reads all
 * six flags rather than the single property that changed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using DorneBex.Core;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices.HSeriesGG.ViewModels
{
    [Injectable(InjectAs.Transient)]
    public partial class EcuEmulatorViewModel : ViewModelBase
    {
        private readonly CciModule _cci;
        private readonly IH2GrainGage _grainGage;
        [ObservableProperty] private bool _isBottomGateClosed;
        [ObservableProperty] private bool _isCycling;
        [ObservableProperty] private bool _isFlushing;
        [ObservableProperty] private bool _isIdle;
        [ObservableProperty] private bool _isRemoteCycleRequested;
        [ObservableProperty] private bool _isTopGateClosed;

        public EcuEmulatorViewModel(IPluginAccessor pluginAccessor, ILogger<EcuEmulatorViewModel> logger)
            : base(logger)
        {
            // The as cast yields null for any other collector type, which the next check turns
            // into an exception.
            _grainGage = pluginAccessor.Plugins.PlotCollectors.ActivePlotCollectorInterface as IH2GrainGage;
            if (_grainGage == null)
                throw new InvalidOperationException("Unsupported GrainGage type.");

            _cci = _grainGage.CciModule;
            _cci.DevicePropertyChanged += OnPropertyChanged;
            // Syncs the flags once up front so the screen shows current state before the first
            // change event arrives.
            InvalidateEmulator();
        }

        protected override void Dispose(bool disposing)
        {
            // The CCI module outlives this transient view model, so the handler is removed here.
            _cci.DevicePropertyChanged -= OnPropertyChanged;
            base.Dispose(disposing);
        }

        private void InvalidateEmulator()
        {
            IsIdle = _cci.IsIdle;
            IsCycling = _cci.IsCycling;
            IsBottomGateClosed = _cci.IsBottomGateClosed;
            IsTopGateClosed = _cci.IsTopGateClosed;
            IsFlushing = _cci.IsFlushing;
            IsRemoteCycleRequested = _cci.RemoteCycleStart;
        }

        [RelayCommand]
        private Task LockCycle()
        {
            // Each invocation flips the lock, so two clicks restore the original value; the new
            // value goes out in the following send.
            _cci.LockCycleStart = !_cci.LockCycleStart;
            return _cci.SendRpdo1();
        }

        [RelayCommand]
        private Task LockWeighBucket()
        {
            _cci.LockWeighBucket = !_cci.LockWeighBucket;
            return _cci.SendRpdo1();
        }

        private void OnPropertyChanged(object sender, DevicePropertyChangedEventArgs e)
        {
            InvalidateEmulator();
        }

        [RelayCommand]
        private async Task RemoteCycle()
        {
            // Pulses remote start as two RPDO1 sends, first with the flag true and then false. The
            // flag is cleared only after the first send completes, and the screen is refreshed
            // around each step.
            _cci.RemoteCycleStart = true;
            InvalidateEmulator();
            await _cci.SendRpdo1();
            _cci.RemoteCycleStart = false;
            InvalidateEmulator();
            await _cci.SendRpdo1();
        }

        [RelayCommand]
        private Task SimulateTrippedCycle()
        {
            // The trip cycle is run by the grain gage itself, not through the CCI flags.
            return _grainGage.RunTripCycle();
        }
    }
}
