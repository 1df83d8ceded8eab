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
        factory.Register<ELBELIA.Alta.ViewModels.Setup.SetupScreenViewModel, ELBELIA.Alta.Views.Setup.SetupScreenView>(() => new ELBELIA.Alta.Views.Setup.SetupScreenView());
        factory.Register<ELBELIA.Alta.ViewModels.Setup.LowDiskSpaceSettingsViewModel, ELBELIA.Alta.Views.Setup.LowDiskSpaceSettingsView>(() => new ELBELIA.Alta.Views.Setup.LowDiskSpaceSettingsView());
        factory.Register<ELBELIA.Alta.ViewModels.HarvestViewModel, ELBELIA.Alta.Views.Harvest.HarvestView>(() => new ELBELIA.Alta.Views.Harvest.HarvestView());
        factory.Register<ELBELIA.Alta.ViewModels.HarvestEnableViewModel, ELBELIA.Alta.Views.Harvest.HarvestEnableView>(() => new ELBELIA.Alta.Views.Harvest.HarvestEnableView());
        factory.Register<ELBELIA.Alta.ViewModels.QuadScreenViewModel, ELBELIA.Alta.Views.Harvest.QuadScreenView>(() => new ELBELIA.Alta.Views.Harvest.QuadScreenView());
        factory.Register<ELBELIA.Alta.ViewModels.PlotSelectorViewModel, ELBELIA.Alta.Views.Harvest.PlotSelectorView>(() => new ELBELIA.Alta.Views.Harvest.PlotSelectorView());
        factory.Register<ELBELIA.Alta.ViewModels.IdentifierSelectionViewModel, ELBELIA.Alta.Views.Harvest.IdentifierSelectionView>(() => new ELBELIA.Alta.Views.Harvest.IdentifierSelectionView());
        factory.Register<ELBELIA.Alta.ViewModels.TraitSelectionViewModel, ELBELIA.Alta.Views.Harvest.TraitSelectionView>(() => new ELBELIA.Alta.Views.Harvest.TraitSelectionView());
        factory.Register<ELBELIA.Alta.ViewModels.Maps.MapsViewModel, ELBELIA.Alta.Views.Maps.MapsView>(() => new ELBELIA.Alta.Views.Maps.MapsView());
        factory.Register<ELBELIA.Alta.ViewModels.Maps.NewMapViewModel, ELBELIA.Alta.Views.Maps.NewMapView>(() => new ELBELIA.Alta.Views.Maps.NewMapView());
        factory.Register<ELBELIA.Alta.ViewModels.Maps.NewMapSelectionViewModel, ELBELIA.Alta.Views.Maps.NewMapSelectionView>(() => new ELBELIA.Alta.Views.Maps.NewMapSelectionView());
        factory.Register<ELBELIA.Alta.ViewModels.Maps.NewMapCreateViewModel, ELBELIA.Alta.Views.Maps.NewMapCreateView>(() => new ELBELIA.Alta.Views.Maps.NewMapCreateView());
        factory.Register<ELBELIA.Alta.ViewModels.Maps.NewMapFourRowViewModel, ELBELIA.Alta.Views.Maps.NewMapFourRowView>(() => new ELBELIA.Alta.Views.Maps.NewMapFourRowView());
        factory.Register<ELBELIA.Alta.ViewModels.Maps.NewMapRangeRowViewModel, ELBELIA.Alta.Views.Maps.NewMapRangeRowView>(() => new ELBELIA.Alta.Views.Maps.NewMapRangeRowView());
        factory.Register<ELBELIA.Alta.ViewModels.Maps.NewMapStandardPlotIdViewModel, ELBELIA.Alta.Views.Maps.NewMapStandardPlotIdView>(() => new ELBELIA.Alta.Views.Maps.NewMapStandardPlotIdView());
        factory.Register<ELBELIA.Alta.ViewModels.Maps.NewMapSubmapViewModel, ELBELIA.Alta.Views.Maps.NewMapSubmapView>(() => new ELBELIA.Alta.Views.Maps.NewMapSubmapView());
        factory.Register<ELBELIA.Alta.ViewModels.Maps.NewSubMapParentSelectionViewModel, ELBELIA.Alta.Views.Maps.NewSubMapParentSelectionView>(() => new ELBELIA.Alta.Views.Maps.NewSubMapParentSelectionView());
        factory.Register<ELBELIA.Alta.ViewModels.Maps.CopyMapViewModel, ELBELIA.Alta.Views.Maps.CopyMapView>(() => new ELBELIA.Alta.Views.Maps.CopyMapView());
        factory.Register<ELBELIA.Alta.ViewModels.Maps.ImportMapViewModel, ELBELIA.Alta.Views.Maps.ImportMapView>(() => new ELBELIA.Alta.Views.Maps.ImportMapView());
        factory.Register<ELBELIA.Alta.ViewModels.Maps.ExportMapViewModel, ELBELIA.Alta.Views.Maps.ExportMapView>(() => new ELBELIA.Alta.Views.Maps.ExportMapView());
        factory.Register<ELBELIA.Alta.ViewModels.Maps.ExportOptionsViewModel, ELBELIA.Alta.Views.Maps.ExportOptionsView>(() => new ELBELIA.Alta.Views.Maps.ExportOptionsView());
        factory.Register<ELBELIA.Alta.ViewModels.Maps.MapTraitEditorViewModel, ELBELIA.Alta.Views.Maps.MapTraitEditorView>(() => new ELBELIA.Alta.Views.Maps.MapTraitEditorView());
        factory.Register<ELBELIA.Alta.ViewModels.Spatial.SpatialScreenViewModel, ELBELIA.Alta.Views.Spatial.SpatialScreenView>(() => new ELBELIA.Alta.Views.Spatial.SpatialScreenView());
        factory.Register<ELBELIA.Alta.ViewModels.NoteTaking.NoteTakingScreenViewModel, ELBELIA.Alta.Views.NoteTaking.NoteTakingScreenView>(() => new ELBELIA.Alta.Views.NoteTaking.NoteTakingScreenView());
        factory.Register<ELBELIA.Alta.ViewModels.CalibratorViewModel, ELBELIA.Alta.Views.Setup.CalibratorView>(() => new ELBELIA.Alta.Views.Setup.CalibratorView());
        factory.Register<ELBELIA.Alta.ViewModels.MoistureCurveEditViewModel, ELBELIA.Alta.Views.Setup.MoistureCurveEditView>(() => new ELBELIA.Alta.Views.Setup.MoistureCurveEditView());
        factory.Register<ELBELIA.Alta.ViewModels.Licensing.TrialActivationViewModel, ELBELIA.Alta.Views.Licensing.TrialActivationView>(() => new ELBELIA.Alta.Views.Licensing.TrialActivationView());
        factory.Register<ELBELIA.Alta.ViewModels.FirmwareUpdatingViewModel, ELBELIA.Alta.Views.Setup.FirmwareUpdatingView>(() => new ELBELIA.Alta.Views.Setup.FirmwareUpdatingView());
        factory.Register<ELBELIA.Alta.ViewModels.NoteTaking.NoteTakingSettingsViewModel, ELBELIA.Alta.Views.NoteTaking.NoteTakingSettingsView>(() => new ELBELIA.Alta.Views.NoteTaking.NoteTakingSettingsView());
        factory.Register<ELBELIA.Alta.ViewModels.SpatialAttributeSelectorViewModel, ELBELIA.Alta.Views.Spatial.SpatialAttributeSelectorView>(() => new ELBELIA.Alta.Views.Spatial.SpatialAttributeSelectorView());
    }
}
