using System.Globalization;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Spatial;

namespace ELBELIA.Alta.ViewModels.Spatial;

/// <summary>
/// Text setting for the spatial map whose value is loaded and saved through caller-supplied
/// delegates.
/// </summary>
public sealed class StringSpatialSetting : SpatialSetting
{
    #region Constructors

    public StringSpatialSetting(string displayName,
                                Func<Task<string>> retrieveSavedOrDefault,
                                Func<StringSpatialSetting, Task> saveAction)
        : base(displayName)
    {
        // Save provider func
        _retrieveSavedOrDefault = retrieveSavedOrDefault;

        // Save action func
        _saveAction = saveAction;

        // Set the Setting Name in the column at the far left of a grid list
        DisplayName = displayName;
    }

    #endregion

    #region Overrides

    /// <summary>
    /// Reloads from the provider and overwrites both the saved baseline and the displayed text,
    /// discarding unsaved edits.
    /// </summary>
    public override async Task Reset() => DisplayValue = _savedValue = await _retrieveSavedOrDefault();

    protected override async Task<bool> SaveSetting()
    {
        // A setting with validation errors is never saved; callers must check HasError first or
        // handle the exception.
        if (HasError)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, Resource.DecimalSpatialSetting_Save__0__setting_has_errors_and_cannot_be_saved, DisplayName));
        }

        // Only saves when a save action exists and the text differs from the baseline; returns
        // false otherwise so callers know nothing was written.
        if ((_saveAction is not null) && (_savedValue != DisplayValue as string))
        {
            // The baseline is updated only after the save completes, so if the save throws, the
            // next save with the same text runs again.
            var valueToSave = DisplayValue as string;

            await _saveAction(this);

            _savedValue = valueToSave;

            return true;
        }

        return false;
    }

    #endregion

    #region Variables

    private readonly Func<Task<string>> _retrieveSavedOrDefault;
    private readonly Func<StringSpatialSetting, Task> _saveAction;
    private string _savedValue;

    #endregion
}
