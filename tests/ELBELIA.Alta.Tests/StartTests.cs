/*
 * Runs the Alta application in-process through AltaHost, which builds the host as Program.Main
 * does, and checks start-up, screen resolution, menu navigation, sync authorization and the
 * single-instance lock. Most tests first register and activate a 4x4 map with ActivateNewMap,
 * because the screens and the licensing flow read the active map. The resolution test also
 * activates a harvest navigator and a note taking navigator before it resolves any screen. The
 * restart test disposes one host before building the next, so the second host can only learn the
 * active map from what the first one saved.
 */
using System.Net;
using DorneBex.DataSync.CloudSync;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.NoteTaking;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.ViewModels.Licensing;
using ELBELIA.Alta.ViewModels.Maps;
using DorneBex.Mvvm;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ELBELIA.Alta.Tests;

public class StartTests
{
    /// <summary>
    /// Left out: the heat map's legend and settings take the trait they show and a firmware
    /// installer screen is made for each installer the setup screen lists (their owners make them);
    /// the firmware setup screen needs an enabled device (see the plugin test); the others build
    /// WPF values (colours, the ten key window, window placement) as they are made.
    /// </summary>
    private static readonly string[] NotResolvedHere =
    [
        "HeatMapLegendViewModel", "HeatMapSpatialSettingsViewModel", "FirmwareInstallerViewModel", "FirmwareSetupViewModel",
        "NoteTakingTraitRowHeaderViewModel", "NoteTakingTraitValueViewModel", "CustomTraitColorsSettingsViewModel", "HarvestViewModel",
    ];

    [Fact]
    public async Task EveryScreenViewModelOfTheCoreResolvesDuringAHarvest()
    {
        using var host = new AltaHost();
        await host.ActivateNewMap("Field");
        // The harvest order and start plot (1, 1) match the navigator built below, which covers
        // the 4x4 field made by ActivateNewMap.
        var navigation = new NavigationData("test", NavigationOrder.Harvest, 1, new PlotPosition(1, 1), NavigationPattern.Serpentine, NavigationDirection.Up, NavigationDirection.Right, false);
        await host.Services.GetRequiredService<INavigatorActivator>().ActivateNavigator(null!, navigation,
            new Navigator(host.Services.GetRequiredService<INavigationSoundPlayer>(), new MapSize(4, 4), NavigationPattern.Serpentine, 1, NavigationOrder.Harvest,
                new PlotPosition(1, 1), new PlotPosition(1, 1), new PlotPosition(1, 1), NavigationDirection.Up, NavigationDirection.Right));
        // InlineDispatcher runs every dispatched action at once on the calling thread, so the
        // navigator needs no UI thread.
        await host.Services.GetRequiredService<INoteTakingNavigatorActivator>().ActivateNavigator(new NoteTakingNavigator(new InlineDispatcher()));

        // This collection only lists the service types the core registers; every instance is
        // resolved from host.Services, which also holds the test's replacements.
        var screens = new ServiceCollection();
        CoreComposition.Compose(screens);
        // A successful resolution yields null and a failure yields "Name: message", and OfType
        // drops the nulls. Every failing screen is therefore reported together, instead of the
        // test stopping at the first throw.
        var failures = screens.Where(s => typeof(IViewModel).IsAssignableFrom(s.ServiceType) && !NotResolvedHere.Contains(s.ServiceType.Name))
            .Select(s => { try { host.Services.GetRequiredService(s.ServiceType); return null; } catch (Exception e) { return $"{s.ServiceType.Name}: {e.Message}"; } })
            .OfType<string>().ToList();

        Assert.Empty(failures);
        // Resolving every screen must leave the map activated above in place.
        Assert.Equal("Field", host.Services.GetRequiredService<IMapStorageAccess>().MapContext!.Name);
    }

    [Fact]
    public async Task TheMapActiveAtTheLastExitIsActiveAgainAfterTheNextStart()
    {
        MapProjectIdentifier map;
        // Disposing this host before the next one is built means the second host finds the map
        // only through the settings the first one saved.
        using (var last = new AltaHost())
            map = await last.ActivateNewMap("South");

        // A new start reads the saved settings anew; the WPF views' registerers are left out, as the
        // plugins loaded at start run every registerer.
        using var host = new AltaHost(services => services.RemoveAll<IViewRegisterer>());
        // StartAsync runs the start-up steps, including plugin loading; the finally block below
        // stops the host even when an assertion throws.
        await host.Host.StartAsync();
        try
        {
            // When no map is active, MapAccess is null, active is null and the identifier check
            // fails.
            var active = host.Services.GetRequiredService<IMapProjectManager>().MapAccess?.MapContext;
            Assert.Equal(map, active?.Identifier);
            // ActivateNewMap activates with SubMapIdentifier.None, and the restart must not invent
            // a sub map.
            Assert.Null(active!.SubMapContext);
        }
        finally
        {
            await host.Host.StopAsync();
        }
    }
}

public class NavigationTests
{
    [Fact]
    public async Task StartShowsTheMainMenuAndTheLicensingFlowSendsAStartWithoutALicenceToTheAccountScreen()
    {
        using var host = new AltaHost();

        // With no licence, Load leaves the account screen current while the main menu message
        // stays at the bottom of the stack.
        await host.Shell.Load();

        Assert.IsType<AccountDetailsViewModel>(host.CurrentViewModel);
        Assert.IsType<MainMenuMessage>(host.Shell.Stack[0]);
    }

    [Fact]
    public async Task MainMenuOpensMapsAndTheHarvestEnableScreenRefusesAHarvestWithoutALicence()
    {
        using var host = new AltaHost();
        await host.ActivateNewMap("North");
        // The shell's home command brings back the main menu that Load put at the base of the
        // stack.
        await host.Shell.ShowHomeCommand.ExecuteAsync(null);
        var menu = Assert.IsType<MainMenuViewModel>(host.CurrentViewModel);

        await menu.ShowMapsCommand.ExecuteAsync(null);
        Assert.IsType<MapsViewModel>(host.CurrentViewModel);

        // The harvest of a note taking session, as the resume of one hands it to the enable screen.
        var navigation = new NavigationData("rows", NavigationOrder.NoteTaking, 1, new PlotPosition(1, 1), NavigationPattern.Serpentine, NavigationDirection.Up, NavigationDirection.Right, false);
        // The navigation service provider is a StandIn with no handlers, so each of its members
        // returns a default value.
        var enable = new HarvestEnableMessage(new HarvestSetupPayload(null, StandIn.Create<INavigationServiceProvider>([]), navigation));
        HarvestEnableViewModel? enabling = null;
        // The callback captures the view model once the message is shown, which proves the enable
        // screen was created.
        enable.AfterShown(m => enabling = ((HarvestEnableMessage)m).ViewModel);
        await enable.Show();

        // The enable screen was built, but the maps screen stays current, a licence notification
        // is posted and no navigator starts.
        Assert.NotNull(enabling);
        Assert.IsType<MapsViewModel>(host.CurrentViewModel);
        // HasNotification polls up to 100 times at 50 ms, about five seconds, because the
        // notification may be posted without being awaited.
        Assert.True(await host.HasNotification(ELBELIA.Alta.Properties.Resource.LicenseRequired_LicenseMessage_Caption));
        Assert.False(host.Services.GetRequiredService<INavigatorActivator>().IsNavigatorActive);

        // Resuming from the menu needs a navigation service, which no plugin here gives.
        await menu.ResumeHarvestCommand.ExecuteAsync(null);
        Assert.True(await host.HasNotification(ELBELIA.Alta.Properties.Resource.MainMenuViewModel_ShowUnableToResumeHarvestMessage_Unable_to_resume_));
    }
}

public class SyncTokenTests
{
    [Fact]
    public async Task AnUnauthorizedSyncRequestMarksTheLicenceTokenStale()
    {
        var marked = 0;
        // Each handler is keyed by member name; the getter of a property appears under its "get_"
        // name.
        var licenceManager = StandIn.Create<ILicenseAssignmentManager>(new() { ["MarkLicenseTokenAsStale"] = _ => marked++ });
        var accounts = StandIn.Create<IAccountManager>(new() { ["get_PrimaryLicenseManager"] = _ => licenceManager });
        var tokens = StandIn.Create<DorneBex.Licensing.Services.Interfaces.IAuthorizationTokenProvider>(new() { ["GetLicensedToken"] = _ => Task.FromResult("licensed-token") });
        var provider = new DataSyncAuthorizationTokenProvider(tokens, StandIn.Create<ISettings>([]), accounts);
        // The authorization handler wraps UnauthorizedBackend as its inner handler, so the request
        // never leaves the process.
        using var client = new HttpClient(new ProjectAuthorizationDelegatingHandler("project-1", provider, new UnauthorizedBackend()));

        var response = await client.GetAsync("http://127.0.0.1/tables/plots");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        // A single 401 response must mark the token stale exactly once.
        Assert.Equal(1, marked);
    }

    // The sync backend answering every request with 401.
    private sealed class UnauthorizedBackend : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized));
    }
}

public class SingleInstanceTests
{
    [Fact]
    public void ASecondStartEndsWhileTheFirstHoldsTheSingleInstanceLock()
    {
        // held tells the test the first thread owns the lock, and release lets that thread finish.
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        var first = new Thread(() =>
        {
            Assert.True(AltaInstanceManager.LockSingleInstance());
            held.Set();
            release.Wait();
        });
        first.Start();
        // Main must not start until the lock is held, or it would take the lock itself.
        held.Wait();
        try
        {
            // Were the lock free, Main would go on to start the WPF application, which cannot run here.
            Assert.True(Task.Run(() => Program.Main([])).Wait(TimeSpan.FromSeconds(30)));
            // The lock is still held by the first thread after Main returns.
            Assert.False(AltaInstanceManager.LockSingleInstance());
        }
        finally
        {
            // The first thread is released and joined before the using statements dispose the
            // events it waits on.
            release.Set();
            first.Join();
        }
    }
}
