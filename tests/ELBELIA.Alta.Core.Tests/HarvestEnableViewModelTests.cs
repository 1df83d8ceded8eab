/*
 * Calls HarvestEnableViewModel's non-public SetupCollection through reflection and records the
 * order in which the active plot collector and the enabled collection-aware services are set up
 * for collect. The plugin graph is a chain of StandIn objects: the accessor returns the plugins
 * facade, which returns the collector facade and the service registry, and those return one
 * collector and one service. Every other constructor dependency is created with no handlers.
 */
using System.Reflection;
using DorneBex.Mvvm;
using ELBELIA.Alta.Licensing;
using ELBELIA.Alta.Logging;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.NoteTaking;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Alta.Core.Tests;

public class HarvestEnableViewModelTests
{
    [Fact]
    public async Task CollectionSetupRunsForAnActiveCollectorThatIsNotScripted()
    {
        var setUp = new List<string>();
        // Each SetupForCollect handler appends its own tag to setUp, so the list shows both which
        // objects were set up and in what order.
        var collector = StandIn.Create<IPlotCollector>(new() { ["SetupForCollect"] = _ => { setUp.Add("collector"); return Task.CompletedTask; } });
        var service = StandIn.Create<ICollectionAware>(new() { ["SetupForCollect"] = _ => { setUp.Add("service"); return Task.CompletedTask; } });
        var collectors = StandIn.Create<IPlotCollectorPluginFacade>(new() { ["get_ActivePlotCollectorInterface"] = _ => collector });
        var services = StandIn.Create<IPluginRegistryServiceFacade<ICollectionAware>>(new() { ["get_EnabledServiceInterfaces"] = _ => new List<ICollectionAware> { service } });
        var plugins = StandIn.Create<IPluginsFacade>(new() { ["get_PlotCollectors"] = _ => collectors, ["get_CollectionAwareServices"] = _ => services });
        var viewModel = new HarvestEnableViewModel(StandIn.Create<IPluginAccessor>(new() { ["get_Plugins"] = _ => plugins }),
            StandIn.Create<IMapStorageAccess>([]), StandIn.Create<ISystemStorage>([]), StandIn.Create<INavigatorActivator>([]),
            StandIn.Create<INoteTakingNavigatorActivator>([]), StandIn.Create<ITemplateContext>([]), StandIn.Create<IBackupLog>([]),
            StandIn.Create<IApplicationServiceProvider>([]), StandIn.Create<ILicenseChecker>([]), StandIn.Create<IAsyncDispatcher>([]),
            NullLogger<HarvestEnableViewModel>.Instance);

        // SetupCollection is found by name with non-public instance binding, so a rename makes
        // GetMethod return null and Invoke throws; the returned Task is awaited so an exception
        // inside it fails the test.
        await (Task)typeof(HarvestEnableViewModel).GetMethod("SetupCollection", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(viewModel, null)!;

        // The collector must be set up before the service.
        Assert.Equal(["collector", "service"], setUp);
    }
}
