/*
 * Creates the setup items and view models for device settings, passing itself as the builder to
 * each, so nested categories, groups and settings are all built through this same instance. It
 * also answers description and content lookups by delegating to optional providers found at
 * construction, and returns null when a provider is absent. The optional application settings
 * provider is handed to categories and to group view models. In a group view model, a null value
 * keeps advanced settings hidden.
 */
using System;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Views.Setup;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup
{
    public class SettingsBuilder : ISettingsBuilder, IDescriptionProvider, ISettingsContentProvider
    {
        private readonly IApplicationSettingsProvider? _applicationSettingsProvider;
        private readonly IDescriptionProvider? _descriptionProvider;
        private readonly ISettingsContentProvider? _settingsContentProvider;
        private readonly ILoggerFactory _loggerFactory;

        public SettingsBuilder(ISettingPanelProvider settingPanelProvider, IViewFactory viewFactory, IViewModelLocator viewModelLocator, IApplicationSettingsProvider? applicationSettingsProvider, ILoggerFactory loggerFactory)
        {
            Provider = settingPanelProvider ?? throw new ArgumentNullException(nameof(settingPanelProvider));
            ViewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
            ViewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
            _applicationSettingsProvider = applicationSettingsProvider;
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            // The description provider is taken from the panel provider's SettingsProvider only
            // when that is non-null; otherwise it stays null and GetDescription returns null.
            if (Provider.SettingsProvider is not null)
            {
                _descriptionProvider = Provider.SettingsProvider.DescriptionProvider;
            }

            // Content lookups work only if the panel provider itself implements
            // ISettingsContentProvider; the cast yields null otherwise.
            _settingsContentProvider = Provider as ISettingsContentProvider;
        }

        /// <inheritdoc />
        public ISettingPanelProvider Provider { get; }

        /// <inheritdoc />
        public IViewFactory ViewFactory { get; }

        /// <inheritdoc />
        public IViewModelLocator ViewModelLocator { get; }

        /// <inheritdoc />
        public IPersistableSettingsProviderItem CreateSettingCategory(CategorizedPropertyContainer<IDeviceSetting> category, IPersistableSetupList parent)
        {
            return new SettingCategory(category, parent, _applicationSettingsProvider, this, _loggerFactory);
        }

        /// <inheritdoc />
        public IPersistableSettingsProviderItem CreateSettingPropertyGroup(DevicePropertyGroup<IDeviceSetting> propertyGroup, IPersistableSetupList parent)
        {
            // The group itself does not get the application settings provider; its view model
            // receives it when the group's view is created through
            // CreateSettingPropertyGroupViewModel.
            return new SettingPropertyGroup(propertyGroup, parent, this, _loggerFactory);
        }

        /// <inheritdoc />
        public IPersistableSetupItem CreateSettingPropertyGroupViewModel(DevicePropertyGroup<IDeviceSetting> devicePropertyGroup, IPersistableSetupList parent)
        {
            return new SettingPropertyGroupViewModel(devicePropertyGroup, parent, this, _applicationSettingsProvider);
        }

        /// <inheritdoc />
        public IDeviceSettingViewModel CreateSettingViewModel(IDeviceSetting setting, IPersistableSetupList parent)
        {
            // The concrete view model for each setting is chosen by
            // DeviceSettingViewModel.GetViewModel, which receives this builder and the parent
            // list.
            return DeviceSettingViewModel.GetViewModel(setting, parent, this, _loggerFactory);
        }

        /// <inheritdoc />
        public string? GetDescription(string settingName, string languageCode)
        {
            return _descriptionProvider?.GetDescription(settingName, languageCode);
        }

        /// <inheritdoc />
        public object? GetContent(string settingName)
        {
            return _settingsContentProvider?.GetContent(settingName);
        }
    }
}
