/*
 * Base for setting-panel items that each stand for one category of device properties and take
 * their names from the wrapped container. The two constructors differ only in whether the base
 * gets a logger factory or a ready logger.
 */
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup;

public abstract class CategorizedPropertySetupItem<T> : SettingPanelItem where T : IDeviceProperty
{
    #region Constructors

    protected CategorizedPropertySetupItem(CategorizedPropertyContainer<T> category, IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory) : base(viewFactory, viewModelLocator, loggerFactory) => Container = category;

    protected CategorizedPropertySetupItem(CategorizedPropertyContainer<T> category, IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILogger<CategorizedPropertySetupItem<T>> logger) : base(viewFactory, viewModelLocator, logger) => Container = category;

    #endregion

    #region Properties

    public CategorizedPropertyContainer<T> Container { get; }

    #endregion

    #region Facades

    /// <summary>
    /// Falls back to the category name when no display name is set, so a null CategoryDisplayName
    /// shows CategoryName.
    /// </summary>
    public override string DisplayName => Container.CategoryDisplayName ?? Container.CategoryName;

    public override string Name => Container.CategoryName;

    public override bool HasChildren => Container.PropertyGroups?.Count != null;

    #endregion
}
