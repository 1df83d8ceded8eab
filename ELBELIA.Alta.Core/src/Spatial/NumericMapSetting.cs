/*
 * Holds an integer map setting whose entered value is checked against an inclusive range. Reset
 * loads the stored or default value through the supplied delegate into both SavedValue and
 * DisplayValue. Each change of DisplayValue revalidates the entry and announces NumericValue.
 * SaveSetting passes the setting to the save delegate only when the entry is valid and differs
 * from the saved value.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Spatial;

/// <summary>
/// A <see cref="SpatialSetting"/> that represents a numeric setting that can be used in a map project.
/// </summary>
public partial class NumericMapSetting : SpatialSetting
{
    private readonly Func<Task<int>> _retrieveSavedOrDefault;
    private readonly Func<NumericMapSetting, Task> _saveAction;

    [ObservableProperty] private int _savedValue;

    public NumericMapSetting(string displayName,
        string name,
        int minValue,
        int maxValue,
        Func<Task<int>> retrieveSavedOrDefault,
        Func<NumericMapSetting, Task> saveAction, ILogger<NumericMapSetting> logger) : base(name, logger)
    {
        MinValue = minValue;
        MaxValue = maxValue;
        DisplayName = displayName;
        _retrieveSavedOrDefault = retrieveSavedOrDefault;
        _saveAction = saveAction;
    }

    public int MaxValue { get; }

    public int MinValue { get; }

    /// <summary>
    /// Parses DisplayValue with the current culture. If parsing fails, the exception is logged,
    /// HasError is set and the last saved value is returned, so reading this property can change
    /// HasError.
    /// </summary>
    public int NumericValue
    {
        get
        {
            try
            {
                return Convert.ToInt32(DisplayValue, CultureInfo.CurrentCulture);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex);
                HasError = true;
            }

            return SavedValue;
        }
    }

    /// <inheritdoc />
    public override async Task Reset()
    {
        var savedOrDefaultValue = await _retrieveSavedOrDefault();
        DisplayValue = SavedValue = savedOrDefaultValue;
    }

    protected override void OnValueChanged(object? oldValue, object? newValue)
    {
        base.OnValueChanged(oldValue, newValue);

        // The range check is inclusive: with MinValue 1 and MaxValue 10, "10" clears the error,
        // while "11" and "abc" set it.
        if (DisplayValue == null || !int.TryParse(DisplayValue.ToString(), out _))
        {
            HasError = true;
        }
        else if (NumericValue >= MinValue && NumericValue <= MaxValue)
        {
            HasError = false;
        }
        else
        {
            HasError = true;
        }

        // Raised after every change because NumericValue is derived from DisplayValue.
        OnPropertyChanged(nameof(NumericValue));
    }

    protected override async Task<bool> SaveSetting()
    {
        // SavedValue changes only after the save delegate has completed.
        if (HasError || NumericValue == SavedValue)
        {
            return false;
        }

        await _saveAction(this);
        SavedValue = NumericValue;
        return true;
    }
}
