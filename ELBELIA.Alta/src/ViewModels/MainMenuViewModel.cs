using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.ViewModels.Maps;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels;

/// <summary>
/// The main menu, the first screen of the main window: maps, setup, and resuming the active map's
/// harvest through the harvest enable screen, beside the buttons the enabled plugins add.
/// </summary>
public sealed partial class MainMenuViewModel : ScreenViewModel<MainMenuMessage>, IMainMenuViewModel
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly IMapStorageAccess _mapStorageAccess;
    private readonly IPluginAccessor _pluginAccessor;
    private readonly ITemplateLifecycle _templateLifecycle;

    public MainMenuViewModel(IPluginAccessor pluginAccessor, IMapStorageAccess mapStorageAccess, ITemplateLifecycle templateLifecycle,
        ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        _pluginAccessor = pluginAccessor ?? throw new ArgumentNullException(nameof(pluginAccessor));
        _mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
        _templateLifecycle = templateLifecycle ?? throw new ArgumentNullException(nameof(templateLifecycle));
        _loggerFactory = loggerFactory;

        MainButtons =
        [
            new MainMenuButton(Resource.Maps, ShowMapsCommand, loggerFactory),
            new MainMenuButton(Resource.Setup, ShowSetupCommand, loggerFactory),
            new MainMenuButton("Resume Harvest", ResumeHarvestCommand, loggerFactory),
        ];
    }

    public IReadOnlyList<MainMenuButton> MainButtons { get; }

    /// <summary>
    /// The buttons of the enabled plugins' main menu services, gathered each time the menu appears.
    /// </summary>
    public ObservableCollection<MainMenuButton> PluginButtons { get; } = [];

    public override async Task OnAppeared(MainMenuMessage message)
    {
        await base.OnAppeared(message);
        ViewContextHub.ChangeViewContext(this, MirusViewContext.MainMenu);

        var buttons = new List<MainMenuButton>();
        foreach (var provider in _pluginAccessor.Plugins.MainMenuButtonServices.EnabledServiceInterfaces)
        {
            await provider.OnLoad(this);
            buttons.AddRange(provider.Buttons);
        }

        PluginButtons.Clear();
        foreach (var button in buttons.OrderBy(b => b.SortOrder))
        {
            PluginButtons.Add(button);
        }
    }

    [RelayCommand]
    private Task ShowMaps() => new MapsMessage().Show();

    [RelayCommand]
    private Task ShowSetup() => new Setup.SetupScreenMessage(Setup.SetupScreens.Devices).Show();

    /// <summary>
    /// Resumes the active map's last harvest through the harvest enable screen; the restarter tells
    /// the user why when it cannot.
    /// </summary>
    [RelayCommand]
    private Task ResumeHarvest() =>
        new HarvestRestarter(_pluginAccessor, _templateLifecycle, _loggerFactory.CreateLogger<HarvestRestarter>())
            .TryResumeHarvest(_pluginAccessor.Plugins.NavigationServices.NavigationOrder, _mapStorageAccess.IsLoaded ? _mapStorageAccess.Storage : null!);
}

/// <summary>
/// Shows the main menu.
/// </summary>
public class MainMenuMessage : ScreenChangeMessage<MainMenuViewModel>
{
    public MainMenuMessage() : base(MirusViewContext.MainMenu)
    {
        Type = ScreenRequestType.Screen;
    }

    protected override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await ViewModel!.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }
}
