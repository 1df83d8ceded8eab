using System.Collections.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.Setup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup;

/// <summary>
/// The setup screen: shows one top-level setup screen at a time and is the parent list of the items
/// they show, so it knows which are dirty or invalid. Save saves the dirty ones; leaving the screen
/// by back navigation undoes them.
/// </summary>
[Injectable(InjectAs.Transient)]
public partial class SetupScreenViewModel : ScreenViewModel<SetupScreenMessage>, IPersistableSetupList
{
    private ImmutableHashSet<IPersistableSetupItem> _dirtyChildren = ImmutableHashSet<IPersistableSetupItem>.Empty;
    private ImmutableHashSet<IPersistableSetupItem> _invalidChildren = ImmutableHashSet<IPersistableSetupItem>.Empty;

    [ObservableProperty]
    private ISetupViewModel? _selectedScreen;

    public SetupScreenViewModel([FromKeyedServices(SetupScreens.Devices)] ISetupViewModel devices,
        [FromKeyedServices(SetupScreens.Preferences)] ISetupViewModel preferences, ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        Screens = new Dictionary<SetupScreens, ISetupViewModel> { [SetupScreens.Devices] = devices, [SetupScreens.Preferences] = preferences };
    }

    /// <summary>
    /// Traits and About have no screen: the project holds no items for them.
    /// </summary>
    public IReadOnlyDictionary<SetupScreens, ISetupViewModel> Screens { get; }

    public bool IsDirty => !_dirtyChildren.IsEmpty;

    public bool IsInvalid => !_invalidChildren.IsEmpty;

    /// <summary>
    /// The setup screen is the root of the setup items.
    /// </summary>
    public IPersistableSetupList? Parent => null;

    ISettingPanelItem? IParentedSettingPanelItem.Parent => null;

    public override async Task OnAppearing(SetupScreenMessage message)
    {
        await base.OnAppearing(message);
        if (SelectedScreen is null)
        {
            await ShowScreen(message.Screen);
        }
    }

    public override bool CanNavigateBack() => true;

    /// <summary>
    /// The shown screen may take back navigation itself (closing an item it opened); otherwise the
    /// setup screen is left and the changes not saved are undone.
    /// </summary>
    public override async Task OnNavigateBack(BackNavigationArgs args)
    {
        await SelectedScreen!.OnNavigateBack(args);
        if (!args.Handled)
        {
            Undo();
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    public async Task Save()
    {
        foreach (var child in _dirtyChildren)
        {
            await child.Save();
        }
    }

    public void Undo()
    {
        foreach (var child in _dirtyChildren)
        {
            child.Undo();
        }
    }

    public void AddDirtyChild(IPersistableSetupItem child)
    {
        _dirtyChildren = _dirtyChildren.Add(child);
        OnChildrenChanged();
    }

    public void AddInvalidChild(IPersistableSetupItem child)
    {
        _invalidChildren = _invalidChildren.Add(child);
        OnChildrenChanged();
    }

    public void RemoveDirtyChild(IPersistableSetupItem child)
    {
        _dirtyChildren = _dirtyChildren.Remove(child);
        OnChildrenChanged();
    }

    public void RemoveInvalidChild(IPersistableSetupItem child)
    {
        _invalidChildren = _invalidChildren.Remove(child);
        OnChildrenChanged();
    }

    [RelayCommand]
    private async Task ShowScreen(SetupScreens screen)
    {
        SelectedScreen = Screens[screen];
        await SelectedScreen.OnSelected(this);
    }

    private bool CanSave() => IsDirty && !IsInvalid;

    private void OnChildrenChanged()
    {
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(IsInvalid));
        SaveCommand.NotifyCanExecuteChanged();
    }
}
