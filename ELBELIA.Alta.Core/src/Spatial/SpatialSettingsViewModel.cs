/*
 * Keeps a screen's settings in a cache keyed by setting name and exposes a live, read-only copy
 * sorted by SortOrder and updated on the UI dispatcher. Subclasses fill the cache through
 * protected helpers. Because the key is the name, adding a setting whose name is already present
 * replaces the earlier one. The Ok command saves every setting, raises SettingsChanged and then
 * hides the screen. It is enabled only while the subclass's CanSelectOk returns true.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Spatial;

public abstract partial class SpatialSettingsViewModel<T> : ScreenViewModel<T>, ISpatialSettingsViewModel
    where T : ScreenChangeMessage
{
    private readonly ReadOnlyObservableCollection<SpatialSetting> _settings;
    private readonly SourceCache<SpatialSetting, string> _settingsSource;

    protected SpatialSettingsViewModel(IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _settingsSource = new SourceCache<SpatialSetting, string>(s => s.Name)
            .DisposeWith(this);

        // Cache changes are moved onto the UI dispatcher before they are sorted and bound into
        // _settings, so the bound list only changes on that thread. Both the cache and this
        // subscription are disposed together with the view model.
        _settingsSource
            .Connect()
            .ObserveOnUI(dispatcher)
            .SortAndBind(out _settings, Comparer<SpatialSetting>.Create((a, b) => a.SortOrder.CompareTo(b.SortOrder)))
            .Subscribe()
            .DisposeWith(this);
    }

    public abstract string Header { get; }

    public IReadOnlyList<SpatialSetting> Settings => _settings;

    public event EventHandler<AsyncEventArgs>? SettingsChanged;

    ICommand ISpatialSettingsViewModel.OkCommand => OkCommand;

    protected async Task ResetSettings()
    {
        await _settingsSource.Items.ForEachAsync(async s => await s.Reset());
    }

    protected void AddSetting(SpatialSetting setting)
    {
        _settingsSource.AddOrUpdate(setting);
    }

    protected void RemoveSetting(SpatialSetting setting)
    {
        _settingsSource.Remove(setting.Name);
    }

    protected void AddSettings(params SpatialSetting[] settings)
    {
        _settingsSource.AddOrUpdate(settings);
    }

    protected void ClearSettings()
    {
        // Settings are disposed while the cache still lists them, because after Clear they can no
        // longer be reached here.
        _settingsSource.Items.ForEach(s => s.Dispose());
        _settingsSource.Clear();
    }

    [RelayCommand(CanExecute = nameof(CanSelectOk))]
    public virtual async Task Ok()
    {
        // If any setting's Save throws, the change notification and the hide are both skipped. The
        // error is shown to the user and the screen stays open.
        try
        {
            await _settingsSource
                .Items
                .ForEachAsync(async setting => await setting.Save());

            await NotifySettingsChanged();
            await Hide();
        }
        catch (Exception e)
        {
            await UserNotification.ShowError(e.Message, Properties.Resource.ErrorSavingData);
        }
    }

    protected Task Hide() => Message.TryHide();

    protected async ValueTask NotifySettingsChanged() =>
        await SettingsChanged.InvokeAsync(this, null);

    public abstract IScreenChangeMessage CreateScreenMessage();
    public abstract bool CanSelectOk();
}
