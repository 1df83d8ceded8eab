using System;
using System.Collections.Generic;
using ELBELIA.Alta.Setup;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup
{
    /// <seealso cref="ELBELIA.Alta.ViewModels.Setup.DeviceSettingViewModel" />
    public class PickListSettingViewModel : DeviceSettingViewModel
    {
        private readonly PickListValueFormatter _formatter;

        /// <summary>
        /// Initializes a new instance of the <see cref="PickListSettingViewModel"/> class.
        /// </summary>
        /// <param name="setting">The setting.</param>
        /// <param name="parent">The parent.</param>
        /// <param name="descriptionProvider">The description provider.</param>
        /// <param name="logger"></param>
        /// <exception cref="System.ArgumentNullException">setting
        /// or
        /// parent</exception>
        public PickListSettingViewModel(IDeviceSetting setting, IPersistableSetupList parent, IDescriptionProvider descriptionProvider, ILogger<PickListSettingViewModel> logger) : base(setting, parent, descriptionProvider, logger)
        {
            // The setting's formatter must be a PickListValueFormatter; any other formatter makes
            // this cast throw.
            _formatter = (PickListValueFormatter)setting.Formatter;

            PickListValues = _formatter.PickListValues;
        }

        public IList<string> PickListValues { get; }

        /// <value>
        /// The type of the setting.
        /// </value>
        public override SettingType SettingType => SettingType.PickList;

        /// <summary>
        /// String form of DisplayValue used by the pick-list binding; setting it parses through the
        /// same formatter, so it must be one of the formatter's values.
        /// </summary>
        public string StringValue
        {
            get
            {
                return _formatter.GetValueAsString(DisplayValue, DevicePropertyFormatter.DisplayUnits);
            }
            set
            {
                DisplayValue = _formatter.GetValueFromString(value);
            }
        }

        /// <summary>
        /// Called when [value changed].
        /// </summary>
        /// <param name="newValue">The new value.</param>
        /// <param name="oldValue">The old value.</param>
        protected override void OnValueChanged(object newValue, object oldValue)
        {
            base.OnValueChanged(newValue, oldValue);
            // StringValue is derived from DisplayValue, so its change is raised whenever the value
            // changes.
            OnPropertyChanged(nameof(StringValue));
        }

        /// <summary>
        /// Resets the value to the value the device was reporting when then view model was created. When using an adapter, the adapter's properties may be updated to the new value
        /// </summary>
        public override void Undo()
        {
            base.Undo();
            // Undo restores DisplayValue, so the bound string is refreshed as well.
            OnPropertyChanged(nameof(StringValue));
        }
    }
}
