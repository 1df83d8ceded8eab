/*
 * Gives the non-generic setting view model typed access: DisplayValue and Value hide the base
 * members of the same names and pass through to them, casting the value on each read.
 */
using System.ComponentModel.DataAnnotations;
using ELBELIA.Alta.Setup;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup;

public abstract class DeviceSettingViewModel<T> : DeviceSettingViewModel
{
    #region Constructors

    protected DeviceSettingViewModel(IDeviceSetting setting, IPersistableSetupList parent, IDescriptionProvider descriptionProvider, ILogger<DeviceSettingViewModel> logger) : base(setting, parent, descriptionProvider, logger)
    {
    }

    #endregion

    #region Properties

    [CustomValidation(typeof(DeviceSettingViewModel), nameof(ValidateSettingValue))]
    public new T DisplayValue
    {
        // The cast throws if the stored object is not a T, so the base must hold values of this
        // type.
        get => (T)base.DisplayValue;
        set => base.DisplayValue = value;
    }

    [CustomValidation(typeof(DeviceSettingViewModel), nameof(ValidateSettingValue))]
    public new T Value
    {
        get => (T)base.Value;
        set => base.Value = value;
    }

    #endregion
}
