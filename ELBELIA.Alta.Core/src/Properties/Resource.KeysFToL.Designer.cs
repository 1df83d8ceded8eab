namespace ELBELIA.Alta.Properties {
    public partial class Resource {
        
        public static string FirmwareUpdatingViewModel_OnFirmwareUpdating_Firmware_update_complete {
            get {
                return ResourceManager.GetString("FirmwareUpdatingViewModel_OnFirmwareUpdating_Firmware_update_complete", resourceCulture);
            }
        }
        
        public static string FirmwareUpdatingViewModel_OnFirmwareUpdating_Update_Complete {
            get {
                return ResourceManager.GetString("FirmwareUpdatingViewModel_OnFirmwareUpdating_Update_Complete", resourceCulture);
            }
        }
        
        public static string FirmwareUpdatingViewModel_OnLightboxLoad_Cannot_determine_modules_to_update {
            get {
                return ResourceManager.GetString("FirmwareUpdatingViewModel_OnLightboxLoad_Cannot_determine_modules_to_update", resourceCulture);
            }
        }
        
        public static string FirmwareUpdatingViewModel_OnLightboxLoad_Cannot_find_firmware_file_to_use_in_update {
            get {
                return ResourceManager.GetString("FirmwareUpdatingViewModel_OnLightboxLoad_Cannot_find_firmware_file_to_use_in_update", resourceCulture);
            }
        }
        
        public static string FirmwareUpdatingViewModel_OnLightboxLoad_Firmware_Update {
            get {
                return ResourceManager.GetString("FirmwareUpdatingViewModel_OnLightboxLoad_Firmware_Update", resourceCulture);
            }
        }
        
        public static string FirmwareUpdatingViewModel_OnLightboxLoad_Unable_to_perform_firmware_update_because_device_does_not_exist_ {
            get {
                return ResourceManager.GetString("FirmwareUpdatingViewModel_OnLightboxLoad_Unable_to_perform_firmware_update_because_device_does_not_exist_", resourceCulture);
            }
        }
        
        public static string FirmwareUpdatingViewModel_PromptUpdateFirmware_All_modules_currently_have_firmware_version__0____Do_you_want_to_re_flash_the_firmware_with_this_version_again_ {
            get {
                return ResourceManager.GetString("FirmwareUpdatingViewModel_PromptUpdateFirmware_All_modules_currently_have_firmware_version__0____Do_you_want_to_re_flash_the_firmware_with_this_version_again_", resourceCulture);
            }
        }
        
        public static string FirmwareUpdatingViewModel_PromptUpdateFirmware_Firmware_Update_Error {
            get {
                return ResourceManager.GetString("FirmwareUpdatingViewModel_PromptUpdateFirmware_Firmware_Update_Error", resourceCulture);
            }
        }
        
        public static string FirmwareUpdatingViewModel_PromptUpdateFirmware_Update_Firmware {
            get {
                return ResourceManager.GetString("FirmwareUpdatingViewModel_PromptUpdateFirmware_Update_Firmware", resourceCulture);
            }
        }
        
        public static string FirmwareUpdatingViewModel_PromptUpdateFirmware_Update_firmware_to__0___1_ {
            get {
                return ResourceManager.GetString("FirmwareUpdatingViewModel_PromptUpdateFirmware_Update_firmware_to__0___1_", resourceCulture);
            }
        }
        
        public static string Floating {
            get {
                return ResourceManager.GetString("Floating", resourceCulture);
            }
        }
        
        public static string FloatType {
            get {
                return ResourceManager.GetString("FloatType", resourceCulture);
            }
        }
        
        public static string Format_Failed_to_repair__0_ {
            get {
                return ResourceManager.GetString("Format_Failed_to_repair__0_", resourceCulture);
            }
        }
        
        public static string FourRow {
            get {
                return ResourceManager.GetString("FourRow", resourceCulture);
            }
        }
        
        public static string FourRowGenerationViewModel_Saving_plots___ {
            get {
                return ResourceManager.GetString("FourRowGenerationViewModel_Saving_plots___", resourceCulture);
            }
        }
        
        public static string GrainGageAttachments {
            get {
                return ResourceManager.GetString("GrainGageAttachments", resourceCulture);
            }
        }
        
        public static string GraphQuadName {
            get {
                return ResourceManager.GetString("GraphQuadName", resourceCulture);
            }
        }
        
        public static string H2ChamberCalibration_Description_Moisture___TestWeight_Calibration {
            get {
                return ResourceManager.GetString("H2ChamberCalibration_Description_Moisture___TestWeight_Calibration", resourceCulture);
            }
        }
        
        public static string H2GrainGageDeviceCreator_CreatePlugin_ {
            get {
                return ResourceManager.GetString("H2GrainGageDeviceCreator_CreatePlugin_", resourceCulture);
            }
        }
        
        public static string H2GrainGageDeviceCreator_CreatePlugin_BETA_SOFTWARE {
            get {
                return ResourceManager.GetString("H2GrainGageDeviceCreator_CreatePlugin_BETA_SOFTWARE", resourceCulture);
            }
        }
        
        public static string H2GrainGageDeviceCreator_InvalidateGrainGageTypeForTitlebar___Emulated_Mode_ {
            get {
                return ResourceManager.GetString("H2GrainGageDeviceCreator_InvalidateGrainGageTypeForTitlebar___Emulated_Mode_", resourceCulture);
            }
        }
        
        public static string H2HarvestSetup_ConfigureHarvest_Loading_Chamber_Calibration {
            get {
                return ResourceManager.GetString("H2HarvestSetup_ConfigureHarvest_Loading_Chamber_Calibration", resourceCulture);
            }
        }
        
        public static string H2HarvestSetup_ConfigureHarvest_Missing_Data {
            get {
                return ResourceManager.GetString("H2HarvestSetup_ConfigureHarvest_Missing_Data", resourceCulture);
            }
        }
        
        public static string H2HarvestSetup_ConfigureHarvest_Moisture_and_Test_Weight_data_will_not_be_collected__If_this_was_not_intended_please_exit_Harvest_and_ensure_Moisture_and_Test_Weight_are_selected_for_data_capture_via_Harvest_Setup_ {
            get {
                return ResourceManager.GetString("H2HarvestSetup_ConfigureHarvest_Moisture_and_Test_Weight_data_will_not_be_collected__If_this_was_not_intended_please_exit_Harvest_and_ensure_Moisture_and_Test_Weight_are_selected_for_data_capture_via_Harvest_Setup_", resourceCulture);
            }
        }
        
        public static string H2HarvestSetup_ConfigureHarvest_Moisture_data_will_not_be_collected__If_this_was_not_intended_please_exit_Harvest_and_ensure_Moisture_is_selected_for_data_capture_via_Harvest_Setup_ {
            get {
                return ResourceManager.GetString("H2HarvestSetup_ConfigureHarvest_Moisture_data_will_not_be_collected__If_this_was_not_intended_please_exit_Harvest_and_ensure_Moisture_is_selected_for_data_capture_via_Harvest_Setup_", resourceCulture);
            }
        }
        
        public static string H2HarvestSetup_ConfigureHarvest_Selected_chamber_calibration_is_not_calibrated__Please_run_a_chamber_calibration_routine_before_entering_harvest_ {
            get {
                return ResourceManager.GetString("H2HarvestSetup_ConfigureHarvest_Selected_chamber_calibration_is_not_calibrated__Please_run_a_chamber_calibration_routine_before_entering_harvest_", resourceCulture);
            }
        }
        
        public static string H2HarvestSetup_ConfigureHarvest_Test_Weight_data_will_not_be_collected__If_this_was_not_intended_please_exit_Harvest_and_ensure_Test_Weight_is_selected_for_data_capture_via_Harvest_Setup {
            get {
                return ResourceManager.GetString("H2HarvestSetup_ConfigureHarvest_Test_Weight_data_will_not_be_collected__If_this_was_not_intended_please_exit_Harvest_and_ensure_Test_Weight_is_selected_for_data_capture_via_Harvest_Setup", resourceCulture);
            }
        }
        
        public static string H2HarvestSetup_ConfigureHarvest_The_selected_curve_is_configured_to_use_the_H2_Moisture_2_0_model_but_has_not_been_calibrated__Moisture_data_may_be_inaccurate_until_a_calibration_is_performed_ {
            get {
                return ResourceManager.GetString("H2HarvestSetup_ConfigureHarvest_The_selected_curve_is_configured_to_use_the_H2_Moisture_2_0_model_but_has_not_been_calibrated__Moisture_data_may_be_inaccurate_until_a_calibration_is_performed_", resourceCulture);
            }
        }
        
        public static string H2HarvestSetup_ConfigureHarvest_Uncalibrated_H2_Moisture_2_0 {
            get {
                return ResourceManager.GetString("H2HarvestSetup_ConfigureHarvest_Uncalibrated_H2_Moisture_2_0", resourceCulture);
            }
        }
        
        public static string H2HarvestSetup_GetHarvestSetupScreens_Select_Chamber_Calibration {
            get {
                return ResourceManager.GetString("H2HarvestSetup_GetHarvestSetupScreens_Select_Chamber_Calibration", resourceCulture);
            }
        }
        
        public static string H2SettingsProvider_ShowSaveAsDialog_Export_Current_GrainGage_Settings {
            get {
                return ResourceManager.GetString("H2SettingsProvider_ShowSaveAsDialog_Export_Current_GrainGage_Settings", resourceCulture);
            }
        }
        
        public static string HardDriveDangerouslyFullExitHarvest__0__ {
            get {
                return ResourceManager.GetString("HardDriveDangerouslyFullExitHarvest__0__", resourceCulture);
            }
        }
        
        public static string HardDriveDangerouslyFullHarvestNotAvailable__0__ {
            get {
                return ResourceManager.GetString("HardDriveDangerouslyFullHarvestNotAvailable__0__", resourceCulture);
            }
        }
        
        public static string Harvest {
            get {
                return ResourceManager.GetString("Harvest", resourceCulture);
            }
        }
        
        public static string Harvest_Sequence {
            get {
                return ResourceManager.GetString("Harvest_Sequence", resourceCulture);
            }
        }
        
        public static string HarvestCollectionTime {
            get {
                return ResourceManager.GetString("HarvestCollectionTime", resourceCulture);
            }
        }
        
        public static string HarvestEnable_CurveNotConfiguredErrorMessage {
            get {
                return ResourceManager.GetString("HarvestEnable_CurveNotConfiguredErrorMessage", resourceCulture);
            }
        }
        
        public static string HarvestEnable_LastCurveNotAvailableErrorMessage {
            get {
                return ResourceManager.GetString("HarvestEnable_LastCurveNotAvailableErrorMessage", resourceCulture);
            }
        }
        
        public static string HarvestEnableViewModel_ActiveLicenseRequired {
            get {
                return ResourceManager.GetString("HarvestEnableViewModel_ActiveLicenseRequired", resourceCulture);
            }
        }
        
        public static string HarvestEnableViewModel_EnableHarvest_A_GrainGage_has_not_been_enabled_ {
            get {
                return ResourceManager.GetString("HarvestEnableViewModel_EnableHarvest_A_GrainGage_has_not_been_enabled_", resourceCulture);
            }
        }
        
        public static string HarvestEnableViewModel_EnableHarvest_Harvest_enabling_payload_was_null_ {
            get {
                return ResourceManager.GetString("HarvestEnableViewModel_EnableHarvest_Harvest_enabling_payload_was_null_", resourceCulture);
            }
        }
        
        public static string HarvestEnableViewModel_EnableHarvest_Loading_harvest_view___ {
            get {
                return ResourceManager.GetString("HarvestEnableViewModel_EnableHarvest_Loading_harvest_view___", resourceCulture);
            }
        }
        
        public static string HarvestEnableViewModel_EnableHarvest_Loading_template___ {
            get {
                return ResourceManager.GetString("HarvestEnableViewModel_EnableHarvest_Loading_template___", resourceCulture);
            }
        }
        
        public static string HarvestEnableViewModel_EnableHarvest_Storing_setup_information___ {
            get {
                return ResourceManager.GetString("HarvestEnableViewModel_EnableHarvest_Storing_setup_information___", resourceCulture);
            }
        }
        
        public static string HarvestEnableViewModel_HandleHarvestSetupMessage_Error_Enabling_Harvest {
            get {
                return ResourceManager.GetString("HarvestEnableViewModel_HandleHarvestSetupMessage_Error_Enabling_Harvest", resourceCulture);
            }
        }
        
        public static string HarvestEnableViewModel_RunCollectionSetupScript_The_GrainGage_s_does_not_have_a_setup_script_ {
            get {
                return ResourceManager.GetString("HarvestEnableViewModel_RunCollectionSetupScript_The_GrainGage_s_does_not_have_a_setup_script_", resourceCulture);
            }
        }
        
        public static string HarvestScreenManager_HarvestScreenManager_Only_1_Harvest_screen_manager_is_allowed_to_be_instantiated_at_a_time___Please_dispose_the_other_screen_manager_before_creating_a_new_one__Currently_a_type__0__exists_as_the_manager_with_hashcode__1_ {
            get {
                return ResourceManager.GetString("HarvestScreenManager_HarvestScreenManager_Only_1_Harvest_screen_manager_is_allowed_to_be_instantiated_at_a_time___Please_dispose_the_other_screen_manager_before_creating_a_new_one__Currently_a_type__0__exists_as_the_manager_with_hashcode__1_", resourceCulture);
            }
        }
        
        public static string HarvestSetup_InvalidCollectionMode {
            get {
                return ResourceManager.GetString("HarvestSetup_InvalidCollectionMode", resourceCulture);
            }
        }
        
        public static string HarvestSetup_NoCollectionModeFound {
            get {
                return ResourceManager.GetString("HarvestSetup_NoCollectionModeFound", resourceCulture);
            }
        }
        
        public static string HarvestSetup_PlotCollectorDoesNotSupportHarvest {
            get {
                return ResourceManager.GetString("HarvestSetup_PlotCollectorDoesNotSupportHarvest", resourceCulture);
            }
        }
        
        public static string HarvestSetupData_ValidateRange_Physical_range_must_be_less_than_ranges_deep_ {
            get {
                return ResourceManager.GetString("HarvestSetupData_ValidateRange_Physical_range_must_be_less_than_ranges_deep_", resourceCulture);
            }
        }
        
        public static string HarvestSetupData_ValidateRange_range_must_be_a_number {
            get {
                return ResourceManager.GetString("HarvestSetupData_ValidateRange_range_must_be_a_number", resourceCulture);
            }
        }
        
        public static string HarvestSetupData_ValidateRange_Range_must_be_greater_than_or_equal_to_0_ {
            get {
                return ResourceManager.GetString("HarvestSetupData_ValidateRange_Range_must_be_greater_than_or_equal_to_0_", resourceCulture);
            }
        }
        
        public static string HarvestSetupData_ValidateRow_Physical_row_must_be_a_number_ {
            get {
                return ResourceManager.GetString("HarvestSetupData_ValidateRow_Physical_row_must_be_a_number_", resourceCulture);
            }
        }
        
        public static string HarvestSetupData_ValidateRow_Physical_row_must_be_greater_than_or_equal_to_0_ {
            get {
                return ResourceManager.GetString("HarvestSetupData_ValidateRow_Physical_row_must_be_greater_than_or_equal_to_0_", resourceCulture);
            }
        }
        
        public static string HarvestSetupData_ValidateRow_Physical_row_must_be_less_than_rows_wide_ {
            get {
                return ResourceManager.GetString("HarvestSetupData_ValidateRow_Physical_row_must_be_less_than_rows_wide_", resourceCulture);
            }
        }
        
        public static string HarvestSetupHeaderFormat {
            get {
                return ResourceManager.GetString("HarvestSetupHeaderFormat", resourceCulture);
            }
        }
        
        public static string HarvestSetupPayload_EnableCustomTrait_Custom_traits_are_not_enabled_ {
            get {
                return ResourceManager.GetString("HarvestSetupPayload_EnableCustomTrait_Custom_traits_are_not_enabled_", resourceCulture);
            }
        }
        
        public static string HarvestSetupViewModel_StartHarvest_Harvest_Setup_Error {
            get {
                return ResourceManager.GetString("HarvestSetupViewModel_StartHarvest_Harvest_Setup_Error", resourceCulture);
            }
        }
        
        public static string HarvestSetupViewModel_StartHarvest_The_console_must_be_in_auto_mode_before_harvest_can_be_started_ {
            get {
                return ResourceManager.GetString("HarvestSetupViewModel_StartHarvest_The_console_must_be_in_auto_mode_before_harvest_can_be_started_", resourceCulture);
            }
        }
        
        public static string HarvestSetupViewModel_StartHarvest_The_starting_plot_is_outside_the_sub_map_boundaries_ {
            get {
                return ResourceManager.GetString("HarvestSetupViewModel_StartHarvest_The_starting_plot_is_outside_the_sub_map_boundaries_", resourceCulture);
            }
        }
        
        public static string HarvestSetupViewModel_StartHarvest_Unable_to_startPosition_harvest_ {
            get {
                return ResourceManager.GetString("HarvestSetupViewModel_StartHarvest_Unable_to_startPosition_harvest_", resourceCulture);
            }
        }
        
        public static string HarvestViewModel_DisplayOverwriteMessage_Change_Location {
            get {
                return ResourceManager.GetString("HarvestViewModel_DisplayOverwriteMessage_Change_Location", resourceCulture);
            }
        }
        
        public static string HarvestViewModel_DisplayOverwriteMessage_Plot__0__1__2__has_data__If_you_cycle__it_will_be_overwritten_ {
            get {
                return ResourceManager.GetString("HarvestViewModel_DisplayOverwriteMessage_Plot__0__1__2__has_data__If_you_cycle__it_will_be_overwritten_", resourceCulture);
            }
        }
        
        public static string HarvestViewModel_DisplayOverwriteMessage_Plot__0__has_data___If_you_cycle__it_will_be_overwritten_ {
            get {
                return ResourceManager.GetString("HarvestViewModel_DisplayOverwriteMessage_Plot__0__has_data___If_you_cycle__it_will_be_overwritten_", resourceCulture);
            }
        }
        
        public static string HarvestViewModel_DisplayOverwriteMessage_Warning___Plot_contains_Data {
            get {
                return ResourceManager.GetString("HarvestViewModel_DisplayOverwriteMessage_Warning___Plot_contains_Data", resourceCulture);
            }
        }
        
        public static string HarvestViewModel_HandleNotifications_Are_you_sure_ {
            get {
                return ResourceManager.GetString("HarvestViewModel_HandleNotifications_Are_you_sure_", resourceCulture);
            }
        }
        
        public static string HarvestViewModel_HandleNotifications_Device_is_cycling {
            get {
                return ResourceManager.GetString("HarvestViewModel_HandleNotifications_Device_is_cycling", resourceCulture);
            }
        }
        
        public static string HarvestViewModel_HandleNotifications_Do_you_want_to_return_to_the_main_menu_ {
            get {
                return ResourceManager.GetString("HarvestViewModel_HandleNotifications_Do_you_want_to_return_to_the_main_menu_", resourceCulture);
            }
        }
        
        public static string HarvestViewModel_HandleNotifications_Returning_to_the_main_menu_is_not_allowed_while_the_device_is_cycling___Please_end_the_current_plot_before_returning_to_the_main_menu_ {
            get {
                return ResourceManager.GetString("HarvestViewModel_HandleNotifications_Returning_to_the_main_menu_is_not_allowed_while_the_device_is_cycling___Please_end_the_current_plot_before_returning_to_the_main_menu_", resourceCulture);
            }
        }
        
        public static string HarvestViewModel_NavigatorNavigationPathCompleted_Navigation_Pattern_Completed {
            get {
                return ResourceManager.GetString("HarvestViewModel_NavigatorNavigationPathCompleted_Navigation_Pattern_Completed", resourceCulture);
            }
        }
        
        public static string HarvestViewModel_NavigatorNavigationPathCompleted_The_navigator_has_reached_the_end_of_the_navigation_pattern_ {
            get {
                return ResourceManager.GetString("HarvestViewModel_NavigatorNavigationPathCompleted_The_navigator_has_reached_the_end_of_the_navigation_pattern_", resourceCulture);
            }
        }
        
        public static string HarvestViewModel_WhenNavigationPathCompletes_End_Harvest {
            get {
                return ResourceManager.GetString("HarvestViewModel_WhenNavigationPathCompletes_End_Harvest", resourceCulture);
            }
        }
        
        public static string HeatMapLegendViewModel_HeatMapLegendViewModel_Above_ {
            get {
                return ResourceManager.GetString("HeatMapLegendViewModel_HeatMapLegendViewModel_Above_", resourceCulture);
            }
        }
        
        public static string HeatMapLegendViewModel_HeatMapLegendViewModel_Below_ {
            get {
                return ResourceManager.GetString("HeatMapLegendViewModel_HeatMapLegendViewModel_Below_", resourceCulture);
            }
        }
        
        public static string HeatMapSettingsHeaderFormat {
            get {
                return ResourceManager.GetString("HeatMapSettingsHeaderFormat", resourceCulture);
            }
        }
        
        public static string Horizontal {
            get {
                return ResourceManager.GetString("Horizontal", resourceCulture);
            }
        }
        
        public static string HoursAgo {
            get {
                return ResourceManager.GetString("HoursAgo", resourceCulture);
            }
        }
        
        public static string ID1 {
            get {
                return ResourceManager.GetString("ID1", resourceCulture);
            }
        }
        
        public static string ID1_And_ID2 {
            get {
                return ResourceManager.GetString("ID1_And_ID2", resourceCulture);
            }
        }
        
        public static string ID1_ID2_And_ID3 {
            get {
                return ResourceManager.GetString("ID1_ID2_And_ID3", resourceCulture);
            }
        }
        
        public static string IdentifierData_PlotId_Zero_or_negitive_number_error {
            get {
                return ResourceManager.GetString("IdentifierData_PlotId_Zero_or_negitive_number_error", resourceCulture);
            }
        }
        
        public static string IdentifierFilterLegend_CreateLegend_Matching_plot {
            get {
                return ResourceManager.GetString("IdentifierFilterLegend_CreateLegend_Matching_plot", resourceCulture);
            }
        }
        
        public static string IdentifierFilterSettingsViewModel_Header_Identifier_Filter_Settings {
            get {
                return ResourceManager.GetString("IdentifierFilterSettingsViewModel_Header_Identifier_Filter_Settings", resourceCulture);
            }
        }
        
        public static string IdentifierFilterSettingsViewModel_IdentifierFilterSettingsViewModel_Search_Comparison {
            get {
                return ResourceManager.GetString("IdentifierFilterSettingsViewModel_IdentifierFilterSettingsViewModel_Search_Comparison", resourceCulture);
            }
        }
        
        public static string IdentifierFilterSettingsViewModel_IdentifierFilterSettingsViewModel_Search_Criteria {
            get {
                return ResourceManager.GetString("IdentifierFilterSettingsViewModel_IdentifierFilterSettingsViewModel_Search_Criteria", resourceCulture);
            }
        }
        
        public static string IdentifierFilterSettingsViewModel_IdentifierFilterSettingsViewModel_Select_Identifier {
            get {
                return ResourceManager.GetString("IdentifierFilterSettingsViewModel_IdentifierFilterSettingsViewModel_Select_Identifier", resourceCulture);
            }
        }
        
        public static string Identifiers {
            get {
                return ResourceManager.GetString("Identifiers", resourceCulture);
            }
        }
        
        public static string IdVisibility {
            get {
                return ResourceManager.GetString("IdVisibility", resourceCulture);
            }
        }
        
        public static string Import_Error {
            get {
                return ResourceManager.GetString("Import_Error", resourceCulture);
            }
        }
        
        public static string Import_Failed {
            get {
                return ResourceManager.GetString("Import_Failed", resourceCulture);
            }
        }
        
        public static string Import_file_contained__0__errors__Import_may_have_been_invalid_ {
            get {
                return ResourceManager.GetString("Import_file_contained__0__errors__Import_may_have_been_invalid_", resourceCulture);
            }
        }
        
        public static string Import4RowDescription {
            get {
                return ResourceManager.GetString("Import4RowDescription", resourceCulture);
            }
        }
        
        public static string ImportCancelled {
            get {
                return ResourceManager.GetString("ImportCancelled", resourceCulture);
            }
        }
        
        public static string ImportErrorOcurredAroundLine_0_About_1_ThroughTheFile {
            get {
                return ResourceManager.GetString("ImportErrorOcurredAroundLine_0_About_1_ThroughTheFile", resourceCulture);
            }
        }
        
        public static string ImportFileIsTooLargeMessage {
            get {
                return ResourceManager.GetString("ImportFileIsTooLargeMessage", resourceCulture);
            }
        }
        
        public static string Importing {
            get {
                return ResourceManager.GetString("Importing", resourceCulture);
            }
        }
        
        public static string ImportingFormat {
            get {
                return ResourceManager.GetString("ImportingFormat", resourceCulture);
            }
        }
        
        public static string ImportMapFromFile {
            get {
                return ResourceManager.GetString("ImportMapFromFile", resourceCulture);
            }
        }
        
        public static string ImportSuccessfulFormat {
            get {
                return ResourceManager.GetString("ImportSuccessfulFormat", resourceCulture);
            }
        }
        
        public static string ImportToolboxHeaderFormat {
            get {
                return ResourceManager.GetString("ImportToolboxHeaderFormat", resourceCulture);
            }
        }
        
        public static string ImportToolboxViewModel_FillinMapInformation_Imported_from___0_ {
            get {
                return ResourceManager.GetString("ImportToolboxViewModel_FillinMapInformation_Imported_from___0_", resourceCulture);
            }
        }
        
        public static string ImportToolboxViewModel_OnCreateMapCompleted_Import_error {
            get {
                return ResourceManager.GetString("ImportToolboxViewModel_OnCreateMapCompleted_Import_error", resourceCulture);
            }
        }
        
        public static string ImportToolboxViewModel_ValidateRangeRow_Range_value_must_be_between_0_999 {
            get {
                return ResourceManager.GetString("ImportToolboxViewModel_ValidateRangeRow_Range_value_must_be_between_0_999", resourceCulture);
            }
        }
        
        public static string ImportToolboxViewModel_ValidateRangeRow_Row_value_must_be_between_0_999 {
            get {
                return ResourceManager.GetString("ImportToolboxViewModel_ValidateRangeRow_Row_value_must_be_between_0_999", resourceCulture);
            }
        }
        
        public static string ImportToolboxViewModel_ValidateRangeRow_Starting_row_must_be_between__0__ {
            get {
                return ResourceManager.GetString("ImportToolboxViewModel_ValidateRangeRow_Starting_row_must_be_between__0__", resourceCulture);
            }
        }
        
        public static string IncludeCycleData2 {
            get {
                return ResourceManager.GetString("IncludeCycleData2", resourceCulture);
            }
        }
        
        public static string IncludeInExport {
            get {
                return ResourceManager.GetString("IncludeInExport", resourceCulture);
            }
        }
        
        public static string IncompatibleDevice {
            get {
                return ResourceManager.GetString("IncompatibleDevice", resourceCulture);
            }
        }
        
        public static string IncompatibleFirmwareErrorMessage {
            get {
                return ResourceManager.GetString("IncompatibleFirmwareErrorMessage", resourceCulture);
            }
        }
        
        public static string IncreaseColors {
            get {
                return ResourceManager.GetString("IncreaseColors", resourceCulture);
            }
        }
        
        public static string Info {
            get {
                return ResourceManager.GetString("Info", resourceCulture);
            }
        }
        
        public static string InfoQuadName {
            get {
                return ResourceManager.GetString("InfoQuadName", resourceCulture);
            }
        }
        
        public static string InitiateFactoryResetMessage {
            get {
                return ResourceManager.GetString("InitiateFactoryResetMessage", resourceCulture);
            }
        }
        
        public static string InToolbar {
            get {
                return ResourceManager.GetString("InToolbar", resourceCulture);
            }
        }
        
        public static string IntType {
            get {
                return ResourceManager.GetString("IntType", resourceCulture);
            }
        }
        
        public static string Invalid_Calibration {
            get {
                return ResourceManager.GetString("Invalid_Calibration", resourceCulture);
            }
        }
        
        public static string Invalid_curve_generated___Please_attempt_calibration_again {
            get {
                return ResourceManager.GetString("Invalid_curve_generated___Please_attempt_calibration_again", resourceCulture);
            }
        }
        
        public static string Invalid_wet_sample___Voltage_read_higher_than_the_dry_sample___Try_running_the_wet_sample_again {
            get {
                return ResourceManager.GetString("Invalid_wet_sample___Voltage_read_higher_than_the_dry_sample___Try_running_the_wet_sample_again", resourceCulture);
            }
        }
        
        public static string InvalidRangeValue {
            get {
                return ResourceManager.GetString("InvalidRangeValue", resourceCulture);
            }
        }
        
        public static string InvalidRowValue {
            get {
                return ResourceManager.GetString("InvalidRowValue", resourceCulture);
            }
        }
        
        public static string InvalidValue {
            get {
                return ResourceManager.GetString("InvalidValue", resourceCulture);
            }
        }
        
        public static string InviteUsersToProjectViewModel_Failed_to_load_the_users_that_share_your_organization {
            get {
                return ResourceManager.GetString("InviteUsersToProjectViewModel_Failed_to_load_the_users_that_share_your_organization", resourceCulture);
            }
        }
        
        public static string InviteUsersToProjectViewModel_Failed_to_validate_user_account__Ensure_internet_connection_and_please_try_again {
            get {
                return ResourceManager.GetString("InviteUsersToProjectViewModel_Failed_to_validate_user_account__Ensure_internet_connection_and_please_try_again", resourceCulture);
            }
        }
        
        public static string InviteUsersToProjectViewModel_Loading_users {
            get {
                return ResourceManager.GetString("InviteUsersToProjectViewModel_Loading_users", resourceCulture);
            }
        }
        
        public static string InviteUsersToProjectViewModel_The_creator_of_the_project_is_added_by_default {
            get {
                return ResourceManager.GetString("InviteUsersToProjectViewModel_The_creator_of_the_project_is_added_by_default", resourceCulture);
            }
        }
        
        public static string InviteUsersToProjectViewModel_The_user_with_email__0__hasn_t_created_an_account_yet__Please_have_them_create_an_account_first_before_inviting_them_to_a_project_ {
            get {
                return ResourceManager.GetString("InviteUsersToProjectViewModel_The_user_with_email__0__hasn_t_created_an_account_yet__Please_have_them_create_an_account_first_before_inviting_them_to_a_project_", resourceCulture);
            }
        }
        
        public static string InviteUsersToProjectViewModel_Users_haven_t_been_invited_yet__Are_you_sure_you_want_to_cancel_ {
            get {
                return ResourceManager.GetString("InviteUsersToProjectViewModel_Users_haven_t_been_invited_yet__Are_you_sure_you_want_to_cancel_", resourceCulture);
            }
        }
        
        public static string InviteUsersToProjectViewModel_Validating_user_account {
            get {
                return ResourceManager.GetString("InviteUsersToProjectViewModel_Validating_user_account", resourceCulture);
            }
        }
        
        public static string InviteUsersToProjectViewModels_Subscription_users_could_not_be_loaded__You_may_need_to_sign_in_to_your_account_again_ {
            get {
                return ResourceManager.GetString("InviteUsersToProjectViewModels_Subscription_users_could_not_be_loaded__You_may_need_to_sign_in_to_your_account_again_", resourceCulture);
            }
        }
        
        public static string Is_Admin {
            get {
                return ResourceManager.GetString("Is_Admin", resourceCulture);
            }
        }
        
        public static string IsExactly {
            get {
                return ResourceManager.GetString("IsExactly", resourceCulture);
            }
        }
        
        public static string JuniperCopyright {
            get {
                return ResourceManager.GetString("JuniperCopyright", resourceCulture);
            }
        }
        
        public static string KeepInCloud {
            get {
                return ResourceManager.GetString("KeepInCloud", resourceCulture);
            }
        }
        
        public static string LanguageSetupViewModel_SaveLanguageSettings_Do_you_want_to_restart_the_application_using_the_selected_language__0_ {
            get {
                return ResourceManager.GetString("LanguageSetupViewModel_SaveLanguageSettings_Do_you_want_to_restart_the_application_using_the_selected_language__0_", resourceCulture);
            }
        }
        
        public static string Large {
            get {
                return ResourceManager.GetString("Large", resourceCulture);
            }
        }
        
        public static string LargeImportFile {
            get {
                return ResourceManager.GetString("LargeImportFile", resourceCulture);
            }
        }
        
        public static string LargeImportFileWarningMessage {
            get {
                return ResourceManager.GetString("LargeImportFileWarningMessage", resourceCulture);
            }
        }
    }
}
