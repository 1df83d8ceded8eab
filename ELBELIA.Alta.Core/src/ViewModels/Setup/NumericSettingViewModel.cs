/*
 * Presents an integer device setting whose bounds and step come from the setting's
 * NumericPropertyValueValidator. Its increment and decrement commands wrap past one bound to the
 * opposite bound.
 */
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Setup;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;
using System;

namespace ELBELIA.Alta.ViewModels.Setup;

public partial class NumericSettingViewModel : DeviceSettingViewModel<int>
{
    private readonly NumericPropertyValueValidator _validator;

    public NumericSettingViewModel(IDeviceSetting setting, IPersistableSetupList parent, IDescriptionProvider descriptionProvider, ILogger<NumericSettingViewModel> logger)
        : base(setting, parent, descriptionProvider, logger)
    {
        // The as cast yields null when the validator is of another type; every bound and step
        // below is read from this field.
        _validator = setting.Validator as NumericPropertyValueValidator;
    }

    /// <summary>
    /// This is the step converted into the setting's display units.
    /// </summary>
    public int DisplayIncrement => DevicePropertyFormatter.GetConvertedValueInDisplayUnits(Setting.DevicePropertyUnits, _validator.IncrementSize);

    public int IncrementSize => _validator.IncrementSize;

    public int MaxValue => _validator.MaximumValue;

    public int MinValue => _validator.MinimumValue;

    public override SettingType SettingType => SettingType.Numeric;

    protected override object CoerceDisplayValue(object value)
    {
        // Integers pass through unchanged. Other values go through Convert.ToInt32, so "42"
        // becomes 42 and 3.6 becomes 4, and any conversion failure falls back to the base
        // coercion.
        if (value is int)
        {
            return value;
        }

        try
        {
            return Convert.ToInt32(value);
        }
        catch (Exception)
        {
            return base.CoerceDisplayValue(value);
        }
    }

    [RelayCommand]
    private void Decrement()
    {
        var decrement = Value - _validator.IncrementSize;

        // Stepping below the minimum jumps to the maximum rather than clamping. For example, with
        // a minimum of 0, a maximum of 10 and a step of 3, a value of 1 goes to -2 and wraps to
        // 10.
        Value = decrement < _validator.MinimumValue ? _validator.MaximumValue : decrement;
    }

    [RelayCommand]
    private void Increment()
    {
        var increment = Value + _validator.IncrementSize;

        // Stepping above the maximum jumps to the minimum. With the same bounds, a value of 9 goes
        // to 12 and wraps to 0.
        Value = increment > _validator.MaximumValue ? _validator.MinimumValue : increment;
    }
}
