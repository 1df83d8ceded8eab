/*
 * Provides a setup-panel leaf for one device property group. Its names and sort order come from
 * the group, with the display name falling back to the group name, and its view is an
 * InfoPropertyGroupView bound to a new InfoPropertyGroupViewModel.
 */
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Views.Setup;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup;

public sealed class InfoPropertyGroup : SettingPanelItem, IParentedSettingPanelItem
{
    public InfoPropertyGroup(DevicePropertyGroup<IDeviceProperty> propertyGroup,
                             IDescriptionProvider? descriptions,
                             IViewFactory viewFactory,
                             IViewModelLocator viewModelLocator,
                             ILoggerFactory loggerFactory) : base(viewFactory, viewModelLocator, loggerFactory)
    {
        _propertyGroup = propertyGroup;
        _descriptions = descriptions;
    }

    /// <summary>
    /// Falls back to GroupName when the group has no display name.
    /// </summary>
    public override string DisplayName => _propertyGroup.GroupDisplayName ?? _propertyGroup.GroupName;
    public override string Name => _propertyGroup.GroupName;
    public override bool HasChildren => false;
    /// <summary>
    /// The panel sorts by the group's SortOrder, which may be null.
    /// </summary>
    public override int? Order => _propertyGroup.SortOrder;

    protected override List<ISettingPanelItem>? GetChildren() => null;

    protected override object OnCreateView()
    {
        // Each view creation builds a new view model from the stored group and descriptions.
        var view = ViewFactory.CreateView<InfoPropertyGroupView>();
        view.BindViewModel(new InfoPropertyGroupViewModel(_propertyGroup, _descriptions));
        return view;
    }

    public ISettingPanelItem? Parent { get; internal set; }

    private readonly IDescriptionProvider? _descriptions;
    private readonly DevicePropertyGroup<IDeviceProperty> _propertyGroup;
}
