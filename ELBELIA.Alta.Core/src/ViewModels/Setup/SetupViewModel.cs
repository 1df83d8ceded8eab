using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf.ViewModels;
using ELBELIA.Alta.Setup;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup;

/// <summary>
/// A top-level setup screen. Its items are made the first time it is selected, for the setup screen
/// that is their parent list. Selecting an item with children lists them in its place; back
/// navigation returns to the list the item is in before it leaves the screen.
/// </summary>
public abstract partial class SetupViewModel : ViewModelBase, ISetupViewModel
{
    private readonly Stack<ISettingPanelItem> _openItems = new();
    private IReadOnlyList<ISettingPanelItem>? _items;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Buttons), nameof(SubTitle))]
    private ISettingPanelItem? _selectedItem;

    protected SetupViewModel(ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
    }

    public IEnumerable<IconButtonViewModel> Buttons => SelectedItem?.Buttons ?? [];

    public IEnumerable<ISettingPanelItem> Settings => _openItems.TryPeek(out var item) ? item.Children : _items ?? [];

    public abstract string Title { get; }

    public string SubTitle => SelectedItem?.DisplayName ?? string.Empty;

    ICommand ISetupViewModel.SelectItemCommand => SelectItemCommand;

    public Task OnSelected(IPersistableSetupList parent)
    {
        if (_items is null)
        {
            _items = CreateSettings(parent);
            OnPropertyChanged(nameof(Settings));
        }

        return Task.CompletedTask;
    }

    [RelayCommand]
    public async Task SelectItem(ISettingPanelItem item)
    {
        await item.OnSelected();
        if (item.HasChildren)
        {
            _openItems.Push(item);
            OnPropertyChanged(nameof(Settings));
        }

        SelectedItem = item;
    }

    public Task OnNavigateBack(BackNavigationArgs args)
    {
        if (_openItems.TryPop(out var item))
        {
            SelectedItem = item;
            OnPropertyChanged(nameof(Settings));
            args.Handled = true;
            args.DidNavigate = true;
        }

        return Task.CompletedTask;
    }

    protected abstract IReadOnlyList<ISettingPanelItem> CreateSettings(IPersistableSetupList parent);
}
