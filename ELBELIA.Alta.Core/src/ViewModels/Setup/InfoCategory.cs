/*
 * Provides a setup-panel node for one category of device properties. Its children are one
 * InfoPropertyGroup per property group in the container, each given this node as Parent. Its own
 * view is a generic description view built from text and content looked up by the category name.
 */
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Views.Setup;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup;

public sealed class InfoCategory : CategorizedPropertySetupItem<IDeviceProperty>, IParentedSettingPanelItem
{

    public InfoCategory(CategorizedPropertyContainer<IDeviceProperty> properties,
                        IDescriptionProvider? descriptionProvider,
                        ISettingsContentProvider? settingsContentProvider,
                        IViewFactory viewFactory,
                        IViewModelLocator viewModelLocator,
                        ILoggerFactory loggerFactory) : base(properties, viewFactory, viewModelLocator, loggerFactory)
    {
        _descriptionProvider = descriptionProvider;
        _settingsContentProvider = settingsContentProvider;
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Builds a new list on each call, in the container's group order; an empty container gives an
    /// empty list, not null.
    /// </summary>
    protected override List<ISettingPanelItem>? GetChildren()
    {
        var items = new List<ISettingPanelItem>();
        foreach (var group in Container.PropertyGroups)
        {
            items.Add(new InfoPropertyGroup(group, _descriptionProvider, ViewFactory, ViewModelLocator, _loggerFactory) { Parent = this });
        }
        return items;
    }

    protected override object OnCreateView()
    {
        // Both providers are optional, so null text or null content is passed on when either is
        // missing.
        var generalSetupText = _descriptionProvider?.GetDescription(Container.CategoryName, AltaInstanceManager.CurrentApplicationTwoLetterIsoLanguageName);
        var content = _settingsContentProvider?.GetContent(Container.CategoryName);
        return CreateGenericDescriptionView(generalSetupText, content);
    }

    /// <summary>
    /// Set by the code that builds the tree, as InfoCategory does for its groups.
    /// </summary>
    public ISettingPanelItem? Parent { get; internal set; }

    private readonly IDescriptionProvider? _descriptionProvider;
    private readonly ISettingsContentProvider? _settingsContentProvider;
    private readonly ILoggerFactory _loggerFactory;
}
