namespace ELBELIA.Alta.ViewModels.Setup;

using System;
using System.Linq;
using Alta.Setup;
using Devices.DeviceProperties;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using Properties;

/// <summary>
/// Contains properties and commands for presenting device information.
/// </summary>
public sealed class InfoProviderListItem : SettingPanelItem
{
    private readonly IDescriptionProvider _descriptionProvider;

    private readonly ISettingsContentProvider _settingsContentProvider;

    private readonly IInfoProvider _infoProvider;

    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="InfoProviderListItem" /> class.
    /// </summary>
    /// <param name="infoProvider">The object that provides information.</param>
    /// <param name="descriptionProvider">The object that provides descriptions.</param>
    /// <param name="settingsContentProvider">The object that provides the content for each of the settings.</param>
    /// <param name="viewFactory">The <see cref="IViewFactory" />.</param>
    /// <param name="viewModelLocator">The <see cref="IViewModelLocator" />.</param>
    /// <param name="loggerFactory">The <see cref="ILoggerFactory" />.</param>
    public InfoProviderListItem(
        IInfoProvider infoProvider,
        IDescriptionProvider descriptionProvider,
        ISettingsContentProvider settingsContentProvider,
        IViewFactory viewFactory,
        IViewModelLocator viewModelLocator,
        ILoggerFactory loggerFactory) : base(viewFactory, viewModelLocator, loggerFactory)
    {
        _infoProvider = infoProvider;
        _descriptionProvider = descriptionProvider;
        _settingsContentProvider = settingsContentProvider;
        _loggerFactory = loggerFactory;
    }

    /// <inheritdoc cref="ISettingPanelItem.DisplayName" />
    public override string DisplayName => Resource.Info;

    /// <summary>
    /// Gets the name.
    /// </summary>
    public override string Name => Resource.Info;

    /// <summary>
    /// Gets a value indicating whether this parented setting panel item has children.
    /// </summary>
    public override bool HasChildren => true;

    /// <inheritdoc />
    protected override System.Collections.Generic.List<ISettingPanelItem> GetChildren()
    {
        System.Collections.Generic.IEnumerable<ISettingPanelItem> children;
        var info = _infoProvider.Info;
        // With exactly one info entry, its property groups become the direct children, so the tree
        // skips a category level that would hold a single node.
        if ((info is not null) && (info.Count == 1))
        {
            children = info.Single().PropertyGroups.Select(grp => new InfoPropertyGroup(
                grp,
                _descriptionProvider,
                ViewFactory,
                ViewModelLocator,
                _loggerFactory) { Parent = this });
        }
        else
        {
            // Reached when Info is null or has zero or several entries; a null Info gives no
            // children.
            children = info is null ? Enumerable.Empty<ISettingPanelItem>() : info.Select(setting => new InfoCategory(
                setting,
                _descriptionProvider,
                _settingsContentProvider,
                ViewFactory,
                ViewModelLocator,
                _loggerFactory) { Parent = this });
        }

        // Materialized so every InfoPropertyGroup or InfoCategory is built once, not again on each
        // enumeration of the lazy Select.
        return children.ToList();
    }

    /// <inheritdoc />
    protected override object OnCreateView()
    {
        // The description follows the language currently set for the application, and both
        // providers may be null, giving a null description or content.
        var description = _descriptionProvider?.GetDescription("Info", AltaInstanceManager.CurrentApplicationTwoLetterIsoLanguageName);
        var content = _settingsContentProvider?.GetContent("Info");
        return CreateGenericDescriptionView(description, content, false);
    }
}
