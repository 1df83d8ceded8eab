/*
 * Registers the plugin's eight view models with the dependency injection container as transient
 * services, so each resolution builds a new instance. Compose must run on the collection before
 * the provider that resolves them is built.
 */
using ELBELIA.Devices.HSeriesGG.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.Devices.HSeriesGG;

public static class HSeriesGGPluginCompositionRoot
{
    public static void Compose(IServiceCollection serviceCollection)
    {
        serviceCollection
            .AddTransient<CalibrationSelectorViewModel>()
            .AddTransient<ActuatorControlsViewModel>()
            .AddTransient<ChamberCalibrationCycleViewModel>()
            .AddTransient<CycleDataQuadViewModel>()
            .AddTransient<DebugStreamingDiagnosticViewModel>()
            .AddTransient<EcuEmulatorViewModel>()
            .AddTransient<RealTimeWeightDataViewModel>()
            .AddTransient<ReferenceValueEntryViewModel>();
    }
}
