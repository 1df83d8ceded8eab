/*
 * Turns one settings panel provider into a node of the setup list and builds its child items.
 * GetChildren gathers info entries, property groups or categories made by the settings builder,
 * and visible panel items, then sorts them. Saving runs the base save, then each persistable panel
 * item, then the provider's own settings. Undo runs the base undo and then each persistable panel
 * item. Disposing this item also disposes the provider.
 */
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Views.Setup;
using ELBELIA.Devices.DeviceProperties;
using static DorneBex.Core.NaturalSort;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup;

public class SettingsServicesGroupListItem : PersistableSettingsProviderList
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ISettingPanelProvider _settingsProvider;

    /// <summary>
    /// Builds a SettingsBuilder from the given services and passes it to the other constructor,
    /// then copies the buttons from ordered providers. A MissingMethodException while reading them
    /// is only logged as a warning. Any other exception is shown as an error toast and logged, so
    /// construction still completes.
    /// </summary>
    public SettingsServicesGroupListItem(ISettingPanelProvider settingsProvider, IViewFactory viewFactory, IViewModelLocator viewModelLocator, IPersistableSetupList parent, IApplicationSettingsProvider applicationSettingsProvider, ILoggerFactory loggerFactory)
        : this(settingsProvider, parent, new SettingsBuilder(settingsProvider, viewFactory, viewModelLocator, applicationSettingsProvider, loggerFactory), loggerFactory)
    {
        _loggerFactory = loggerFactory;
        try
        {
            if (settingsProvider is IOrderedSettingPanelProvider orderedSettingsProvider)
            {
                Buttons = orderedSettingsProvider.Buttons;
            }
        }
        catch (MissingMethodException mmex)
        {
            Logger.LogWarning(mmex);
        }
        catch (Exception ex)
        {
            ToastNotificationPost.SendError(ex.Message, Resource.Plugin_Interface_Error);
            Logger.LogError(ex);
        }
    }

    public SettingsServicesGroupListItem(ISettingPanelProvider settingsProvider, IPersistableSetupList parent, ISettingsBuilder builder, ILoggerFactory loggerFactory)
      : base(parent, builder, loggerFactory)
    {
        // A null provider is rejected here because the other members read it without a null check.
        _settingsProvider = settingsProvider ?? throw new ArgumentNullException(nameof(settingsProvider));
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Null when the provider has no settings provider.
    /// </summary>
    public IDescriptionProvider? DescriptionProvider => SettingsProvider?.DescriptionProvider;

    /// <summary>
    /// Null unless the panel provider also implements ISettingsContentProvider.
    /// </summary>
    public ISettingsContentProvider? SettingsContentProvider => _settingsProvider as ISettingsContentProvider;

    public override string DisplayName => _settingsProvider.DisplayName;

    public override string Name => DisplayName;

    public ISettingsProvider? SettingsProvider => _settingsProvider.SettingsProvider;

    public override void Undo()
    {
        base.Undo();
        // Panel items are undone after the base list. A null PanelItems skips this step, and items
        // that are not persistable are left alone.
        _settingsProvider.PanelItems?.OfType<IPersistableSetupItem>().ForEach(item => item.Undo());
    }

    protected override void Dispose(bool disposing)
    {
        // The base cleanup runs first. The provider is disposed only when disposing is true.
        base.Dispose(disposing);
        if (!disposing)
        {
            return;
        }

        _settingsProvider.Dispose();
    }

    protected override List<ISettingPanelItem> GetChildren()
    {
        List<ISettingPanelItem> items = [];

        // Info is added only when the list holds at least one category. With a Count of 3, the
        // categories go under one InfoProviderListItem. With a Count of 1, that single category is
        // shown directly as an InfoCategory.
        if (_settingsProvider.InfoProvider?.Info is IReadOnlyList<CategorizedPropertyContainer<IDeviceProperty>> info
            && info.Count > 0)
        {
            items.Add(_settingsProvider.InfoProvider.Info.Count != 1
                ? new InfoProviderListItem(_settingsProvider.InfoProvider, DescriptionProvider, SettingsContentProvider, ViewFactory, ViewModelLocator, _loggerFactory)
                : new InfoCategory(_settingsProvider.InfoProvider.Info[0], DescriptionProvider, SettingsContentProvider, ViewFactory, ViewModelLocator, _loggerFactory));
        }

        // With exactly one settings category, its groups that have properties become direct
        // children and the category level is skipped. With several categories, each one that has
        // groups becomes a single property group when it has one group, or a full category
        // otherwise. For example, categories with 1, 0 and 4 groups give a group, nothing and a
        // category.
        if (SettingsProvider is not null)
        {
            items.AddRange(SettingsProvider.Settings.Count == 1
                ? SettingsProvider.Settings[0].PropertyGroups.Where(group => group.Properties.Count > 0)
                    .Select(group => Builder.CreateSettingPropertyGroup(group, this))
                : SettingsProvider.Settings.Where(category => category.PropertyGroups.Count > 0)
                    .Select(category => category.PropertyGroups.Count == 1
                    ? Builder.CreateSettingPropertyGroup(category.PropertyGroups.First(), this)
                    : Builder.CreateSettingCategory(category, this)));
        }

        // Hidden panel items are dropped, and each custom persistable item that is kept gets this
        // list set as its parent.
        if (_settingsProvider.PanelItems is not null)
        {
            items.AddRange(_settingsProvider.PanelItems
                .Where(item => item.IsVisible)
                .Do(item => (item as ICustomPersistableSetupItem)?.SetParent(this)));
        }

        // Items with children come first. Between two SettingPanelItems, a set Order beats a null
        // one only when it is zero or less; two set Orders compare by value. If that decides
        // nothing, a SettingPropertyGroup sorts before an item of another kind, and otherwise the names compare
        // naturally, ignoring case.
        items.Sort((item1, item2) =>
        {
            if (item1 is not null && item2 is not null)
            {
                if (item1.HasChildren && !item2.HasChildren)
                {
                    return -1;
                }

                if (!item1.HasChildren && item2.HasChildren)
                {
                    return 1;
                }

                // For example, Orders 2 and 5 put 2 first. Order null against 3 decides nothing
                // here and falls through to the kind check and then the names.
                if (item1 is SettingPanelItem firstPanelItem && item2 is SettingPanelItem secondPanelItem)
                {
                    if (firstPanelItem.Order is null && secondPanelItem.Order <= 0)
                    {
                        return 1;
                    }

                    if (firstPanelItem.Order is not null && secondPanelItem.Order is not null)
                    {
                        return firstPanelItem.Order.Value.CompareTo(secondPanelItem.Order.Value);
                    }

                    if (firstPanelItem.Order <= 0 && secondPanelItem.Order is null)
                    {
                        return -1;
                    }

                    if (item1 is SettingPropertyGroup && item2 is not SettingPropertyGroup)
                    {
                        return -1;
                    }

                    if (item2 is SettingPropertyGroup && item1 is not SettingPropertyGroup)
                    {
                        return 1;
                    }
                }
            }

            return NaturalCultureCaseInsensitiveComparer.Compare(item1.DisplayName, item2.DisplayName);
        });

        return items;
    }

    protected override object OnCreateView()
    {
        // Each call makes a new view and a new view model filled from the provider's name and
        // icon.
        IView view = ViewFactory.CreateView<SettingsProviderSetupView>();
        SettingsProviderViewModel viewModel = new();
        viewModel.OnCreateView(_settingsProvider);
        view.BindViewModel(viewModel);
        return view;
    }

    protected override async Task OnSave()
    {
        // Panel items and the settings provider are each skipped when null. ConfigureAwait(false)
        // lets the continuations run off the caller's context.
        await base.OnSave().ConfigureAwait(continueOnCapturedContext: false);

        if (_settingsProvider.PanelItems is not null)
        {
            await _settingsProvider.PanelItems.OfType<IPersistableSetupItem>().ForEachAsync(async item =>
            {
                await item.Save().ConfigureAwait(continueOnCapturedContext: false);
            }).ConfigureAwait(continueOnCapturedContext: false);
        }

        if (_settingsProvider.SettingsProvider is not null)
        {
            await _settingsProvider.SettingsProvider.SaveSettings().ConfigureAwait(continueOnCapturedContext: false);
        }
    }
}
