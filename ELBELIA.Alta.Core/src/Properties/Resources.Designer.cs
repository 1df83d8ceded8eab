namespace ELBELIA.Alta.Properties {
    public partial class Resource {

        public static string CsvMapImportViewModel_AnalyzeExtraction_Ignoring_CSV_Column_Data {
            get {
                return ResourceManager.GetString("CsvMapImportViewModel_AnalyzeExtraction_Ignoring_CSV_Column_Data", resourceCulture);
            }
        }
        
        public static string CsvMapImportViewModel_AnalyzeExtraction_The_CSV_data_contains_duplicate_column_names__This_is_currently_not_supported__Please_remove_duplicate_column_s___0__and_try_again_ {
            get {
                return ResourceManager.GetString("CsvMapImportViewModel_AnalyzeExtraction_The_CSV_data_contains_duplicate_column_names__This_is_currently_not_supported__Please_remove_duplicate_column_s___0__and_try_again_", resourceCulture);
            }
        }

        public static string CSVSaveFileDialogFilter {
            get {
                return ResourceManager.GetString("CSVSaveFileDialogFilter", resourceCulture);
            }
        }

        public static string CsvWriter_Initialize_The_parent_directory_does_not_exist_or_the_provided_filepath_was_empty {
            get {
                return ResourceManager.GetString("CsvWriter_Initialize_The_parent_directory_does_not_exist_or_the_provided_filepath_was_empty", resourceCulture);
            }
        }

        public static string CurrentInstalledVersions {
            get {
                return ResourceManager.GetString("CurrentInstalledVersions", resourceCulture);
            }
        }

        public static string CurrentTraits {
            get {
                return ResourceManager.GetString("CurrentTraits", resourceCulture);
            }
        }

        public static string CustomerSupportContactText {
            get {
                return ResourceManager.GetString("CustomerSupportContactText", resourceCulture);
            }
        }

        public static string Cycle {
            get {
                return ResourceManager.GetString("Cycle", resourceCulture);
            }
        }

        public static string Cycle_Settings {
            get {
                return ResourceManager.GetString("Cycle_Settings", resourceCulture);
            }
        }

        public static string Cycle_unique_samples_with_known_constituent_values__It_is_strongly_recommended_to_run_at_least_20_samples_to_ensure_data_integrity_ {
            get {
                return ResourceManager.GetString("Cycle_unique_samples_with_known_constituent_values__It_is_strongly_recommended_to_run_at_least_20_samples_to_ensure_data_integrity_", resourceCulture);
            }
        }

        public static string CycleButtonStateMachine_OnCycleStarted_Cycle_Queued {
            get {
                return ResourceManager.GetString("CycleButtonStateMachine_OnCycleStarted_Cycle_Queued", resourceCulture);
            }
        }

        public static string CycleButtonStateMachine_OnCycleStarted_Cycling {
            get {
                return ResourceManager.GetString("CycleButtonStateMachine_OnCycleStarted_Cycling", resourceCulture);
            }
        }
        
        public static string CycleButtonStateMachine_OnStartBtnClick_Enabling_Collection {
            get {
                return ResourceManager.GetString("CycleButtonStateMachine_OnStartBtnClick_Enabling_Collection", resourceCulture);
            }
        }
        
        public static string CycleButtonStateMachine_OnStartBtnClick_Failed_to_start_Collection {
            get {
                return ResourceManager.GetString("CycleButtonStateMachine_OnStartBtnClick_Failed_to_start_Collection", resourceCulture);
            }
        }
        
        public static string CycleButtonStateMachine_StartCountdown_Cycle_Requested {
            get {
                return ResourceManager.GetString("CycleButtonStateMachine_StartCountdown_Cycle_Requested", resourceCulture);
            }
        }
        
        public static string CycleData {
            get {
                return ResourceManager.GetString("CycleData", resourceCulture);
            }
        }
        
        public static string CycleDataQuadViewModel_OnCollectionModeChange_Awaiting_Trip {
            get {
                return ResourceManager.GetString("CycleDataQuadViewModel_OnCollectionModeChange_Awaiting_Trip", resourceCulture);
            }
        }
        
        public static string CycleDataQuadViewModel_OnCycleCompleted_Cycle__0__completed {
            get {
                return ResourceManager.GetString("CycleDataQuadViewModel_OnCycleCompleted_Cycle__0__completed", resourceCulture);
            }
        }
        
        public static string CycleDataQuadViewModel_OnCycleCompleted_Left_Cycle__0__completed {
            get {
                return ResourceManager.GetString("CycleDataQuadViewModel_OnCycleCompleted_Left_Cycle__0__completed", resourceCulture);
            }
        }
        
        public static string CycleDataQuadViewModel_OnCycleCompleted_Right_Cycle__0__completed {
            get {
                return ResourceManager.GetString("CycleDataQuadViewModel_OnCycleCompleted_Right_Cycle__0__completed", resourceCulture);
            }
        }
        
        public static string CycleDataQuadViewModel_OnCycleStarted_Cycle__0__Started {
            get {
                return ResourceManager.GetString("CycleDataQuadViewModel_OnCycleStarted_Cycle__0__Started", resourceCulture);
            }
        }
        
        public static string CycleDataQuadViewModel_OnCycleStarted_Flush_started {
            get {
                return ResourceManager.GetString("CycleDataQuadViewModel_OnCycleStarted_Flush_started", resourceCulture);
            }
        }
        
        public static string CycleDataQuadViewModel_OnCycleStarted_Left_Cycle__0__Started {
            get {
                return ResourceManager.GetString("CycleDataQuadViewModel_OnCycleStarted_Left_Cycle__0__Started", resourceCulture);
            }
        }
        
        public static string CycleDataQuadViewModel_OnCycleStarted_Left_Flush_Started {
            get {
                return ResourceManager.GetString("CycleDataQuadViewModel_OnCycleStarted_Left_Flush_Started", resourceCulture);
            }
        }
        
        public static string CycleDataQuadViewModel_OnCycleStarted_Right_Cycle__0__Started {
            get {
                return ResourceManager.GetString("CycleDataQuadViewModel_OnCycleStarted_Right_Cycle__0__Started", resourceCulture);
            }
        }
        
        public static string CycleDataQuadViewModel_OnCycleStarted_Right_Flush_started {
            get {
                return ResourceManager.GetString("CycleDataQuadViewModel_OnCycleStarted_Right_Flush_started", resourceCulture);
            }
        }
        
        public static string CycleDataQuadViewModel_OnPlotStarted_Plot_Started {
            get {
                return ResourceManager.GetString("CycleDataQuadViewModel_OnPlotStarted_Plot_Started", resourceCulture);
            }
        }
        
        public static string CycleDataQuadViewModel_Subscribe_Idle {
            get {
                return ResourceManager.GetString("CycleDataQuadViewModel_Subscribe_Idle", resourceCulture);
            }
        }
        
        public static string CycleInfo_FlushString__Flush_ {
            get {
                return ResourceManager.GetString("CycleInfo_FlushString__Flush_", resourceCulture);
            }
        }
        
        public static string CycleMode {
            get {
                return ResourceManager.GetString("CycleMode", resourceCulture);
            }
        }

        public static string CycleSettings {
            get {
                return ResourceManager.GetString("CycleSettings", resourceCulture);
            }
        }
        
        public static string Data_Sources {
            get {
                return ResourceManager.GetString("Data_Sources", resourceCulture);
            }
        }
        
        public static string DataOutputFolder {
            get {
                return ResourceManager.GetString("DataOutputFolder", resourceCulture);
            }
        }
        
        public static string DatasourceAggregator_OnPlotCompleted_Moisture_data_was_expected_but_was_not_received {
            get {
                return ResourceManager.GetString("DatasourceAggregator_OnPlotCompleted_Moisture_data_was_expected_but_was_not_received", resourceCulture);
            }
        }
        
        public static string DatasourceAggregator_OnPlotCompleted_Weight_data_was_expected_but_was_not_received {
            get {
                return ResourceManager.GetString("DatasourceAggregator_OnPlotCompleted_Weight_data_was_expected_but_was_not_received", resourceCulture);
            }
        }

        public static string DatasourceAggregator_OnPlotCompleted_TestWeight_data_was_expected_but_was_not_received {
            get {
                return ResourceManager.GetString("DatasourceAggregator_OnPlotCompleted_TestWeight_data_was_expected_but_was_not_received", resourceCulture);
            }
        }
        
        public static string DataSourceEqualsParam {
            get {
                return ResourceManager.GetString("DataSourceEqualsParam", resourceCulture);
            }
        }

        public static string DataTypeToDisplayNameConverter_Convert_Date {
            get {
                return ResourceManager.GetString("DataTypeToDisplayNameConverter_Convert_Date", resourceCulture);
            }
        }

        public static string DataTypeToDisplayNameConverter_Convert_Number {
            get {
                return ResourceManager.GetString("DataTypeToDisplayNameConverter_Convert_Number", resourceCulture);
            }
        }
        
        public static string DataTypeToDisplayNameConverter_Convert_Rating {
            get {
                return ResourceManager.GetString("DataTypeToDisplayNameConverter_Convert_Rating", resourceCulture);
            }
        }
        
        public static string DataTypeToDisplayNameConverter_Convert_Text {
            get {
                return ResourceManager.GetString("DataTypeToDisplayNameConverter_Convert_Text", resourceCulture);
            }
        }

        public static string Date {
            get {
                return ResourceManager.GetString("Date", resourceCulture);
            }
        }
        
        public static string DateTimeType {
            get {
                return ResourceManager.GetString("DateTimeType", resourceCulture);
            }
        }
        
        public static string DaysAgo {
            get {
                return ResourceManager.GetString("DaysAgo", resourceCulture);
            }
        }
        
        public static string Debug {
            get {
                return ResourceManager.GetString("Debug", resourceCulture);
            }
        }
        
        public static string DecimalSpatialSetting_PlotDepthDisplayName_Plot_Depth {
            get {
                return ResourceManager.GetString("DecimalSpatialSetting_PlotDepthDisplayName_Plot_Depth", resourceCulture);
            }
        }
        
        public static string DecimalSpatialSetting_Save__0__setting_has_errors_and_cannot_be_saved {
            get {
                return ResourceManager.GetString("DecimalSpatialSetting_Save__0__setting_has_errors_and_cannot_be_saved", resourceCulture);
            }
        }
        
        public static string DefaultSpatialLegendViewModel_CombineObservationDescription_Observation_Notes {
            get {
                return ResourceManager.GetString("DefaultSpatialLegendViewModel_CombineObservationDescription_Observation_Notes", resourceCulture);
            }
        }
        
        public static string DefaultSpatialLegendViewModel_FillerDataDescription_Filler_row {
            get {
                return ResourceManager.GetString("DefaultSpatialLegendViewModel_FillerDataDescription_Filler_row", resourceCulture);
            }
        }
        
        public static string DefaultSpatialLegendViewModel_GrainGageDataDescription_GrainGage_data {
            get {
                return ResourceManager.GetString("DefaultSpatialLegendViewModel_GrainGageDataDescription_GrainGage_data", resourceCulture);
            }
        }
        
        public static string DefaultSpatialLegendViewModel_OutsideSubmapDescription_Outside_submap {
            get {
                return ResourceManager.GetString("DefaultSpatialLegendViewModel_OutsideSubmapDescription_Outside_submap", resourceCulture);
            }
        }
        
        public static string DefaultSpatialLegendViewModel_QuickNotesDescription_Quick_Notes {
            get {
                return ResourceManager.GetString("DefaultSpatialLegendViewModel_QuickNotesDescription_Quick_Notes", resourceCulture);
            }
        }
        
        public static string DefaultValue {
            get {
                return ResourceManager.GetString("DefaultValue", resourceCulture);
            }
        }
        
        public static string DefaultValueColon {
            get {
                return ResourceManager.GetString("DefaultValueColon", resourceCulture);
            }
        }
        
        public static string DefaultValueEqualsParam {
            get {
                return ResourceManager.GetString("DefaultValueEqualsParam", resourceCulture);
            }
        }
        
        public static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        public static string Delete_Local_Copy {
            get {
                return ResourceManager.GetString("Delete_Local_Copy", resourceCulture);
            }
        }
        
        public static string DeleteFromCloud {
            get {
                return ResourceManager.GetString("DeleteFromCloud", resourceCulture);
            }
        }
        
        public static string Deleting_map {
            get {
                return ResourceManager.GetString("Deleting_map", resourceCulture);
            }
        }
        
        public static string Description {
            get {
                return ResourceManager.GetString("Description", resourceCulture);
            }
        }
        
        public static string DescriptionColon {
            get {
                return ResourceManager.GetString("DescriptionColon", resourceCulture);
            }
        }
        
        public static string DescriptionEqualsParam {
            get {
                return ResourceManager.GetString("DescriptionEqualsParam", resourceCulture);
            }
        }
        
        public static string DescriptionLengthError {
            get {
                return ResourceManager.GetString("DescriptionLengthError", resourceCulture);
            }
        }
        
        public static string Device_connection_error {
            get {
                return ResourceManager.GetString("Device_connection_error", resourceCulture);
            }
        }

        public static string DeviceDisconnected {
            get {
                return ResourceManager.GetString("DeviceDisconnected", resourceCulture);
            }
        }

        public static string DeviceDisconnectedCaption {
            get {
                return ResourceManager.GetString("DeviceDisconnectedCaption", resourceCulture);
            }
        }

        public static string DeviceDoesNotSupportHarvest {
            get {
                return ResourceManager.GetString("DeviceDoesNotSupportHarvest", resourceCulture);
            }
        }

        public static string DeviceHalted {
            get {
                return ResourceManager.GetString("DeviceHalted", resourceCulture);
            }
        }
        
        public static string DeviceIsCycling {
            get {
                return ResourceManager.GetString("DeviceIsCycling", resourceCulture);
            }
        }
        
        public static string DeviceLimitReachedMessage {
            get {
                return ResourceManager.GetString("DeviceLimitReachedMessage", resourceCulture);
            }
        }
        
        public static string Devices {
            get {
                return ResourceManager.GetString("Devices", resourceCulture);
            }
        }
        
        public static string DeviceViewModel_Enable_Device_connection_error {
            get {
                return ResourceManager.GetString("DeviceViewModel_Enable_Device_connection_error", resourceCulture);
            }
        }
        
        public static string DeviceViewModel_Enable_Retry {
            get {
                return ResourceManager.GetString("DeviceViewModel_Enable_Retry", resourceCulture);
            }
        }
        
        public static string DeviceViewModel_Enable_Unable_to_connect_to_the_emulator_ {
            get {
                return ResourceManager.GetString("DeviceViewModel_Enable_Unable_to_connect_to_the_emulator_", resourceCulture);
            }
        }
        
        public static string DiagnosticPropertyViewModel_NotifyDisconnected_N_A {
            get {
                return ResourceManager.GetString("DiagnosticPropertyViewModel_NotifyDisconnected_N_A", resourceCulture);
            }
        }
        
        public static string DiagnosticPropertyViewModel_WhenPropertyQueryErrorOccurs_Error {
            get {
                return ResourceManager.GetString("DiagnosticPropertyViewModel_WhenPropertyQueryErrorOccurs_Error", resourceCulture);
            }
        }
        
        public static string Diagnostics {
            get {
                return ResourceManager.GetString("Diagnostics", resourceCulture);
            }
        }
        
        public static string DiagnosticsHarvestButton_WhenLightboxHidden_Failed_to_re_enable_collection {
            get {
                return ResourceManager.GetString("DiagnosticsHarvestButton_WhenLightboxHidden_Failed_to_re_enable_collection", resourceCulture);
            }
        }
        
        public static string DiagnosticsViewModel_CreateCategoriesGridForSelectedDevice_Actuators {
            get {
                return ResourceManager.GetString("DiagnosticsViewModel_CreateCategoriesGridForSelectedDevice_Actuators", resourceCulture);
            }
        }
        
        public static string Direction {
            get {
                return ResourceManager.GetString("Direction", resourceCulture);
            }
        }
        
        public static string DirectionColon {
            get {
                return ResourceManager.GetString("DirectionColon", resourceCulture);
            }
        }
        
        public static string DirectoryNotFoundException {
            get {
                return ResourceManager.GetString("DirectoryNotFoundException", resourceCulture);
            }
        }

        public static string DisableDevice {
            get {
                return ResourceManager.GetString("DisableDevice", resourceCulture);
            }
        }
        
        public static string Discard {
            get {
                return ResourceManager.GetString("Discard", resourceCulture);
            }
        }

        public static string DisconnectedErrorViewModel_ShowError_Attempting {
            get {
                return ResourceManager.GetString("DisconnectedErrorViewModel_ShowError_Attempting", resourceCulture);
            }
        }
        
        public static string Display_Identifiers {
            get {
                return ResourceManager.GetString("Display_Identifiers", resourceCulture);
            }
        }
        
        public static string DisplayRangeIsNotARecognizedValue {
            get {
                return ResourceManager.GetString("DisplayRangeIsNotARecognizedValue", resourceCulture);
            }
        }
        
        public static string Download {
            get {
                return ResourceManager.GetString("Download", resourceCulture);
            }
        }
        
        public static string Downloading {
            get {
                return ResourceManager.GetString("Downloading", resourceCulture);
            }
        }
        
        public static string EcuEmulatorQuadView_EcuEmulatorQuadView_ECU_Emulator {
            get {
                return ResourceManager.GetString("EcuEmulatorQuadView_EcuEmulatorQuadView_ECU_Emulator", resourceCulture);
            }
        }
        
        public static string Editor {
            get {
                return ResourceManager.GetString("Editor", resourceCulture);
            }
        }
        
        public static string Email {
            get {
                return ResourceManager.GetString("Email", resourceCulture);
            }
        }

        public static string EmailTechsupport {
            get {
                return ResourceManager.GetString("EmailTechsupport", resourceCulture);
            }
        }
        
        public static string EMPercent {
            get {
                return ResourceManager.GetString("EMPercent", resourceCulture);
            }
        }
        
        public static string EnableRandomNavigation {
            get {
                return ResourceManager.GetString("EnableRandomNavigation", resourceCulture);
            }
        }
        
        public static string EnableSmartImportCaption {
            get {
                return ResourceManager.GetString("EnableSmartImportCaption", resourceCulture);
            }
        }
        
        public static string EnableSmartImportMessage {
            get {
                return ResourceManager.GetString("EnableSmartImportMessage", resourceCulture);
            }
        }
        
        public static string EndingPlot {
            get {
                return ResourceManager.GetString("EndingPlot", resourceCulture);
            }
        }
        
        public static string EndingPlotColon {
            get {
                return ResourceManager.GetString("EndingPlotColon", resourceCulture);
            }
        }
        
        public static string EndingRange {
            get {
                return ResourceManager.GetString("EndingRange", resourceCulture);
            }
        }
        
        public static string EndingRangeColon {
            get {
                return ResourceManager.GetString("EndingRangeColon", resourceCulture);
            }
        }
        
        public static string English {
            get {
                return ResourceManager.GetString("English", resourceCulture);
            }
        }
        
        public static string Enter {
            get {
                return ResourceManager.GetString("Enter", resourceCulture);
            }
        }
        
        public static string EnterCurveName {
            get {
                return ResourceManager.GetString("EnterCurveName", resourceCulture);
            }
        }
        
        public static string EnterHighMoisture {
            get {
                return ResourceManager.GetString("EnterHighMoisture", resourceCulture);
            }
        }
        
        public static string EnterLowMoisture {
            get {
                return ResourceManager.GetString("EnterLowMoisture", resourceCulture);
            }
        }
        
        public static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }

        public static string ErrorEnteringSetup {
            get {
                return ResourceManager.GetString("ErrorEnteringSetup", resourceCulture);
            }
        }

        public static string ErrorNotifyingPlotDataSaved {
            get {
                return ResourceManager.GetString("ErrorNotifyingPlotDataSaved", resourceCulture);
            }
        }

        public static string ErrorNotifyingSubCycleDataSaved {
            get {
                return ResourceManager.GetString("ErrorNotifyingSubCycleDataSaved", resourceCulture);
            }
        }
        
        public static string ErrorSavingCycleData {
            get {
                return ResourceManager.GetString("ErrorSavingCycleData", resourceCulture);
            }
        }
        
        public static string ErrorSavingCycleDataToBackupLog {
            get {
                return ResourceManager.GetString("ErrorSavingCycleDataToBackupLog", resourceCulture);
            }
        }
        
        public static string ErrorSavingCycleDataToMap {
            get {
                return ResourceManager.GetString("ErrorSavingCycleDataToMap", resourceCulture);
            }
        }
        
        public static string ErrorSavingData {
            get {
                return ResourceManager.GetString("ErrorSavingData", resourceCulture);
            }
        }
        
        public static string ErrorSavingPlotData {
            get {
                return ResourceManager.GetString("ErrorSavingPlotData", resourceCulture);
            }
        }
        
        public static string ErrorSavingPlotDataToBackupLog {
            get {
                return ResourceManager.GetString("ErrorSavingPlotDataToBackupLog", resourceCulture);
            }
        }
        
        public static string ErrorSavingPlotDataToMap {
            get {
                return ResourceManager.GetString("ErrorSavingPlotDataToMap", resourceCulture);
            }
        }
        
        public static string ErrorSavingSubCycleData {
            get {
                return ResourceManager.GetString("ErrorSavingSubCycleData", resourceCulture);
            }
        }
        
        public static string ErrorSavingSubCycleDataToBackupLog {
            get {
                return ResourceManager.GetString("ErrorSavingSubCycleDataToBackupLog", resourceCulture);
            }
        }
        
        public static string ErrorSavingSubCycleDataToMap {
            get {
                return ResourceManager.GetString("ErrorSavingSubCycleDataToMap", resourceCulture);
            }
        }
        
        public static string EstimatedMapCompletion_COLON {
            get {
                return ResourceManager.GetString("EstimatedMapCompletion_COLON", resourceCulture);
            }
        }
        
        public static string EvaluationPointToStringConverter_Convert_Before_sub_cycle_evac {
            get {
                return ResourceManager.GetString("EvaluationPointToStringConverter_Convert_Before_sub_cycle_evac", resourceCulture);
            }
        }
        
        public static string ExcelFileFilter {
            get {
                return ResourceManager.GetString("ExcelFileFilter", resourceCulture);
            }
        }
        
        public static string ExcelMapExporter_ExportHeatMap__0__Settings {
            get {
                return ResourceManager.GetString("ExcelMapExporter_ExportHeatMap__0__Settings", resourceCulture);
            }
        }
        
        public static string Exclamation {
            get {
                return ResourceManager.GetString("Exclamation", resourceCulture);
            }
        }
        
        public static string ExistingDataWarning {
            get {
                return ResourceManager.GetString("ExistingDataWarning", resourceCulture);
            }
        }
        
        public static string Exit_Harvest {
            get {
                return ResourceManager.GetString("Exit_Harvest", resourceCulture);
            }
        }
        
        public static string ExitHarvestButtonFormat {
            get {
                return ResourceManager.GetString("ExitHarvestButtonFormat", resourceCulture);
            }
        }
        
        public static string Export {
            get {
                return ResourceManager.GetString("Export", resourceCulture);
            }
        }
        
        public static string ExportOptionsViewModel__HeaderText_Export_Options {
            get {
                return ResourceManager.GetString("ExportOptionsViewModel__HeaderText_Export_Options", resourceCulture);
            }
        }
        
        public static string ExportOptionsViewModel_SelectOk_Export_cancelled {
            get {
                return ResourceManager.GetString("ExportOptionsViewModel_SelectOk_Export_cancelled", resourceCulture);
            }
        }
        
        public static string ExportOptionsViewModel_SelectOk_Export_saved_to__0_ {
            get {
                return ResourceManager.GetString("ExportOptionsViewModel_SelectOk_Export_saved_to__0_", resourceCulture);
            }
        }
        
        public static string ExportOptionsViewModel_SelectOk_The_map_export_was_cancelled {
            get {
                return ResourceManager.GetString("ExportOptionsViewModel_SelectOk_The_map_export_was_cancelled", resourceCulture);
            }
        }
        
        public static string ExportScans {
            get {
                return ResourceManager.GetString("ExportScans", resourceCulture);
            }
        }
        
        public static string ExportSuccessful {
            get {
                return ResourceManager.GetString("ExportSuccessful", resourceCulture);
            }
        }
        
        public static string ExportToolboxViewModel_CreateCsvPackage_CSV_file_already_exists__Do_you_want_to_delete_this_file____0___ {
            get {
                return ResourceManager.GetString("ExportToolboxViewModel_CreateCsvPackage_CSV_file_already_exists__Do_you_want_to_delete_this_file____0___", resourceCulture);
            }
        }
        
        public static string ExportToolboxViewModel_SelectOk_Error_occurred_creating_CSV_file_ {
            get {
                return ResourceManager.GetString("ExportToolboxViewModel_SelectOk_Error_occurred_creating_CSV_file_", resourceCulture);
            }
        }
        
        public static string ExportToolboxViewModel_SetupIdentifiersAndTraitsList_Export____0_ {
            get {
                return ResourceManager.GetString("ExportToolboxViewModel_SetupIdentifiersAndTraitsList_Export____0_", resourceCulture);
            }
        }
        
        public static string FactoryReset {
            get {
                return ResourceManager.GetString("FactoryReset", resourceCulture);
            }
        }
        
        public static string FactoryResetDescription {
            get {
                return ResourceManager.GetString("FactoryResetDescription", resourceCulture);
            }
        }
        
        public static string FactoryResetPanelItem_PerformFactoryReset_Factory_Reset_Failed {
            get {
                return ResourceManager.GetString("FactoryResetPanelItem_PerformFactoryReset_Factory_Reset_Failed", resourceCulture);
            }
        }
        
        public static string Failed_to_Auto_Connect {
            get {
                return ResourceManager.GetString("Failed_to_Auto_Connect", resourceCulture);
            }
        }
        
        public static string Failed_to_disable_collection {
            get {
                return ResourceManager.GetString("Failed_to_disable_collection", resourceCulture);
            }
        }
        
        public static string Failed_to_disconnect {
            get {
                return ResourceManager.GetString("Failed_to_disconnect", resourceCulture);
            }
        }
        
        public static string Failed_to_enter_glean_mode {
            get {
                return ResourceManager.GetString("Failed_to_enter_glean_mode", resourceCulture);
            }
        }
        
        public static string Failed_to_exit_glean_mode {
            get {
                return ResourceManager.GetString("Failed_to_exit_glean_mode", resourceCulture);
            }
        }
        
        public static string Failed_to_find_any_Mirus_map_import_services {
            get {
                return ResourceManager.GetString("Failed_to_find_any_Mirus_map_import_services", resourceCulture);
            }
        }

        public static string Failed_to_write_settings_to_backup_log___0_ {
            get {
                return ResourceManager.GetString("Failed_to_write_settings_to_backup_log___0_", resourceCulture);
            }
        }
        
        public static string FailedFirmwareInstallErrorMessage {
            get {
                return ResourceManager.GetString("FailedFirmwareInstallErrorMessage", resourceCulture);
            }
        }
        
        public static string FailedLogTrait_BackupLog {
            get {
                return ResourceManager.GetString("FailedLogTrait_BackupLog", resourceCulture);
            }
        }
        
        public static string FailedToAnalyzeFile {
            get {
                return ResourceManager.GetString("FailedToAnalyzeFile", resourceCulture);
            }
        }
        
        public static string FailedToFindANavigationService__0_ThatMatchesThePreviouslyExecutedNavigationData {
            get {
                return ResourceManager.GetString("FailedToFindANavigationService__0_ThatMatchesThePreviouslyExecutedNavigationData", resourceCulture);
            }
        }
        
        public static string FailedToFindNavigationDataRequiredToResumeMap {
            get {
                return ResourceManager.GetString("FailedToFindNavigationDataRequiredToResumeMap", resourceCulture);
            }
        }
        
        public static string FailedToImportMapErrorFormat {
            get {
                return ResourceManager.GetString("FailedToImportMapErrorFormat", resourceCulture);
            }
        }
        
        public static string FailedToImportPlotRow {
            get {
                return ResourceManager.GetString("FailedToImportPlotRow", resourceCulture);
            }
        }
        
        public static string FailedToImportRangeRowData {
            get {
                return ResourceManager.GetString("FailedToImportRangeRowData", resourceCulture);
            }
        }
        
        public static string FailedToLoad {
            get {
                return ResourceManager.GetString("FailedToLoad", resourceCulture);
            }
        }
        
        public static string FailedToOpenFileDoseNotExistFormatMessage {
            get {
                return ResourceManager.GetString("FailedToOpenFileDoseNotExistFormatMessage", resourceCulture);
            }
        }
        
        public static string FailedToOpenFileFormatError {
            get {
                return ResourceManager.GetString("FailedToOpenFileFormatError", resourceCulture);
            }
        }
        
        public static string FailedToOpenMapAtPath {
            get {
                return ResourceManager.GetString("FailedToOpenMapAtPath", resourceCulture);
            }
        }
        
        public static string FailedToSave {
            get {
                return ResourceManager.GetString("FailedToSave", resourceCulture);
            }
        }
        
        public static string FieldMapperCalculator_GetTopLeftScreenCoordinateForPlot_The_row_must_be_greater_than__0_ {
            get {
                return ResourceManager.GetString("FieldMapperCalculator_GetTopLeftScreenCoordinateForPlot_The_row_must_be_greater_than__0_", resourceCulture);
            }
        }
        
        public static string FieldRegionGroupId {
            get {
                return ResourceManager.GetString("FieldRegionGroupId", resourceCulture);
            }
        }
        
        public static string FileFilter_GetFilterString_Supported_File_Types_ {
            get {
                return ResourceManager.GetString("FileFilter_GetFilterString_Supported_File_Types_", resourceCulture);
            }
        }

        public static string FileLocation_0 {
            get {
                return ResourceManager.GetString("FileLocation_0", resourceCulture);
            }
        }
        
        public static string FinishChamberCalibration_FinishChamberCalibration_Command_Failed {
            get {
                return ResourceManager.GetString("FinishChamberCalibration_FinishChamberCalibration_Command_Failed", resourceCulture);
            }
        }
        
        public static string FinishChamberCalibration_FinishChamberCalibration_Failed_to_retrieve_full_bucket_weight___0_ {
            get {
                return ResourceManager.GetString("FinishChamberCalibration_FinishChamberCalibration_Failed_to_retrieve_full_bucket_weight___0_", resourceCulture);
            }
        }
        
        public static string FinishChamberCalibration_FinishChamberCalibration_Failed_to_retrieve_full_chamber_weight___0_ {
            get {
                return ResourceManager.GetString("FinishChamberCalibration_FinishChamberCalibration_Failed_to_retrieve_full_chamber_weight___0_", resourceCulture);
            }
        }
        
        public static string FinishChamberCalibration_FinishChamberCalibration_Failed_to_retrieve_moisture_curve___0_ {
            get {
                return ResourceManager.GetString("FinishChamberCalibration_FinishChamberCalibration_Failed_to_retrieve_moisture_curve___0_", resourceCulture);
            }
        }
        
        public static string FinishChamberCalibration_FinishChamberCalibration_Failed_to_retrieve_test_weight_cup_volume___0_ {
            get {
                return ResourceManager.GetString("FinishChamberCalibration_FinishChamberCalibration_Failed_to_retrieve_test_weight_cup_volume___0_", resourceCulture);
            }
        }
        
        public static string Finishing_up {
            get {
                return ResourceManager.GetString("Finishing_up", resourceCulture);
            }
        }
        
        public static string Firmware {
            get {
                return ResourceManager.GetString("Firmware", resourceCulture);
            }
        }
        
        public static string Firmware_installation_cancelled {
            get {
                return ResourceManager.GetString("Firmware_installation_cancelled", resourceCulture);
            }
        }
        
        public static string FirmwareCouldNotBeLoadedErrorMessage {
            get {
                return ResourceManager.GetString("FirmwareCouldNotBeLoadedErrorMessage", resourceCulture);
            }
        }
        
        public static string FirmwareLoadErrorCaptionMessage {
            get {
                return ResourceManager.GetString("FirmwareLoadErrorCaptionMessage", resourceCulture);
            }
        }
        
        public static string FirmwareNotFoundErrorMessage {
            get {
                return ResourceManager.GetString("FirmwareNotFoundErrorMessage", resourceCulture);
            }
        }
        
        public static string FirmwareUpdatingViewModel_OnCancel_Are_you_sure_you_want_to_stop_this_map_creation_ {
            get {
                return ResourceManager.GetString("FirmwareUpdatingViewModel_OnCancel_Are_you_sure_you_want_to_stop_this_map_creation_", resourceCulture);
            }
        }
    }
}
