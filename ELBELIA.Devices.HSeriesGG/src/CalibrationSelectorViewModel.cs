/*
 * Lets the user pick one moisture curve from those a device offers. When the screen appears,
 * OnAppeared builds one CalibrationViewModel per available curve name and preselects the one whose
 * name matches the device's active curve. Picking a row sets SelectedItem, which re-evaluates
 * whether OkCommand can run. Ok hides the screen and writes the chosen curve into the incoming
 * message, while Close hides it without setting anything.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core;
using DorneBex.Core.Units;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices.DeviceProperties;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.HSeriesGG
{
    [Injectable(DorneBex.Core.InjectAs.Transient)]
    public partial class CalibrationSelectorViewModel : ScreenViewModel<CalibrationSelectorMessage>
    {
        #region private var
        private readonly ILoggerFactory _loggerFactory;

        [ObservableProperty]
        private IList<string> _calibrationNames;

        [ObservableProperty]
        private IList<CalibrationViewModel> _calibrations;

        [ObservableProperty]
        private string _reason;

        /// <summary>
        /// Setting this raises CanExecuteChanged on OkCommand, so OK becomes available as soon as a
        /// row is selected.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(OkCommand))]
        private CalibrationViewModel _selectedItem;
        #endregion var


        #region public constructor
        public CalibrationSelectorViewModel(ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            _loggerFactory = loggerFactory ?? throw new System.ArgumentNullException(nameof(loggerFactory));
        }
        #endregion constructor


        #region public properties
        public string HeaderText => Resource.CalibrationSelectorViewModel_HeaderText_Select_Calibration;
        #endregion
       

        #region public methods
        public override async Task OnAppeared(CalibrationSelectorMessage message)
        {
            await base.OnAppeared(message);

            // A null configurable yields an empty list, so the loop below never runs and its
            // unguarded uses of MoistureCurveConfigurable are never reached.
            CalibrationNames = message.MoistureCurveConfigurable?.GetAvailableMoistureCurveNames().ToList() ?? new List<string>();
            Reason = message.Reason;

            var cals = new List<CalibrationViewModel>();
            foreach (var calName in CalibrationNames)
            {
                var moistureCurve = message.MoistureCurveConfigurable.GetCurve(calName);
                var calVm = new CalibrationViewModel(moistureCurve, _loggerFactory.CreateLogger<CalibrationViewModel>());
                cals.Add(calVm);
                // Matching is by curve name; if several curves shared the active name, each would
                // be flagged active and the last one would stay selected.
                if (message.MoistureCurveConfigurable.ActiveCurve != null && message.MoistureCurveConfigurable.ActiveCurve.Name == moistureCurve.Name)
                {
                    SelectedItem = calVm;
                    calVm.IsActive = true;
                }
            }
            Calibrations = cals;
        }
        #endregion public methods



        #region private methods
        private bool CanSelectOk() => SelectedItem != null;

        [RelayCommand]
        private Task Close()
        {
            return Message.TryHide();
        }


        [RelayCommand(CanExecute = nameof(CanSelectOk))]
        private Task Ok()
        {
            // The caller reads the choice from SelectedCalibration on the message; CanSelectOk
            // keeps this from running while nothing is selected.
            return Message.TryHide(m => m.SelectedCalibration = SelectedItem?.Curve);
        }
        #endregion private methods

    }
}
