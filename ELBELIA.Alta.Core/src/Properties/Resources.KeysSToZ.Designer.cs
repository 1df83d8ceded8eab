namespace ELBELIA.Alta.Properties {
    public partial class Resource {
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to match a cell assignment to a defined trait.
        /// </summary>
        public static string SmartImportRangeRowNotDeterminedMessage {
            get {
                return ResourceManager.GetString("SmartImportRangeRowNotDeterminedMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to One or more of the following files are missing.
        ///
        ///{0}
        ///{1}
        ///{2}
        ///{3}
        ///
        ///Please ensure the folder &apos;{4}&apos; exists and all of the required files are present..
        /// </summary>
        public static string Something_went_wrong_when_creating_the_map {
            get {
                return ResourceManager.GetString("Something_went_wrong_when_creating_the_map", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SortOrderEqualsParam( {0} ).
        /// </summary>
        public static string SortOrderEqualsParameter_ToString_ {
            get {
                return ResourceManager.GetString("SortOrderEqualsParameter_ToString_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Spatial Attributes.
        /// </summary>
        public static string SpatialAttributes {
            get {
                return ResourceManager.GetString("SpatialAttributes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sp Quad.
        /// </summary>
        public static string SpatialQuadName {
            get {
                return ResourceManager.GetString("SpatialQuadName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bulk density.
        /// </summary>
        public static string StandardBulkDensity {
            get {
                return ResourceManager.GetString("StandardBulkDensity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Moisture.
        /// </summary>
        public static string StandardMoisture {
            get {
                return ResourceManager.GetString("StandardMoisture", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Navigation.
        /// </summary>
        public static string StandardNavigation {
            get {
                return ResourceManager.GetString("StandardNavigation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plot ID.
        /// </summary>
        public static string StandardPlotId_PlotId {
            get {
                return ResourceManager.GetString("StandardPlotId_PlotId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The specified plot id was not found in the loaded map..
        /// </summary>
        public static string StandardPlotIdNotFoundInMap {
            get {
                return ResourceManager.GetString("StandardPlotIdNotFoundInMap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start.
        /// </summary>
        public static string Start {
            get {
                return ResourceManager.GetString("Start", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Starting analysis.
        /// </summary>
        public static string StartingAnalysis {
            get {
                return ResourceManager.GetString("StartingAnalysis", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Starting Plot.
        /// </summary>
        public static string StartingPlot {
            get {
                return ResourceManager.GetString("StartingPlot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Starting Plot:.
        /// </summary>
        public static string StartingPlotColon {
            get {
                return ResourceManager.GetString("StartingPlotColon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Starting Plot ID.
        /// </summary>
        public static string StartingPlotID {
            get {
                return ResourceManager.GetString("StartingPlotID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Starting Plot ID:.
        /// </summary>
        public static string StartingPlotIdColon {
            get {
                return ResourceManager.GetString("StartingPlotIdColon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Starting Range.
        /// </summary>
        public static string StartingRange {
            get {
                return ResourceManager.GetString("StartingRange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Starting Range:.
        /// </summary>
        public static string StartingRangeColon {
            get {
                return ResourceManager.GetString("StartingRangeColon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start range.
        /// </summary>
        public static string StartRange {
            get {
                return ResourceManager.GetString("StartRange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start row.
        /// </summary>
        public static string StartRow {
            get {
                return ResourceManager.GetString("StartRow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Std Plot.
        /// </summary>
        public static string StdPlotId {
            get {
                return ResourceManager.GetString("StdPlotId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stop.
        /// </summary>
        public static string Stop {
            get {
                return ResourceManager.GetString("Stop", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Storage manager must be loaded with a map in order for the export options lightbox to load. Please make sure a map is loaded..
        /// </summary>
        public static string Storage_manager_must_be_loaded_with_a_map_in_order_for_the_export_options_lightbox_to_load {
            get {
                return ResourceManager.GetString("Storage_manager_must_be_loaded_with_a_map_in_order_for_the_export_options_lightbox_to_load", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Storage Location:.
        /// </summary>
        public static string StorageLocation {
            get {
                return ResourceManager.GetString("StorageLocation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to String.
        /// </summary>
        public static string StringType {
            get {
                return ResourceManager.GetString("StringType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Strip Mode.
        /// </summary>
        public static string StripMode {
            get {
                return ResourceManager.GetString("StripMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Submap not found. Unable to load requested file..
        /// </summary>
        public static string Submap_not_found {
            get {
                return ResourceManager.GetString("Submap_not_found", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to submap of.
        /// </summary>
        public static string SubmapOf {
            get {
                return ResourceManager.GetString("SubmapOf", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 中国.
        /// </summary>
        public static string SupportedLanguageChinese {
            get {
                return ResourceManager.GetString("SupportedLanguageChinese", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to English.
        /// </summary>
        public static string SupportedLanguageEnglish {
            get {
                return ResourceManager.GetString("SupportedLanguageEnglish", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Français.
        /// </summary>
        public static string SupportedLanguageFrench {
            get {
                return ResourceManager.GetString("SupportedLanguageFrench", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deutsch.
        /// </summary>
        public static string SupportedLanguageGerman {
            get {
                return ResourceManager.GetString("SupportedLanguageGerman", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Italiano.
        /// </summary>
        public static string SupportedLanguageItalian {
            get {
                return ResourceManager.GetString("SupportedLanguageItalian", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Português.
        /// </summary>
        public static string SupportedLanguagePortuguese {
            get {
                return ResourceManager.GetString("SupportedLanguagePortuguese", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Español.
        /// </summary>
        public static string SupportedLanguageSpanish {
            get {
                return ResourceManager.GetString("SupportedLanguageSpanish", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Make sure the console is back in AUTO mode before you proceed..
        /// </summary>
        public static string SwitchTheConsoleBackToAutoModeToProceedWithHarvest {
            get {
                return ResourceManager.GetString("SwitchTheConsoleBackToAutoModeToProceedWithHarvest", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sync.
        /// </summary>
        public static string Sync {
            get {
                return ResourceManager.GetString("Sync", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Automatically Sync.
        /// </summary>
        public static string Sync_Behavior {
            get {
                return ResourceManager.GetString("Sync_Behavior", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Synchronization in progress.
        /// </summary>
        public static string Synchronization_in_progress {
            get {
                return ResourceManager.GetString("Synchronization_in_progress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A background synchronization attempt was unsuccessful. .
        /// </summary>
        public static string SynchronizationController_A_background_synchronization_attempt_was_unsuccessful_ {
            get {
                return ResourceManager.GetString("SynchronizationController_A_background_synchronization_attempt_was_unsuccessful_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A project backup snapshot has been created..
        /// </summary>
        public static string SynchronizationController_A_project_backup_snapshot_has_been_created {
            get {
                return ResourceManager.GetString("SynchronizationController_A_project_backup_snapshot_has_been_created", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to synchronize database with cloud.  Try again when you have an internet connection..
        /// </summary>
        public static string SynchronizationController_Failed_to_synchronize_database_with_cloud__Check_internet_connection_ {
            get {
                return ResourceManager.GetString("SynchronizationController_Failed_to_synchronize_database_with_cloud__Check_internet_connection_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Synchronizing with cloud.
        /// </summary>
        public static string SynchronizationController_Synchronizing_with_cloud {
            get {
                return ResourceManager.GetString("SynchronizationController_Synchronizing_with_cloud", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You don&apos;t seem to have access to this project.  Please confirm your access level and, if you still have problems, try logging out and back into your account..
        /// </summary>
        public static string SynchronizationController_You_don_t_seem_to_have_access_to_this_project__Please_confirm_your_access_level_and_if_you_still_have_problems_try_logging_out_and_back_into_your_account_ {
            get {
                return ResourceManager.GetString("SynchronizationController_You_don_t_seem_to_have_access_to_this_project__Please_confirm_your_access_level_and_if_you_still_have_problems_try_logging_out_and_back_into_your_account_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You may need to delete your project locally and download it again from the cloud..
        /// </summary>
        public static string SynchronizationController_You_may_need_to_delete_your_project_locally_and_download_it_again_from_the_cloud {
            get {
                return ResourceManager.GetString("SynchronizationController_You_may_need_to_delete_your_project_locally_and_download_it_again_from_the_cloud", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to sync &apos;{0}&apos; with item name &apos;{1}&apos; because: 
        ///{2}.
        /// </summary>
        public static string SynchronizationSession_HandleSyncFailure_because__0_ {
            get {
                return ResourceManager.GetString("SynchronizationSession_HandleSyncFailure_because__0_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Do this for this and all subsequent items: &apos;{0}&apos;?.
        /// </summary>
        public static string SynchronizationSession_HandleSyncFailure_Do_this_for_this_and_all_subsequent_items___0__ {
            get {
                return ResourceManager.GetString("SynchronizationSession_HandleSyncFailure_Do_this_for_this_and_all_subsequent_items___0__", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to error message.
        /// </summary>
        public static string SynchronizationSession_HandleSyncFailure_error_message {
            get {
                return ResourceManager.GetString("SynchronizationSession_HandleSyncFailure_error_message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to on table &apos;{0}&apos;, with item name &apos;{1}&apos;.
        /// </summary>
        public static string SynchronizationSession_HandleSyncFailure_on_table__0__with_item_name__1_ {
            get {
                return ResourceManager.GetString("SynchronizationSession_HandleSyncFailure_on_table__0__with_item_name__1_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Would you like to stop synchronization?.
        /// </summary>
        public static string SynchronizationSessionViewModel_Would_you_like_to_stop_synchronization_ {
            get {
                return ResourceManager.GetString("SynchronizationSessionViewModel_Would_you_like_to_stop_synchronization_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cancelling data synchronization.
        /// </summary>
        public static string SynchronizationStatusViewModel_Cancelling_data_synchronization {
            get {
                return ResourceManager.GetString("SynchronizationStatusViewModel_Cancelling_data_synchronization", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data is being synchronized. Would you like to stop and exit the application?.
        /// </summary>
        public static string SynchronizationStatusViewModel_Data_is_being_synchronized__Would_you_like_to_stop_and_exit_the_application_ {
            get {
                return ResourceManager.GetString("SynchronizationStatusViewModel_Data_is_being_synchronized__Would_you_like_to_stop_and_exit_the_application_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Syncing.
        /// </summary>
        public static string Syncing {
            get {
                return ResourceManager.GetString("Syncing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tare.
        /// </summary>
        public static string Tare {
            get {
                return ResourceManager.GetString("Tare", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Taring {0}.
        /// </summary>
        public static string Taring__0__ {
            get {
                return ResourceManager.GetString("Taring__0__", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Temp.
        /// </summary>
        public static string Temp {
            get {
                return ResourceManager.GetString("Temp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Trait &apos;{0}&apos; is already in the map database.  The system trait is not allowed to replace the map trait if the map trait already exists..
        /// </summary>
        public static string TemplateEditor_UpdateTraits_Trait___0___is_already_in_the_map_database___The_system_trait_is_not_allowed_to_replace_the_map_trait_if_the_map_trait_already_exists {
            get {
                return ResourceManager.GetString("TemplateEditor_UpdateTraits_Trait___0___is_already_in_the_map_database___The_system_trait_is_not_allowed_to_replace_the_map_trait_if_the_map_trait_already_exists", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Something went wrong while saving the Unit Setup Templates..
        /// </summary>
        public static string TemplateErrorMessage {
            get {
                return ResourceManager.GetString("TemplateErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 10 Key.
        /// </summary>
        public static string TenKey {
            get {
                return ResourceManager.GetString("TenKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SHOW ALL.
        /// </summary>
        public static string TenKeyShowAllButton {
            get {
                return ResourceManager.GetString("TenKeyShowAllButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TODAY.
        /// </summary>
        public static string TenKeyTodayButton {
            get {
                return ResourceManager.GetString("TenKeyTodayButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Test Weight.
        /// </summary>
        public static string Test_Weight {
            get {
                return ResourceManager.GetString("Test_Weight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Test weight.
        /// </summary>
        public static string TestWeight {
            get {
                return ResourceManager.GetString("TestWeight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Test weight display.
        /// </summary>
        public static string TestWeightDisplay {
            get {
                return ResourceManager.GetString("TestWeightDisplay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Text.
        /// </summary>
        public static string Text {
            get {
                return ResourceManager.GetString("Text", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The crop model to use for SCiO sensor scans..
        /// </summary>
        public static string The_crop_model_to_use_for_SCiO_sensor_scans_ {
            get {
                return ResourceManager.GetString("The_crop_model_to_use_for_SCiO_sensor_scans_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The CSV data does not include numeric columns to represent Range and Row.  Make sure the columns you are using to represent Range/Row only include numeric values..
        /// </summary>
        public static string The_CSV_data_does_not_include_numeric_columns_to_represent_Range_and_Row___Make_sure_the_columns_you_are_using_to_represent_Range_Row_only_include_numeric_values {
            get {
                return ResourceManager.GetString("The_CSV_data_does_not_include_numeric_columns_to_represent_Range_and_Row___Make_sure_the_columns_you_are_using_to_represent_Range_Row_only_include_numeric_values", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The CSV file header appears to be in an invalid format.  Columns must exist for at least &apos;Range&apos; &amp; &apos;Row&apos;.
        /// </summary>
        public static string The_CSV_file_header_appears_to_be_in_an_invalid_format___Columns_must_exist_for_at_least_Range___Row {
            get {
                return ResourceManager.GetString("The_CSV_file_header_appears_to_be_in_an_invalid_format___Columns_must_exist_for_at_least_Range___Row", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The number of inserts present in the chamber.  Enter a number between 1 and {0}..
        /// </summary>
        public static string The_number_of_inserts_present_in_the_chamber_Description {
            get {
                return ResourceManager.GetString("The_number_of_inserts_present_in_the_chamber_Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The selected chamber calibration is intended for a AllaLix moisture sensor, but a SCiO NIR sensor is connected.  Ensure that you are using a SCiO NIR chamber calibration to collection NIR data..
        /// </summary>
        public static string The_selected_chamber_calibration_is_intended_for_a_AllaLix_moisture_sensor__but_a_SCiO_NIR_sensor_is_connected__Ensure_that_you_are_using_a_SCiO_NIR_chamber_calibration_to_collection_NIR_data_ {
            get {
                return ResourceManager.GetString("The_selected_chamber_calibration_is_intended_for_a_AllaLix_moisture_sensor__but_a_SCiO_NIR_sensor_is_connected__Ensure_that_you_are_using_a_SCiO_NIR_chamber_calibration_to_collection_NIR_data_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The selected chamber calibration is intended for a SCiO NIR sensor, but no SCiO NIR sensor is connected.  Moisture data will not be collected..
        /// </summary>
        public static string The_selected_chamber_calibration_is_intended_for_a_SCiO_NIR_sensor__but_no_SCiO_NIR_sensor_is_connected__Moisture_data_will_not_be_collected_ {
            get {
                return ResourceManager.GetString("The_selected_chamber_calibration_is_intended_for_a_SCiO_NIR_sensor__but_no_SCiO_NIR_sensor_is_" +
                        "connected__Moisture_data_will_not_be_collected_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The calibration failed due to the transition timing out..
        /// </summary>
        public static string TheCalibrationFailedDueToTheTransitionTimingOut {
            get {
                return ResourceManager.GetString("TheCalibrationFailedDueToTheTransitionTimingOut", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The calibration failed to load..
        /// </summary>
        public static string TheCalibrationFailedToLoad {
            get {
                return ResourceManager.GetString("TheCalibrationFailedToLoad", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The calibration failed to load due to a time out..
        /// </summary>
        public static string TheCalibrationFailedToLoadDueToATimeOut {
            get {
                return ResourceManager.GetString("TheCalibrationFailedToLoadDueToATimeOut", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The CircularPatternNavigator does not support Left and Right as primary directions; use Left and Right as secondary directions if you need a 2-D graph direction search..
        /// </summary>
        public static string TheCircularPatternNavigatorDoesNotSupportLeftAndRightAsPrimaryDirections {
            get {
                return ResourceManager.GetString("TheCircularPatternNavigatorDoesNotSupportLeftAndRightAsPrimaryDirections", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The CircularPatternNavigator does not support Right or Left directions as primary directions..
        /// </summary>
        public static string TheCircularPatternNavigatorDoesNotSupportRightOrLeftAsPrimaryDirections {
            get {
                return ResourceManager.GetString("TheCircularPatternNavigatorDoesNotSupportRightOrLeftAsPrimaryDirections", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The CircularPatternNavigator does not support Up or Down as secondary directions; use opposite Vertical/Horizontal directions..
        /// </summary>
        public static string TheCircularPatternNavigatorDoesNotSupportUpOrDownAsSecondaryDirections {
            get {
                return ResourceManager.GetString("TheCircularPatternNavigatorDoesNotSupportUpOrDownAsSecondaryDirections", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The identifier configuration can not be changed when a map is not loaded..
        /// </summary>
        public static string TheIdentifierConfigurationCanNotBeChangedWhenAMapIsNotLoaded {
            get {
                return ResourceManager.GetString("TheIdentifierConfigurationCanNotBeChangedWhenAMapIsNotLoaded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The length must be greater than 0. Use an integer to represent the distance for a given primary direction, which encapsulates the number of spatial nodes associated with consecutive moves along this direction..
        /// </summary>
        public static string TheLengthMustBeGreaterThan0 {
            get {
                return ResourceManager.GetString("TheLengthMustBeGreaterThan0", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The map size must be set before calling start..
        /// </summary>
        public static string TheMapSizeMustBeSetBeforeCallingStart {
            get {
                return ResourceManager.GetString("TheMapSizeMustBeSetBeforeCallingStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There are no exportable attributes..
        /// </summary>
        public static string There_are_no_exportable_attributes {
            get {
                return ResourceManager.GetString("There_are_no_exportable_attributes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The starting primary and secondary directions must be set before calling start..
        /// </summary>
        public static string TheStartingPrimaryAndSecondaryDirectionsMustBeSetBeforeCallingStart {
            get {
                return ResourceManager.GetString("TheStartingPrimaryAndSecondaryDirectionsMustBeSetBeforeCallingStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The starting primary direction {0} can not match the starting secondary direction {1} in the {2}..
        /// </summary>
        public static string TheStartingPrimaryDirectionCanNotMatchTheStartingSecondaryDirection_Navigator_Navigator {
            get {
                return ResourceManager.GetString("TheStartingPrimaryDirectionCanNotMatchTheStartingSecondaryDirection_Navigator_Navigator", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The toolbox failed to load, {0}..
        /// </summary>
        public static string TheToolboxFailedToLoad_LightboxLaunchViewModel_Launch {
            get {
                return ResourceManager.GetString("TheToolboxFailedToLoad_LightboxLaunchViewModel_Launch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The width must be greater than 0. Use an integer to represent the distance for a given secondary direction, which encapsulates the number of spatial nodes associated with consecutive moves along this direction..
        /// </summary>
        public static string TheWidthMustBeGreaterThan0 {
            get {
                return ResourceManager.GetString("TheWidthMustBeGreaterThan0", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Timeout waiting to disable.
        /// </summary>
        public static string TimeoutWaitingToDisable {
            get {
                return ResourceManager.GetString("TimeoutWaitingToDisable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Toolbar Position.
        /// </summary>
        public static string ToolbarPosition {
            get {
                return ResourceManager.GetString("ToolbarPosition", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Trait.
        /// </summary>
        public static string Trait {
            get {
                return ResourceManager.GetString("Trait", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Trait Import Enabled.
        /// </summary>
        public static string Trait_Import_Enabled {
            get {
                return ResourceManager.GetString("Trait_Import_Enabled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Trait must be prefixed with the PickListPrefix.
        /// </summary>
        public static string Trait_must_be_prefixed_with_the_PickListPrefix {
            get {
                return ResourceManager.GetString("Trait_must_be_prefixed_with_the_PickListPrefix", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid Trait Value.
        /// </summary>
        public static string TraitDataViewModel_this_Invalid_Trait_Value {
            get {
                return ResourceManager.GetString("TraitDataViewModel_this_Invalid_Trait_Value", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Trait {{0}}, has existing note taking data. Delete note taking data?.
        /// </summary>
        public static string TraitHasExistingNoteTakingDataFormat {
            get {
                return ResourceManager.GetString("TraitHasExistingNoteTakingDataFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Trait {0} is invalid and cannot be saved..
        /// </summary>
        public static string TraitIsInvalidAndCannotBeSaved {
            get {
                return ResourceManager.GetString("TraitIsInvalidAndCannotBeSaved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred trying to delete Map.
        /// </summary>
        public static string TraitManagerViewModel_ConfirmDeleteTrait_Delete_Map_Error_Occurred {
            get {
                return ResourceManager.GetString("TraitManagerViewModel_ConfirmDeleteTrait_Delete_Map_Error_Occurred", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You are about to delete a trait {{0}}.  This cannot be undone.  Are you sure you want to continue?.
        /// </summary>
        public static string TraitManagerViewModel_DeleteTrait_You_are_about_to_delete_a_trait___0_____This_cannot_be_undone___Are_you_sure_you_want_to_continue_ {
            get {
                return ResourceManager.GetString("TraitManagerViewModel_DeleteTrait_You_are_about_to_delete_a_trait___0_____This_cannot_be_undone___Are_you_sure_you_want_to_continue_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Traits.
        /// </summary>
        public static string Traits {
            get {
                return ResourceManager.GetString("Traits", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add New Trait.
        /// </summary>
        public static string TraitsViewModel_OnLightboxLoad_Add_New_Trait {
            get {
                return ResourceManager.GetString("TraitsViewModel_OnLightboxLoad_Add_New_Trait", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit - {0}.
        /// </summary>
        public static string TraitsViewModel_OnLightboxLoad_Edit____0_ {
            get {
                return ResourceManager.GetString("TraitsViewModel_OnLightboxLoad_Edit____0_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Traits Visible.
        /// </summary>
        public static string TraitsVisible {
            get {
                return ResourceManager.GetString("TraitsVisible", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unit Setup Templates Error.
        /// </summary>
        public static string TraitTemplateErrorCaption {
            get {
                return ResourceManager.GetString("TraitTemplateErrorCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Two samples of different Moisture are required..
        /// </summary>
        public static string Two_samples_of_different_Moisture_are_required {
            get {
                return ResourceManager.GetString("Two_samples_of_different_Moisture_are_required", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type.
        /// </summary>
        public static string Type {
            get {
                return ResourceManager.GetString("Type", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type:.
        /// </summary>
        public static string TypeColon {
            get {
                return ResourceManager.GetString("TypeColon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TypeEqualsParam( {0} ).
        /// </summary>
        public static string TypeEqualsParam {
            get {
                return ResourceManager.GetString("TypeEqualsParam", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TypeEqualsParam( {0} ).
        /// </summary>
        public static string TypeEqualsParameter_ToString_ {
            get {
                return ResourceManager.GetString("TypeEqualsParameter_ToString_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to resume without the grain gage connected.
        /// </summary>
        public static string UnableToResumeWithoutGrainGage {
            get {
                return ResourceManager.GetString("UnableToResumeWithoutGrainGage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Units :.
        /// </summary>
        public static string Units_ExcelMapExporter {
            get {
                return ResourceManager.GetString("Units_ExcelMapExporter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Units.
        /// </summary>
        public static string UnitSetupViewModel_UnitSetupViewModel_Units {
            get {
                return ResourceManager.GetString("UnitSetupViewModel_UnitSetupViewModel_Units", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to the navigation direction is unknown: {0}.
        /// </summary>
        public static string UnknownNavigationDirectionError {
            get {
                return ResourceManager.GetString("UnknownNavigationDirectionError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Spatial navigation is currently not supported for standard exports..
        /// </summary>
        public static string UnknownPlotKeySeq_Parameter_HarvestListView_GetProxyInfo {
            get {
                return ResourceManager.GetString("UnknownPlotKeySeq_Parameter_HarvestListView_GetProxyInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown Trait Type: {0}.
        /// </summary>
        public static string UnknownTraitType__0 {
            get {
                return ResourceManager.GetString("UnknownTraitType__0", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown Trait Type: {0}.
        /// </summary>
        public static string UnknownTraitType_Trait_TypeAsText {
            get {
                return ResourceManager.GetString("UnknownTraitType_Trait_TypeAsText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unsupported Grain Model.
        /// </summary>
        public static string Unsupported_Grain_Model_Activation_Warning_Caption {
            get {
                return ResourceManager.GetString("Unsupported_Grain_Model_Activation_Warning_Caption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The connected grain gauge is not supported by mapping software. In order to continue collecting grain gauge data while mapping, switch your device to manual mode..
        /// </summary>
        public static string Unsupported_Grain_Model_Activation_Warning_Message {
            get {
                return ResourceManager.GetString("Unsupported_Grain_Model_Activation_Warning_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update.
        /// </summary>
        public static string UpdateButtonText {
            get {
                return ResourceManager.GetString("UpdateButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Updated.
        /// </summary>
        public static string Updated {
            get {
                return ResourceManager.GetString("Updated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Updating firmware.
        /// </summary>
        public static string UpdatingFirmware {
            get {
                return ResourceManager.GetString("UpdatingFirmware", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update firmware error on module {0}.
        /// </summary>
        public static string UpdatingModuleFirmwareViewModel_Update_Update_firmware_error_on_module__0_ {
            get {
                return ResourceManager.GetString("UpdatingModuleFirmwareViewModel_Update_Update_firmware_error_on_module__0_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use Emulator.
        /// </summary>
        public static string UseEmulatorButton {
            get {
                return ResourceManager.GetString("UseEmulatorButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use the cycle button to run more samples with this curve, results will show in this window..
        /// </summary>
        public static string UseTheCycleButtonToRunMoreSamplesWithThisCurveResultsWillShowInThisWindow {
            get {
                return ResourceManager.GetString("UseTheCycleButtonToRunMoreSamplesWithThisCurveResultsWillShowInThisWindow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use the plus icon to add additional points to the curve..
        /// </summary>
        public static string UseThePlusIconToAddAdditionalPointsToTheCurve {
            get {
                return ResourceManager.GetString("UseThePlusIconToAddAdditionalPointsToTheCurve", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unit Setup Templates {0} Contains Invalid Characters: / \ : ; ? &lt; &gt; *.
        /// </summary>
        public static string Validation_0_Contains_Invalid_Characters {
            get {
                return ResourceManager.GetString("Validation_0_Contains_Invalid_Characters", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unit Setup Templates {0} Is Required.
        /// </summary>
        public static string Validation_0_Is_Required {
            get {
                return ResourceManager.GetString("Validation_0_Is_Required", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unit Setup Templates {0} Must Be Between {1} - {2}.
        /// </summary>
        public static string Validation_0_Must_Be_Between_1_2 {
            get {
                return ResourceManager.GetString("Validation_0_Must_Be_Between_1_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value exceeds max length of 16.
        /// </summary>
        public static string ValueExceedsLength {
            get {
                return ResourceManager.GetString("ValueExceedsLength", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Version.
        /// </summary>
        public static string Version {
            get {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vertical.
        /// </summary>
        public static string Vertical {
            get {
                return ResourceManager.GetString("Vertical", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vertical Separator.
        /// </summary>
        public static string VerticalSeparator {
            get {
                return ResourceManager.GetString("VerticalSeparator", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to View.
        /// </summary>
        public static string View {
            get {
                return ResourceManager.GetString("View", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Something went wrong when loading the view..
        /// </summary>
        public static string ViewModel_Something_went_wrong_when_loading_the_view {
            get {
                return ResourceManager.GetString("ViewModel_Something_went_wrong_when_loading_the_view", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to and.
        /// </summary>
        public static string ViewModelText_and {
            get {
                return ResourceManager.GetString("ViewModelText_and", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Volt.
        /// </summary>
        public static string Volt {
            get {
                return ResourceManager.GetString("Volt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Voltage.
        /// </summary>
        public static string Voltage {
            get {
                return ResourceManager.GetString("Voltage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Volts.
        /// </summary>
        public static string Volts {
            get {
                return ResourceManager.GetString("Volts", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string Warning {
            get {
                return ResourceManager.GetString("Warning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning received from - {0}.
        /// </summary>
        public static string WarningPanelViewModel_DeviceWarningOccurred_Warning_received_from___0_ {
            get {
                return ResourceManager.GetString("WarningPanelViewModel_DeviceWarningOccurred_Warning_received_from___0_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tare Warning.
        /// </summary>
        public static string WarningPanelViewModel_OnTareWarning_Tare_Warning {
            get {
                return ResourceManager.GetString("WarningPanelViewModel_OnTareWarning_Tare_Warning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string holding a website address.
        /// </summary>
        public static string WebsiteUrlAllalix {
            get {
                return ResourceManager.GetString("WebsiteUrlAllalix", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Weight.
        /// </summary>
        public static string Weight {
            get {
                return ResourceManager.GetString("Weight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to What is your starting location?.
        /// </summary>
        public static string WhatIsYourStartingLocation {
            get {
                return ResourceManager.GetString("WhatIsYourStartingLocation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to When setup is called on {0} with an edit type of &apos;Copy&apos;, a trait must also be provided.
        /// </summary>
        public static string When_setup_is_called_on__0__with_an_edit_type_of__Copy__a_trait_must_also_be_provided {
            get {
                return ResourceManager.GetString("When_setup_is_called_on__0__with_an_edit_type_of__Copy__a_trait_must_also_be_provided", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to When setup is called on {0} with an edit type of &apos;Edit&apos;, a trait must also be provided.
        /// </summary>
        public static string When_setup_is_called_on__0__with_an_edit_type_of__Edit__a_trait_must_also_be_provided {
            get {
                return ResourceManager.GetString("When_setup_is_called_on__0__with_an_edit_type_of__Edit__a_trait_must_also_be_provided", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to .xml .
        /// </summary>
        public static string XmlExtension {
            get {
                return ResourceManager.GetString("XmlExtension", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yes.
        /// </summary>
        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yes.
        /// </summary>
        public static string Yes_Button_Text {
            get {
                return ResourceManager.GetString("Yes_Button_Text", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to YES.
        /// </summary>
        public static string YesInCaps {
            get {
                return ResourceManager.GetString("YesInCaps", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yield.
        /// </summary>
        public static string Yield {
            get {
                return ResourceManager.GetString("Yield", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yield Settings.
        /// </summary>
        public static string YieldSettings {
            get {
                return ResourceManager.GetString("YieldSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yield Settings.
        /// </summary>
        public static string YieldSettingsViewModel_Header_Yield_Settings {
            get {
                return ResourceManager.GetString("YieldSettingsViewModel_Header_Yield_Settings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Maximum Yield.
        /// </summary>
        public static string YieldSettingsViewModel_MaximumYieldDisplayName_Maximum_Yield {
            get {
                return ResourceManager.GetString("YieldSettingsViewModel_MaximumYieldDisplayName_Maximum_Yield", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Minimum Yield.
        /// </summary>
        public static string YieldSettingsViewModel_MinimumYieldDisplayName_Minimum_Yield {
            get {
                return ResourceManager.GetString("YieldSettingsViewModel_MinimumYieldDisplayName_Minimum_Yield", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plot Width.
        /// </summary>
        public static string YieldSettingsViewModel_PlotWidthDisplayName_Plot_Width {
            get {
                return ResourceManager.GetString("YieldSettingsViewModel_PlotWidthDisplayName_Plot_Width", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bulk Density.
        /// </summary>
        public static string YieldSettingsViewModel_StandardBulkDensityDisplayName_Standard_BulkDensity {
            get {
                return ResourceManager.GetString("YieldSettingsViewModel_StandardBulkDensityDisplayName_Standard_BulkDensity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Standard Moisture.
        /// </summary>
        public static string YieldSettingsViewModel_StandardMoistureDisplayName_Standard_Moisture {
            get {
                return ResourceManager.GetString("YieldSettingsViewModel_StandardMoistureDisplayName_Standard_Moisture", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yield Units.
        /// </summary>
        public static string YieldUnits {
            get {
                return ResourceManager.GetString("YieldUnits", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to -0.
        /// </summary>
        public static string ZeroOrNegativeNumberError {
            get {
                return ResourceManager.GetString("ZeroOrNegativeNumberError", resourceCulture);
            }
        }
    }
}
