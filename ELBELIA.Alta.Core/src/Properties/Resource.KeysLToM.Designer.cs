namespace ELBELIA.Alta.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Resource {
        
        public static string LastPosition_COLON {
            get {
                return ResourceManager.GetString("LastPosition_COLON", resourceCulture);
            }
        }
        
        public static string LastSavedColon {
            get {
                return ResourceManager.GetString("LastSavedColon", resourceCulture);
            }
        }
        
        public static string LayoutPatternBoolConverter_Convert_Sequential {
            get {
                return ResourceManager.GetString("LayoutPatternBoolConverter_Convert_Sequential", resourceCulture);
            }
        }
        
        public static string LayoutPatternBoolConverter_Convert_Serpentine {
            get {
                return ResourceManager.GetString("LayoutPatternBoolConverter_Convert_Serpentine", resourceCulture);
            }
        }
        
        public static string LeaveCloudProject {
            get {
                return ResourceManager.GetString("LeaveCloudProject", resourceCulture);
            }
        }
        
        public static string Left {
            get {
                return ResourceManager.GetString("Left", resourceCulture);
            }
        }
        
        public static string LeftParen {
            get {
                return ResourceManager.GetString("LeftParen", resourceCulture);
            }
        }
        
        public static string Legacy {
            get {
                return ResourceManager.GetString("Legacy", resourceCulture);
            }
        }
        
        public static string Legend {
            get {
                return ResourceManager.GetString("Legend", resourceCulture);
            }
        }
        
        public static string LegendElement_ToString_Symbol___0___Description___1_ {
            get {
                return ResourceManager.GetString("LegendElement_ToString_Symbol___0___Description___1_", resourceCulture);
            }
        }
        
        public static string Length {
            get {
                return ResourceManager.GetString("Length", resourceCulture);
            }
        }
        
        public static string LengthColon {
            get {
                return ResourceManager.GetString("LengthColon", resourceCulture);
            }
        }
        
        public static string LengthEqualsParam {
            get {
                return ResourceManager.GetString("LengthEqualsParam", resourceCulture);
            }
        }
        
        public static string LengthExceedsMaximumAllowedLength {
            get {
                return ResourceManager.GetString("LengthExceedsMaximumAllowedLength", resourceCulture);
            }
        }
        
        public static string LengthMustBeGreaterThan_0 {
            get {
                return ResourceManager.GetString("LengthMustBeGreaterThan_0", resourceCulture);
            }
        }
        
        public static string LicenseInfo {
            get {
                return ResourceManager.GetString("LicenseInfo", resourceCulture);
            }
        }
        
        public static string LicenseRequiredNotification_FeatureNotAllowedWithoutLicenseDefaultMessageText {
            get {
                return ResourceManager.GetString("LicenseRequiredNotification_FeatureNotAllowedWithoutLicenseDefaultMessageText", resourceCulture);
            }
        }
        
        public static string LicenseRequiredNotification_FeatureNotSupportedCaption {
            get {
                return ResourceManager.GetString("LicenseRequiredNotification_FeatureNotSupportedCaption", resourceCulture);
            }
        }
        
        public static string LicenseRequiredNotification_LicenseNotFoundCaption {
            get {
                return ResourceManager.GetString("LicenseRequiredNotification_LicenseNotFoundCaption", resourceCulture);
            }
        }
        
        public static string LicenseRequiredNotification_MirusVersionNotAllowedCaption {
            get {
                return ResourceManager.GetString("LicenseRequiredNotification_MirusVersionNotAllowedCaption", resourceCulture);
            }
        }
        
        public static string LicenseRequiredNotification_MirusVirsionNotAllowedMessageText {
            get {
                return ResourceManager.GetString("LicenseRequiredNotification_MirusVirsionNotAllowedMessageText", resourceCulture);
            }
        }
        
        public static string LicenseRequiredNotification_PluginLicenseInvalidCaption {
            get {
                return ResourceManager.GetString("LicenseRequiredNotification_PluginLicenseInvalidCaption", resourceCulture);
            }
        }
        
        public static string LicenseRequiredNotification_SignInRequiredText {
            get {
                return ResourceManager.GetString("LicenseRequiredNotification_SignInRequiredText", resourceCulture);
            }
        }
        
        public static string LicenseValidator_VirsionNotAllowedWarningText {
            get {
                return ResourceManager.GetString("LicenseValidator_VirsionNotAllowedWarningText", resourceCulture);
            }
        }
        
        public static string LicenseValidator_VirsionNotAllowedWarningTitle {
            get {
                return ResourceManager.GetString("LicenseValidator_VirsionNotAllowedWarningTitle", resourceCulture);
            }
        }
        
        public static string LicensingViewModel_Exit_harvest_to_manage_the_logged_in_user {
            get {
                return ResourceManager.GetString("LicensingViewModel_Exit_harvest_to_manage_the_logged_in_user", resourceCulture);
            }
        }
        
        public static string LicensingViewModel_Select_Account {
            get {
                return ResourceManager.GetString("LicensingViewModel_Select_Account", resourceCulture);
            }
        }
        
        public static string LicensingViewModel_Select_License {
            get {
                return ResourceManager.GetString("LicensingViewModel_Select_License", resourceCulture);
            }
        }
        
        public static string LimitedHardDriveSpace__0__ {
            get {
                return ResourceManager.GetString("LimitedHardDriveSpace__0__", resourceCulture);
            }
        }
        
        public static string List {
            get {
                return ResourceManager.GetString("List", resourceCulture);
            }
        }
        
        public static string ListQuadName {
            get {
                return ResourceManager.GetString("ListQuadName", resourceCulture);
            }
        }
        
        public static string ListViewViewModel_PopulateRows_Can_t_populate_list_view_because_a_navigator_was_not_found_ {
            get {
                return ResourceManager.GetString("ListViewViewModel_PopulateRows_Can_t_populate_list_view_because_a_navigator_was_not_found_", resourceCulture);
            }
        }
        
        public static string LoadedSettingsFileFormat {
            get {
                return ResourceManager.GetString("LoadedSettingsFileFormat", resourceCulture);
            }
        }
        
        public static string LoadGrainGageSettings {
            get {
                return ResourceManager.GetString("LoadGrainGageSettings", resourceCulture);
            }
        }
        
        public static string Loading {
            get {
                return ResourceManager.GetString("Loading", resourceCulture);
            }
        }
        
        public static string Loading_map_project {
            get {
                return ResourceManager.GetString("Loading_map_project", resourceCulture);
            }
        }
        
        public static string LoadingCalibrator {
            get {
                return ResourceManager.GetString("LoadingCalibrator", resourceCulture);
            }
        }
        
        public static string LoadingMoistureCurve {
            get {
                return ResourceManager.GetString("LoadingMoistureCurve", resourceCulture);
            }
        }
        
        public static string LoadingProgressMessageFormat {
            get {
                return ResourceManager.GetString("LoadingProgressMessageFormat", resourceCulture);
            }
        }
        
        public static string Local {
            get {
                return ResourceManager.GetString("Local", resourceCulture);
            }
        }
        
        public static string LocationBackupLogsStored {
            get {
                return ResourceManager.GetString("LocationBackupLogsStored", resourceCulture);
            }
        }
        
        public static string LowDiskSpace {
            get {
                return ResourceManager.GetString("LowDiskSpace", resourceCulture);
            }
        }
        
        public static string LowDiskSpaceSettings {
            get {
                return ResourceManager.GetString("LowDiskSpaceSettings", resourceCulture);
            }
        }
        
        public static string LowDiskSpaceWarnings {
            get {
                return ResourceManager.GetString("LowDiskSpaceWarnings", resourceCulture);
            }
        }
        
        public static string M20Offset {
            get {
                return ResourceManager.GetString("M20Offset", resourceCulture);
            }
        }
        
        public static string MainMenuViewModel_ResumeHarvest_Device_Busy {
            get {
                return ResourceManager.GetString("MainMenuViewModel_ResumeHarvest_Device_Busy", resourceCulture);
            }
        }
        
        public static string MainMenuViewModel_ResumeHarvest_Please_wait_for_device_to_complete_connection_disconnection_before_resuming {
            get {
                return ResourceManager.GetString("MainMenuViewModel_ResumeHarvest_Please_wait_for_device_to_complete_connection_disconnection_before_resuming", resourceCulture);
            }
        }
        
        public static string MainMenuViewModel_ResumeHarvest_The_active_navigation_could_not_be_determined_ {
            get {
                return ResourceManager.GetString("MainMenuViewModel_ResumeHarvest_The_active_navigation_could_not_be_determined_", resourceCulture);
            }
        }
        
        public static string MainMenuViewModel_ResumeHarvest_The_console_must_be_in_auto_mode_before_harvest_can_be_started_ {
            get {
                return ResourceManager.GetString("MainMenuViewModel_ResumeHarvest_The_console_must_be_in_auto_mode_before_harvest_can_be_started_", resourceCulture);
            }
        }
        
        public static string MainMenuViewModel_ResumeHarvest_The_map_file_could_not_be_opened___0_ {
            get {
                return ResourceManager.GetString("MainMenuViewModel_ResumeHarvest_The_map_file_could_not_be_opened___0_", resourceCulture);
            }
        }
        
        public static string MainMenuViewModel_ResumeHarvest_The_selected_device_does_not_have_the_right_number_of_observers_ {
            get {
                return ResourceManager.GetString("MainMenuViewModel_ResumeHarvest_The_selected_device_does_not_have_the_right_number_of_observers_", resourceCulture);
            }
        }
        
        public static string MainMenuViewModel_ShowDiagnostics_Device_connection_error {
            get {
                return ResourceManager.GetString("MainMenuViewModel_ShowDiagnostics_Device_connection_error", resourceCulture);
            }
        }
        
        public static string MainMenuViewModel_ShowDiagnostics_You_must_enable_a_device_to_view_diagnostics_ {
            get {
                return ResourceManager.GetString("MainMenuViewModel_ShowDiagnostics_You_must_enable_a_device_to_view_diagnostics_", resourceCulture);
            }
        }
        
        public static string MainMenuViewModel_ShowUnableToResumeHarvestMessage_Unable_to_resume_ {
            get {
                return ResourceManager.GetString("MainMenuViewModel_ShowUnableToResumeHarvestMessage_Unable_to_resume_", resourceCulture);
            }
        }
        
        public static string MainMenuViewModel_StartNewHarvest_Ok {
            get {
                return ResourceManager.GetString("MainMenuViewModel_StartNewHarvest_Ok", resourceCulture);
            }
        }
        
        public static string MainMenuViewModel_StartNewHarvest_Please_wait_for_device_to_complete_connection_disconnection {
            get {
                return ResourceManager.GetString("MainMenuViewModel_StartNewHarvest_Please_wait_for_device_to_complete_connection_disconnection", resourceCulture);
            }
        }
        
        public static string MainMenuViewModel_StartNewHarvest_You_must_enable_a_GrainGage_to_continue_ {
            get {
                return ResourceManager.GetString("MainMenuViewModel_StartNewHarvest_You_must_enable_a_GrainGage_to_continue_", resourceCulture);
            }
        }
        
        public static string MainMenuViewModel_StartSetup_Please_wait_for_device_to_complete_connection_disconnection_before_entering_setup {
            get {
                return ResourceManager.GetString("MainMenuViewModel_StartSetup_Please_wait_for_device_to_complete_connection_disconnection_before_entering_setup", resourceCulture);
            }
        }
        
        public static string MainWindow_CloseWindowExecuted_Close_Mirus {
            get {
                return ResourceManager.GetString("MainWindow_CloseWindowExecuted_Close_Mirus", resourceCulture);
            }
        }
        
        public static string MainWindow_CloseWindowExecuted_Confirm_Exit {
            get {
                return ResourceManager.GetString("MainWindow_CloseWindowExecuted_Confirm_Exit", resourceCulture);
            }
        }
        
        public static string MainWindow_CloseWindowExecuted_What_would_you_like_to_do_ {
            get {
                return ResourceManager.GetString("MainWindow_CloseWindowExecuted_What_would_you_like_to_do_", resourceCulture);
            }
        }
        
        public static string MainWindowViewModel_Home {
            get {
                return ResourceManager.GetString("MainWindowViewModel_Home", resourceCulture);
            }
        }
        
        public static string MainWindowViewModel_OnKeyPress_Log_Flagged {
            get {
                return ResourceManager.GetString("MainWindowViewModel_OnKeyPress_Log_Flagged", resourceCulture);
            }
        }
        
        public static string MainWindowViewModel_ReturnToMainMenu_Device_Error_Occurred {
            get {
                return ResourceManager.GetString("MainWindowViewModel_ReturnToMainMenu_Device_Error_Occurred", resourceCulture);
            }
        }
        
        public static string MainWindowViewModel_UpdateLogLevel_CAN_Logging {
            get {
                return ResourceManager.GetString("MainWindowViewModel_UpdateLogLevel_CAN_Logging", resourceCulture);
            }
        }
        
        public static string MainWindowViewModel_UpdateLogLevel_Changed_CAN_log_level_from__0__to__1_ {
            get {
                return ResourceManager.GetString("MainWindowViewModel_UpdateLogLevel_Changed_CAN_log_level_from__0__to__1_", resourceCulture);
            }
        }
        
        public static string Manage_Map_Project_Access {
            get {
                return ResourceManager.GetString("Manage_Map_Project_Access", resourceCulture);
            }
        }
        
        public static string ManageMaps {
            get {
                return ResourceManager.GetString("ManageMaps", resourceCulture);
            }
        }
        
        public static string ManageUsers {
            get {
                return ResourceManager.GetString("ManageUsers", resourceCulture);
            }
        }
        
        public static string ManualModeEnabled {
            get {
                return ResourceManager.GetString("ManualModeEnabled", resourceCulture);
            }
        }
        
        public static string Map_ {
            get {
                return ResourceManager.GetString("Map_", resourceCulture);
            }
        }
        
        public static string MapImport_AutoDetermineTraits_Invalid_type_reached_in_file {
            get {
                return ResourceManager.GetString("MapImport_AutoDetermineTraits_Invalid_type_reached_in_file", resourceCulture);
            }
        }
        
        public static string MapImport_AutoDetermineTraits_Line___0____contains_more_columns_than_expected {
            get {
                return ResourceManager.GetString("MapImport_AutoDetermineTraits_Line___0____contains_more_columns_than_expected", resourceCulture);
            }
        }
        
        public static string MapImport_CalculatePhysicalLocation_Improper_Increment {
            get {
                return ResourceManager.GetString("MapImport_CalculatePhysicalLocation_Improper_Increment", resourceCulture);
            }
        }
        
        public static string MapImport_CreateMapInfoFrom2DFile_Imported_2D_map___0_ {
            get {
                return ResourceManager.GetString("MapImport_CreateMapInfoFrom2DFile_Imported_2D_map___0_", resourceCulture);
            }
        }
        
        public static string MapImport_CreateMapInfoFromFile_Import_map_from_file___0_ {
            get {
                return ResourceManager.GetString("MapImport_CreateMapInfoFromFile_Import_map_from_file___0_", resourceCulture);
            }
        }
        
        public static string MapImport_CreateMapInfoFromFile_No_valid_range_column_found_ {
            get {
                return ResourceManager.GetString("MapImport_CreateMapInfoFromFile_No_valid_range_column_found_", resourceCulture);
            }
        }
        
        public static string MapImport_CreateMapInfoFromFile_No_valid_row_column_found_ {
            get {
                return ResourceManager.GetString("MapImport_CreateMapInfoFromFile_No_valid_row_column_found_", resourceCulture);
            }
        }
        
        public static string MapImport_GetImportFileInfo_Range {
            get {
                return ResourceManager.GetString("MapImport_GetImportFileInfo_Range", resourceCulture);
            }
        }
        
        public static string MapImport_GetImportFileInfo_Row {
            get {
                return ResourceManager.GetString("MapImport_GetImportFileInfo_Row", resourceCulture);
            }
        }
        
        public static string MapImport_GetImportTraitInfo_File_does_not_contain_two_columns_that_are_valid_range_or_row_columns_ {
            get {
                return ResourceManager.GetString("MapImport_GetImportTraitInfo_File_does_not_contain_two_columns_that_are_valid_range_or_row" +
                        "_columns_", resourceCulture);
            }
        }
        
        public static string MapImport_GetImportTraitInfo_Header_columns_cannot_be_left_empty {
            get {
                return ResourceManager.GetString("MapImport_GetImportTraitInfo_Header_columns_cannot_be_left_empty", resourceCulture);
            }
        }
        
        public static string MapImport_ImportFile_File_type_not_of_type_CSV {
            get {
                return ResourceManager.GetString("MapImport_ImportFile_File_type_not_of_type_CSV", resourceCulture);
            }
        }
        
        public static string MapImport_ImportFile_File_Type_not_of_type_TXT {
            get {
                return ResourceManager.GetString("MapImport_ImportFile_File_Type_not_of_type_TXT", resourceCulture);
            }
        }
        
        public static string MapImport_ImportFile_FromFile__0___not_found {
            get {
                return ResourceManager.GetString("MapImport_ImportFile_FromFile__0___not_found", resourceCulture);
            }
        }
        
        public static string MapImportCancelledFormatMessage {
            get {
                return ResourceManager.GetString("MapImportCancelledFormatMessage", resourceCulture);
            }
        }
        
        public static string MapImportComplete {
            get {
                return ResourceManager.GetString("MapImportComplete", resourceCulture);
            }
        }
        
        public static string MapInfoViewModel_Buttons_for_the__0__project_could_not_be_loaded {
            get {
                return ResourceManager.GetString("MapInfoViewModel_Buttons_for_the__0__project_could_not_be_loaded", resourceCulture);
            }
        }
        
        public static string MapListViewModel_HelperText_search_maps {
            get {
                return ResourceManager.GetString("MapListViewModel_HelperText_search_maps", resourceCulture);
            }
        }
        
        public static System.Drawing.Icon MapPackage {
            get {
                object obj = ResourceManager.GetObject("MapPackage", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        public static string MapProjectImportService_Successfully_imported__0_ {
            get {
                return ResourceManager.GetString("MapProjectImportService_Successfully_imported__0_", resourceCulture);
            }
        }
        
        public static string MapProjectManager__License_required_to_create_cloud_projects {
            get {
                return ResourceManager.GetString("MapProjectManager__License_required_to_create_cloud_projects", resourceCulture);
            }
        }
        
        public static string MapProjectManager_Sync_in_Background {
            get {
                return ResourceManager.GetString("MapProjectManager_Sync_in_Background", resourceCulture);
            }
        }
        
        public static string MapProjectManager_Sync_Later {
            get {
                return ResourceManager.GetString("MapProjectManager_Sync_Later", resourceCulture);
            }
        }
        
        public static string MapProjectManager_Sync_Now {
            get {
                return ResourceManager.GetString("MapProjectManager_Sync_Now", resourceCulture);
            }
        }
        
        public static string MapProjectManager_The_map_project_could_not_be_opened {
            get {
                return ResourceManager.GetString("MapProjectManager_The_map_project_could_not_be_opened", resourceCulture);
            }
        }
        
        public static string MapProjectManager_The_map_project_is_ready_to_open__Additional_data_may_need_to_be_synchronized__Would_you_like_to_synchronize_now_ {
            get {
                return ResourceManager.GetString("MapProjectManager_The_map_project_is_ready_to_open__Additional_data_may_need_to_be_synchro" +
                        "nized__Would_you_like_to_synchronize_now_", resourceCulture);
            }
        }
        
        public static string MapRowIncrementCanNotBeZero {
            get {
                return ResourceManager.GetString("MapRowIncrementCanNotBeZero", resourceCulture);
            }
        }
        
        public static string Maps {
            get {
                return ResourceManager.GetString("Maps", resourceCulture);
            }
        }
        
        public static string MapSize_ExcelMapExporter {
            get {
                return ResourceManager.GetString("MapSize_ExcelMapExporter", resourceCulture);
            }
        }
        
        public static string MapSizeExceeded {
            get {
                return ResourceManager.GetString("MapSizeExceeded", resourceCulture);
            }
        }
        
        public static string MapsScreenViewModel_CloseNewMapToolbox_Copying_map_info___ {
            get {
                return ResourceManager.GetString("MapsScreenViewModel_CloseNewMapToolbox_Copying_map_info___", resourceCulture);
            }
        }
        
        public static string MapsScreenViewModel_ConfirmDeleteMap_Unable_to_delete_map_ {
            get {
                return ResourceManager.GetString("MapsScreenViewModel_ConfirmDeleteMap_Unable_to_delete_map_", resourceCulture);
            }
        }
        
        public static string MapsScreenViewModel_CopySelectedMap_Copy_Failed {
            get {
                return ResourceManager.GetString("MapsScreenViewModel_CopySelectedMap_Copy_Failed", resourceCulture);
            }
        }
        
        public static string MapsScreenViewModel_DeleteMap__0__and__1__others {
            get {
                return ResourceManager.GetString("MapsScreenViewModel_DeleteMap__0__and__1__others", resourceCulture);
            }
        }
        
        public static string MapsScreenViewModel_DeleteMap_You_are_about_to_delete_a_map___0_____This_cannot_be_undone___Are_you_sure_you_want_to_continue_ {
            get {
                return ResourceManager.GetString("MapsScreenViewModel_DeleteMap_You_are_about_to_delete_a_map___0_____This_cannot_be_undone" +
                        "___Are_you_sure_you_want_to_continue_", resourceCulture);
            }
        }
        
        public static string MapsScreenViewModel_FinishMapCopy_Copying_identifiers___ {
            get {
                return ResourceManager.GetString("MapsScreenViewModel_FinishMapCopy_Copying_identifiers___", resourceCulture);
            }
        }
        
        public static string MapsScreenViewModel_FinishMapCopy_Copying_sub_maps___ {
            get {
                return ResourceManager.GetString("MapsScreenViewModel_FinishMapCopy_Copying_sub_maps___", resourceCulture);
            }
        }
        
        public static string MapsScreenViewModel_MapsScreenViewModel_Maps {
            get {
                return ResourceManager.GetString("MapsScreenViewModel_MapsScreenViewModel_Maps", resourceCulture);
            }
        }
        
        public static string MapsScreenViewModel_MapsViewModelSelectedItemChanged_ {
            get {
                return ResourceManager.GetString("MapsScreenViewModel_MapsViewModelSelectedItemChanged_", resourceCulture);
            }
        }
        
        public static string MapsScreenViewModel_ViewSelectedMap_Could_not_display_map__ {
            get {
                return ResourceManager.GetString("MapsScreenViewModel_ViewSelectedMap_Could_not_display_map__", resourceCulture);
            }
        }
        
        public static string MapsScreenViewModel_ViewSelectedMap_Error_Opening_Map {
            get {
                return ResourceManager.GetString("MapsScreenViewModel_ViewSelectedMap_Error_Opening_Map", resourceCulture);
            }
        }
        
        public static string MapStatisticsViewModel_MoistureAverage_No_Data {
            get {
                return ResourceManager.GetString("MapStatisticsViewModel_MoistureAverage_No_Data", resourceCulture);
            }
        }
        
        public static string MapToolboxViewModel_ToolboxHeader_Select_Map {
            get {
                return ResourceManager.GetString("MapToolboxViewModel_ToolboxHeader_Select_Map", resourceCulture);
            }
        }
        
        public static string Max__0_ {
            get {
                return ResourceManager.GetString("Max__0_", resourceCulture);
            }
        }
        
        public static string Maximum {
            get {
                return ResourceManager.GetString("Maximum", resourceCulture);
            }
        }
        
        public static string MaximumYield {
            get {
                return ResourceManager.GetString("MaximumYield", resourceCulture);
            }
        }
        
        public static string Medium {
            get {
                return ResourceManager.GetString("Medium", resourceCulture);
            }
        }
        
        public static string MessageBtn_Ignore {
            get {
                return ResourceManager.GetString("MessageBtn_Ignore", resourceCulture);
            }
        }
        
        public static string MessageBtnRetry {
            get {
                return ResourceManager.GetString("MessageBtnRetry", resourceCulture);
            }
        }
        
        public static string MessageButton_Close {
            get {
                return ResourceManager.GetString("MessageButton_Close", resourceCulture);
            }
        }
        
        public static string MessageButton_Continue {
            get {
                return ResourceManager.GetString("MessageButton_Continue", resourceCulture);
            }
        }
        
        public static string MessageButton_Ok {
            get {
                return ResourceManager.GetString("MessageButton_Ok", resourceCulture);
            }
        }
        
        public static string Metric {
            get {
                return ResourceManager.GetString("Metric", resourceCulture);
            }
        }
        
        public static string Min__0_ {
            get {
                return ResourceManager.GetString("Min__0_", resourceCulture);
            }
        }
        
        public static string Minimum {
            get {
                return ResourceManager.GetString("Minimum", resourceCulture);
            }
        }
        
        public static string MinimumFreeDiskSpaceForHarvestDescription {
            get {
                return ResourceManager.GetString("MinimumFreeDiskSpaceForHarvestDescription", resourceCulture);
            }
        }
        
        public static string MinimumYield {
            get {
                return ResourceManager.GetString("MinimumYield", resourceCulture);
            }
        }
        
        public static string MinutesAgo {
            get {
                return ResourceManager.GetString("MinutesAgo", resourceCulture);
            }
        }
        
        public static string MirusLicenseManager_ApplicationVersionNotSupportedErrorMessageText {
            get {
                return ResourceManager.GetString("MirusLicenseManager_ApplicationVersionNotSupportedErrorMessageText", resourceCulture);
            }
        }
        
        public static string MirusLicenseManager_PluginLicenseNotFoundCaption {
            get {
                return ResourceManager.GetString("MirusLicenseManager_PluginLicenseNotFoundCaption", resourceCulture);
            }
        }
        
        public static string MirusLicenseManager_PluginVersionMismatchErrorMessage {
            get {
                return ResourceManager.GetString("MirusLicenseManager_PluginVersionMismatchErrorMessage", resourceCulture);
            }
        }
        
        public static string MirusLicenseManager_PluginVersionNotSupportedCaption {
            get {
                return ResourceManager.GetString("MirusLicenseManager_PluginVersionNotSupportedCaption", resourceCulture);
            }
        }
        
        public static string MirusPaths_MirusPaths_Map_Project_File {
            get {
                return ResourceManager.GetString("MirusPaths_MirusPaths_Map_Project_File", resourceCulture);
            }
        }
        
        public static string MirusPlatformConverter_ReadJson_Error_parsing__0__string___1_ {
            get {
                return ResourceManager.GetString("MirusPlatformConverter_ReadJson_Error_parsing__0__string___1_", resourceCulture);
            }
        }
        
        public static string MirusPlatformConverter_ReadJson_Unexpected_token_or_value_when_parsing_version__Token___0___Value___1_ {
            get {
                return ResourceManager.GetString("MirusPlatformConverter_ReadJson_Unexpected_token_or_value_when_parsing_version__Token___0___Value___1_", resourceCulture);
            }
        }
        
        public static string MirusPlatformConverter_WriteJson_Expected__0__object_value {
            get {
                return ResourceManager.GetString("MirusPlatformConverter_WriteJson_Expected__0__object_value", resourceCulture);
            }
        }
        
        public static string Missing_SCiO_NIR_Sensor {
            get {
                return ResourceManager.GetString("Missing_SCiO_NIR_Sensor", resourceCulture);
            }
        }
        
        public static string Moisture {
            get {
                return ResourceManager.GetString("Moisture", resourceCulture);
            }
        }
        
        public static string Moisture_Model_Type {
            get {
                return ResourceManager.GetString("Moisture_Model_Type", resourceCulture);
            }
        }
        
        public static string MoistureCurveConflict {
            get {
                return ResourceManager.GetString("MoistureCurveConflict", resourceCulture);
            }
        }
        
        public static string MoistureCurveCreation {
            get {
                return ResourceManager.GetString("MoistureCurveCreation", resourceCulture);
            }
        }
        
        public static string MoistureCurveEditViewModel_CalibrationTempProperty_The_probe_temperature_at_the_time_the_calibration_was_done__always_degrees_celsius_ {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_CalibrationTempProperty_The_probe_temperature_at_the_time_the_c" +
                        "alibration_was_done__always_degrees_celsius_", resourceCulture);
            }
        }
        
        public static string MoistureCurveEditViewModel_CanSelectOk_Invalid_coefficient {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_CanSelectOk_Invalid_coefficient", resourceCulture);
            }
        }
        
        public static string MoistureCurveEditViewModel_CanSelectOk_Invalid_value_for_ {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_CanSelectOk_Invalid_value_for_", resourceCulture);
            }
        }
        
        public static string MoistureCurveEditViewModel_ConstituentOffsetPropertyDescription {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_ConstituentOffsetPropertyDescription", resourceCulture);
            }
        }
        
        public static string MoistureCurveEditViewModel_CurveLoadErrorCaption {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_CurveLoadErrorCaption", resourceCulture);
            }
        }
        
        public static string MoistureCurveEditViewModel_CurveLoadErrorMessage {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_CurveLoadErrorMessage", resourceCulture);
            }
        }
        
        public static string MoistureCurveEditViewModel_DiscardChanges_Failed_to_reset_moisture_curve__Connection_to_GrainGage_lost_ {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_DiscardChanges_Failed_to_reset_moisture_curve__Connection_to_Grai" +
                        "nGage_lost_", resourceCulture);
            }
        }
        
        public static string MoistureCurveEditViewModel_DiscardChanges_Moisture_curve_load_failed {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_DiscardChanges_Moisture_curve_load_failed", resourceCulture);
            }
        }
        
        public static string MoistureCurveEditViewModel_DiscardChanges_Restoring_Curve__0_ {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_DiscardChanges_Restoring_Curve__0_", resourceCulture);
            }
        }
        
        public static string MoistureCurveEditViewModel_EffectiveCupVolumeProperty_Compensated_Chamber_Volume {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_EffectiveCupVolumeProperty_Compensated_Chamber_Volume", resourceCulture);
            }
        }
        
        public static string MoistureCurveEditViewModel_EffectiveCupVolumeProperty_The_effective_volume_of_the_test_weight_chamber__Calibrated_so_that_test_weights_can_better_match_a_referenced_standard {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_EffectiveCupVolumeProperty_The_effective_volume_of_the_test_wei" +
                        "ght_chamber__Calibrated_so_that_test_weights_can_better_match_a_referenced_stan" +
                        "dard", resourceCulture);
            }
        }
        
        public static string MoistureCurveEditViewModel_EmfProperty_EM_Frequency_coefficient_to_use_when_computing_EM_Test_Weight {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_EmfProperty_EM_Frequency_coefficient_to_use_when_computing_EM_T" +
                        "est_Weight", resourceCulture);
            }
        }
        
        public static string MoistureCurveEditViewModel_EmVProperty_EM_Voltage_coefficient_to_use_when_computing_EM_Test_Weight {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_EmVProperty_EM_Voltage_coefficient_to_use_when_computing_EM_Test" +
                        "_Weight", resourceCulture);
            }
        }
        
        public static string MoistureCurveEditViewModel_EmZProperty_EMZ_coefficient_to_use_when_computing_EM_Test_Weight {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_EmZProperty_EMZ_coefficient_to_use_when_computing_EM_Test_Weight" +
                        "", resourceCulture);
            }
        }
        
        public static string MoistureCurveEditViewModel_FullBucketWeightProperty_Full_Bucket_Weight {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_FullBucketWeightProperty_Full_Bucket_Weight", resourceCulture);
            }
        }
    }
}
