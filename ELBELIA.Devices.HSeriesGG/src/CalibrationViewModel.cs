/*
 * Wraps one MoistureCurve for display in the calibration list, exposing its name, an IsActive flag
 * that the selector sets, and a text summary of the curve's point count and sample volume.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core.Units;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;


namespace ELBELIA.Devices.HSeriesGG
{
    public partial class CalibrationViewModel : ViewModelBase
    {

        #region private var
        [ObservableProperty]
        private bool _isActive;
        #endregion private var

        #region public constructor
        public CalibrationViewModel(MoistureCurve curve, ILogger<CalibrationViewModel> logger) : base((ILogger)logger)
        {
            Curve = curve;
        }
        #endregion public constructor

        #region public properties
        public MoistureCurve Curve { get; }

        public string Description
        {
            get
            {
                // Description is rebuilt on every read: EffectiveCupVolume is converted to display
                // units, then formatted with the "0.##" pattern, which keeps at most two decimals
                // (250.456 gives "250.46", 250 gives "250"). The result sits next to the
                // MoisturePoints count.
                var units = new DevicePropertyUnits(Unit.CubicCentimeters, Unit.CubicCentimeters, Unit.CubicInches);
                var volStr = DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits("0.##", units, Curve.EffectiveCupVolume);
                var volUnits = DevicePropertyFormatter.ConvertToDisplayUnitsShort(units);

                return string.Format(Resource.CalibrationViewModel_Description_Curve_Points___0__Sample_Volume___1___2_,
                    Curve.MoisturePoints.Count, volStr, volUnits);
            }
        }

        public string Name =>
            Curve.Name;
        #endregion public properties
    }
}
