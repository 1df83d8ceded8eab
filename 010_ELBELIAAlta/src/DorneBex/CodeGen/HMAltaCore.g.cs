#pragma warning disable
#nullable enable
#pragma warning disable
namespace DorneBex.CodeGen;

public sealed class HMAltaCoreViewRegisterer : DorneBex.Mvvm.IViewRegisterer
{
    public void RegisterViews(DorneBex.Mvvm.IViewFactory factory)
    {
        factory.Register<ELBELIA.Alta.ViewModels.HarvestSetup.NoteTakingSetupViewModel, ELBELIA.Alta.Views.HarvestSetup.NoteTakingSetupView>(() => new ELBELIA.Alta.Views.HarvestSetup.NoteTakingSetupView());
        factory.Register<ELBELIA.Alta.ViewModels.HarvestSetup.CollectionModeSelectorViewModel, ELBELIA.Alta.Views.HarvestSetup.CollectionModeSelector>(() => new ELBELIA.Alta.Views.HarvestSetup.CollectionModeSelector());
        factory.Register<ELBELIA.Alta.ViewModels.MoistureCurveListViewModel, ELBELIA.Alta.Views.HarvestSetup.MoistureCurveSelector>(() => new ELBELIA.Alta.Views.HarvestSetup.MoistureCurveSelector());
        factory.Register<ELBELIA.Alta.ViewModels.HarvestSetup.WeightTypeSelectorViewModel, ELBELIA.Alta.Views.HarvestSetup.WeightTypeSelector>(() => new ELBELIA.Alta.Views.HarvestSetup.WeightTypeSelector());
        factory.Register<ELBELIA.Alta.ViewModels.HarvestSetup.TraitHarvestSetupViewModel, ELBELIA.Alta.Views.HarvestSetup.TraitHarvestSetup>(() => new ELBELIA.Alta.Views.HarvestSetup.TraitHarvestSetup());
        factory.Register<ELBELIA.Alta.ViewModels.SimpleNoteViewModel, ELBELIA.Alta.Views.SimpleNoteView>(() => new ELBELIA.Alta.Views.SimpleNoteView());
        factory.Register<ELBELIA.Alta.ViewModels.Licensing.SelectLicenseViewModel, ELBELIA.Alta.Views.Licensing.SelectLicense>(() => new ELBELIA.Alta.Views.Licensing.SelectLicense());
        factory.Register<ELBELIA.Alta.ViewModels.Licensing.SelectDeviceViewModel, ELBELIA.Alta.Views.Licensing.SelectDevice>(() => new ELBELIA.Alta.Views.Licensing.SelectDevice());
        factory.Register<ELBELIA.Alta.ViewModels.Licensing.AccountDetailsViewModel, ELBELIA.Alta.Views.Licensing.AccountDetails>(() => new ELBELIA.Alta.Views.Licensing.AccountDetails());
        factory.Register<ELBELIA.Alta.ViewModels.Maps.MapListViewModel, ELBELIA.Alta.Views.MapsListView>(() => new ELBELIA.Alta.Views.MapsListView());
        factory.Register<ELBELIA.Alta.ViewModels.Maps.MapSelectionViewModel, ELBELIA.Alta.Views.MapSelectionView>(() => new ELBELIA.Alta.Views.MapSelectionView());
        factory.Register<ELBELIA.Alta.Spatial.ISpatialLegendViewModel, ELBELIA.Alta.Views.Legends.SpatialLegendView>(() => new ELBELIA.Alta.Views.Legends.SpatialLegendView());
        factory.Register<ELBELIA.Alta.Spatial.HeatMapLegendViewModel, ELBELIA.Alta.Views.Legends.HeatMapLegendView>(() => new ELBELIA.Alta.Views.Legends.HeatMapLegendView());
        factory.Register<ELBELIA.Alta.Spatial.DefaultSpatialLegendViewModel, ELBELIA.Alta.Views.Legends.DefaultSpatialLegendView>(() => new ELBELIA.Alta.Views.Legends.DefaultSpatialLegendView());
        factory.Register<ELBELIA.Alta.Spatial.ISpatialSettingsViewModel, ELBELIA.Alta.Views.SpatialSettingsView>(() => new ELBELIA.Alta.Views.SpatialSettingsView());
        factory.Register<ELBELIA.Alta.ViewModels.LightboxLaunchViewModel, ELBELIA.Alta.Views.Controls.ToolboxLaunchButton>(() => new ELBELIA.Alta.Views.Controls.ToolboxLaunchButton());
        factory.Register<ELBELIA.Alta.ViewModels.Setup.SettingPropertyGroupViewModel, ELBELIA.Alta.Views.Setup.SettingPropertyGroupView>(() => new ELBELIA.Alta.Views.Setup.SettingPropertyGroupView());
        factory.Register<ELBELIA.Alta.ViewModels.Setup.InfoPropertyGroupViewModel, ELBELIA.Alta.Views.Setup.InfoPropertyGroupView>(() => new ELBELIA.Alta.Views.Setup.InfoPropertyGroupView());
        factory.Register<ELBELIA.Alta.ViewModels.Setup.SetupDescriptionViewModel, ELBELIA.Alta.Views.Setup.SetupDescriptionView>(() => new ELBELIA.Alta.Views.Setup.SetupDescriptionView());
        factory.Register<ELBELIA.Alta.ViewModels.FirmwareSetupViewModel, ELBELIA.Alta.Views.Setup.FirmwareUpdateSetupScreen>(() => new ELBELIA.Alta.Views.Setup.FirmwareUpdateSetupScreen());
        factory.Register<ELBELIA.Alta.ViewModels.Setup.MoistureCurveSetupScreenViewModel, ELBELIA.Alta.Views.Setup.MoistureCurveSetupScreen>(() => new ELBELIA.Alta.Views.Setup.MoistureCurveSetupScreen());
        factory.Register<ELBELIA.Alta.ViewModels.Setup.SettingsProviderViewModel, ELBELIA.Alta.Views.Setup.SettingsProviderSetupView>(() => new ELBELIA.Alta.Views.Setup.SettingsProviderSetupView());
        factory.Register<ELBELIA.Alta.ViewModels.Setup.DeviceSettingViewModel, ELBELIA.Alta.Views.Setup.SettingView>(() => new ELBELIA.Alta.Views.Setup.SettingView());
    }
}
