namespace ELBELIA.Alta.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Resource {
        
        /// <summary>
        ///   Looks up a localized string similar to The reference weight used to consider the bucket full.  This setting, along with the trip point, indicates the amount of weight required in the bucket for a cycle to trip..
        /// </summary>
        public static string MoistureCurveEditViewModel_FullBucketWeightProperty_The_reference_weight_used_to_consider_the_bucket_full__This_setting__along_with_the_trip_point__indicates_the_amount_of_weight_required_in_the_bucket_for_a_cycle_to_trip_ {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_FullBucketWeightProperty_The_reference_weight_used_to_consider_t" +
                        "he_bucket_full__This_setting__along_with_the_trip_point__indicates_the_amount_" +
                        "of_weight_required_in_the_bucket_for_a_cycle_to_trip_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Full Chamber Weight.
        /// </summary>
        public static string MoistureCurveEditViewModel_FullChamberWeightProperty_Full_Chamber_Weight {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_FullChamberWeightProperty_Full_Chamber_Weight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The reference weight used to consider the chamber full.  This setting, along with the chamber head room, indicates the minimum amount of weight required in the bucket for the moisture and testweight to be included in the cycle totals.  Also, this is the threshold that determines if there is enough weight to trigger additional sub cycles if the max sub cycle count has not been met..
        /// </summary>
        public static string MoistureCurveEditViewModel_FullChamberWeightProperty_The_reference_weight_used_to_consider_the_chamber_full__This_setting__along_with_the_chamber_head_room__indicates_the_minimum_amount_of_weight_required_in_the_bucket_for_the_moisture_and_testweight_to_be_included_in_the_cycle_totals__Also__this_is_the_threshold_that_determines_if_there_is_enough_weight_to_trigger_additional_sub_cycles_if_the_max_sub_cycle_count_has_not_been_met_ {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_FullChamberWeightProperty_The_reference_weight_used_to_consider" +
                        "_t" +
                        "he_chamber_full__This_setting__along_with_the_chamber_head_room__indicates_the_" +
                        "minimum_amount_of_weight_required_in_the_bucket_for_the_moisture_and_testweight_" +
                        "to_be_included_in_the_cycle_totals__Also__this_is_the_threshold_that_determines" +
                        "_if_there_is_enough_weight_to_trigger_additional_sub_cycles_if_the_max_sub_cycl" +
                        "e_count_has_not_been_met_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Incompatible calibration file.
        /// </summary>
        public static string MoistureCurveEditViewModel_IncompatibleCalibrationFile {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_IncompatibleCalibrationFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to load moisture curve.
        /// </summary>
        public static string MoistureCurveEditViewModel_LoadMoistureCallback_Failed_to_load_moisture_curve {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_LoadMoistureCallback_Failed_to_load_moisture_curve", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The moisture curve failed to be loaded to the device. .
        /// </summary>
        public static string MoistureCurveEditViewModel_LoadMoistureCallback_The_moisture_curve_failed_to_be_loaded_to_the_device_ {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_LoadMoistureCallback_The_moisture_curve_failed_to_be_loaded_to_t" +
                        "he_device_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Curve points must be in incrementing order.
        /// </summary>
        public static string MoistureCurveEditViewModel_LoadMoisturePointArrayAndCheckValidity_Curve_points_must_be_in_incrementing_order {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_LoadMoisturePointArrayAndCheckValidity_Curve_points_must_be_in_in" +
                        "crementing_order", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to First point must be 0,0.
        /// </summary>
        public static string MoistureCurveEditViewModel_LoadMoisturePointArrayAndCheckValidity_First_point_must_be_0_0 {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_LoadMoisturePointArrayAndCheckValidity_First_point_must_be_0_0", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Moisture point out of range. Max value is  {0} .
        /// </summary>
        public static string MoistureCurveEditViewModel_LoadMoisturePointArrayAndCheckValidity_Moisture_point_out_of_range___Max_value_is___0_ {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_LoadMoisturePointArrayAndCheckValidity_Moisture_point_out_of_rang" +
                        "e___Max_value_is___0_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Voltage point out of range. Max value is  {0} .
        /// </summary>
        public static string MoistureCurveEditViewModel_LoadMoisturePointArrayAndCheckValidity_Voltage_point_out_of_range___Max_value_is___0_ {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_LoadMoisturePointArrayAndCheckValidity_Voltage_point_out_of_rang" +
                        "e___Max_value_is___0_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to H2 Moisture 2.0 Grain Model.
        /// </summary>
        public static string MoistureCurveEditViewModel_M2GrainModelProperty_H2_Moisture_2_0_Grain_Model {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_M2GrainModelProperty_H2_Moisture_2_0_Grain_Model", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The grain model used for H2 Moisture 2.0 calculation.  Set to the type of Grain being harvested. .
        /// </summary>
        public static string MoistureCurveEditViewModel_M2GrainModelProperty_The_grain_model_used_for_H2_Moisture_2_0_calculation__Set_to_the_type_of_Grain_being_harvested_ {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_M2GrainModelProperty_The_grain_model_used_for_H2_Moisture_2_0_ca" +
                        "lculation__Set_to_the_type_of_Grain_being_harvested_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to H2 Moisture 2.0 Adjustment Coefficient.
        /// </summary>
        public static string MoistureCurveEditViewModel_M2OffsetProperty_H2_Moisture_2_0_Adjustment_Coefficient {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_M2OffsetProperty_H2_Moisture_2_0_Adjustment_Coefficient", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The calibration factor used for H2 Moisture 2.0 moisture calculation.  Generated by the chamber calibration wizard. .
        /// </summary>
        public static string MoistureCurveEditViewModel_M2OffsetProperty_The_calibration_factor_used_for_H2_Moisture_2_0_moisture_calculation__Generated_by_the_chamber_calibration_wizard_ {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_M2OffsetProperty_The_calibration_factor_used_for_H2_Moisture_2_0" +
                        "_moisture_calculation__Generated_by_the_chamber_calibration_wizard_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Moisture Curve Edit.
        /// </summary>
        public static string MoistureCurveEditViewModel_MoistureCurveEditViewModel_Moisture_Curve_Edit {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_MoistureCurveEditViewModel_Moisture_Curve_Edit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to load the moisture curve edit screen.  Required data was not provided..
        /// </summary>
        public static string MoistureCurveEditViewModel_OnLightboxLoad_Failed_to_load_the_moisture_curve_edit_screen_because_required_data_was_not_provided_ {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_OnLightboxLoad_Failed_to_load_the_moisture_curve_edit_screen_bec" +
                        "ause_required_data_was_not_provided_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save Changes?.
        /// </summary>
        public static string MoistureCurveEditViewModel_OnToolboxCancelled_Save_Changes_ {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_OnToolboxCancelled_Save_Changes_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Would you like to save this moisture curve?.
        /// </summary>
        public static string MoistureCurveEditViewModel_OnToolboxCancelled_Would_you_like_to_save_this_moisture_curve_ {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_OnToolboxCancelled_Would_you_like_to_save_this_moisture_curve_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check the moisture points for invalid values.
        /// </summary>
        public static string MoistureCurveEditViewModel_PerformCycle_Check_the_moisture_points_for_invalid_values {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_PerformCycle_Check_the_moisture_points_for_invalid_values", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to load moisture curve.  Cycle cannot be performed.
        /// </summary>
        public static string MoistureCurveEditViewModel_PerformCycle_Failed_to_load_moisture_curve__Cycle_cannot_be_performed {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_PerformCycle_Failed_to_load_moisture_curve__Cycle_cannot_be_perf" +
                        "ormed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid Moisture Points.
        /// </summary>
        public static string MoistureCurveEditViewModel_PerformCycle_Invalid_Moisture_Points {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_PerformCycle_Invalid_Moisture_Points", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Moisture curve load failed.
        /// </summary>
        public static string MoistureCurveEditViewModel_PerformCycle_Moisture_curve_load_failed {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_PerformCycle_Moisture_curve_load_failed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The previous calibration was intended for {0}.
        /// </summary>
        public static string MoistureCurveEditViewModel_SelectedCalibrationIntendedFor__0__ContinuePrompt {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_SelectedCalibrationIntendedFor__0__ContinuePrompt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The previous calibration was intended for {0}.  Please recalibrate for {1}..
        /// </summary>
        public static string MoistureCurveEditViewModel_SelectedCalibrationIntendedFor__0__ErrorMessage {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_SelectedCalibrationIntendedFor__0__ErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to save moisture curve.
        /// </summary>
        public static string MoistureCurveEditViewModel_SelectOk_Failed_to_save_moisture_curve {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_SelectOk_Failed_to_save_moisture_curve", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Storing {0}.
        /// </summary>
        public static string MoistureCurveEditViewModel_SelectOk_Storing__0_ {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_SelectOk_Storing__0_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Temperature Coefficient.
        /// </summary>
        public static string MoistureCurveEditViewModel_TempCompCoefProperty_Temperature_Coefficient {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_TempCompCoefProperty_Temperature_Coefficient", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The moisture blade temperature coefficient .
        /// </summary>
        public static string MoistureCurveEditViewModel_TempCompCoefProperty_The_moisture_blade_temperature_coefficient {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_TempCompCoefProperty_The_moisture_blade_temperature_coefficient", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A moisture curve with this name already exists..
        /// </summary>
        public static string MoistureCurveEditViewModel_this_A_moisture_curve_with_this_name_already_exists_ {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_this_A_moisture_curve_with_this_name_already_exists_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Curve name required.
        /// </summary>
        public static string MoistureCurveEditViewModel_this_Curve_name_required {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_this_Curve_name_required", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name contains invalid characters.
        /// </summary>
        public static string MoistureCurveEditViewModel_this_Name_contains_invalid_characters {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_this_Name_contains_invalid_characters", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name exceeds maximum length (50 character limit).
        /// </summary>
        public static string MoistureCurveEditViewModel_this_Name_exceeds_maximum_length {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_this_Name_exceeds_maximum_length", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred while attempting to delete the moisture curve..
        /// </summary>
        public static string MoistureCurveListItem_DeleteCurve_An_error_occurred_while_attempting_to_delete_the_moisture_curve_ {
            get {
                return ResourceManager.GetString("MoistureCurveListItem_DeleteCurve_An_error_occurred_while_attempting_to_delete_the_moistur" +
                        "e_curve_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string MoistureCurveListItem_DeleteCurve_Error {
            get {
                return ResourceManager.GetString("MoistureCurveListItem_DeleteCurve_Error", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to delete the &apos;{0}&apos; moisture curve?.
        /// </summary>
        public static string MoistureCurveListItem_DeleteSelectedCurve_Are_you_sure_you_want_to_delete_the__0__moisture_curve_ {
            get {
                return ResourceManager.GetString("MoistureCurveListItem_DeleteSelectedCurve_Are_you_sure_you_want_to_delete_the__0__moisture" +
                        "_curve_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Confirm moisture curve delete.
        /// </summary>
        public static string MoistureCurveListItem_DeleteSelectedCurve_Confirm_moisture_curve_delete {
            get {
                return ResourceManager.GetString("MoistureCurveListItem_DeleteSelectedCurve_Confirm_moisture_curve_delete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Moisture Curve List.
        /// </summary>
        public static string MoistureCurveListViewModel__toolboxHeader_Moisture_Curve_List {
            get {
                return ResourceManager.GetString("MoistureCurveListViewModel__toolboxHeader_Moisture_Curve_List", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Moisture Curves.
        /// </summary>
        public static string MoistureCurves {
            get {
                return ResourceManager.GetString("MoistureCurves", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Completed Successfully.
        /// </summary>
        public static string MoistureCurveWizard_CompetedSuccessfullyMessage {
            get {
                return ResourceManager.GetString("MoistureCurveWizard_CompetedSuccessfullyMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Place a sealed bag of grain inside the chamber and close it.  Press collect to measure the capacitance..
        /// </summary>
        public static string MoistureCurveWizard_SettingUpForSampling {
            get {
                return ResourceManager.GetString("MoistureCurveWizard_SettingUpForSampling", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Change curve.
        /// </summary>
        public static string MoistureEdit_Recalibrate {
            get {
                return ResourceManager.GetString("MoistureEdit_Recalibrate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Move to Cloud.
        /// </summary>
        public static string MoveToCloud {
            get {
                return ResourceManager.GetString("MoveToCloud", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name: .
        /// </summary>
        public static string Name {
            get {
                return ResourceManager.GetString("Name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name cannot be changed ..
        /// </summary>
        public static string NameCannotBeChanged {
            get {
                return ResourceManager.GetString("NameCannotBeChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name cannot be empty ..
        /// </summary>
        public static string NameCannotBeEmpty {
            get {
                return ResourceManager.GetString("NameCannotBeEmpty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name == Param.
        /// </summary>
        public static string NameEqualsParam {
            get {
                return ResourceManager.GetString("NameEqualsParam", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name({0} == {1}).
        /// </summary>
        public static string NameEqualsParameter_ToString_ {
            get {
                return ResourceManager.GetString("NameEqualsParameter_ToString_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value is greater than the maximum length ({0}). Value was {1}..
        /// </summary>
        public static string NameLengthError {
            get {
                return ResourceManager.GetString("NameLengthError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Navigation information.
        /// </summary>
        public static string NavigationInformation {
            get {
                return ResourceManager.GetString("NavigationInformation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to re-enable collection.
        /// </summary>
        public static string NavigationLocationViewModel_OkSelected_Failed_to_re_enable_collection {
            get {
                return ResourceManager.GetString("NavigationLocationViewModel_OkSelected_Failed_to_re_enable_collection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Out-of-bounds.
        /// </summary>
        public static string NavigationLocationViewModel_OkSelected_Out_of_bounds {
            get {
                return ResourceManager.GetString("NavigationLocationViewModel_OkSelected_Out_of_bounds", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select a plot that is within the sub-map..
        /// </summary>
        public static string NavigationLocationViewModel_OkSelected_Select_a_plot_that_is_within_the_sub_map {
            get {
                return ResourceManager.GetString("NavigationLocationViewModel_OkSelected_Select_a_plot_that_is_within_the_sub_map", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sequence: {0}.
        /// </summary>
        public static string NavigationSequence_Sequence__ {
            get {
                return ResourceManager.GetString("NavigationSequence_Sequence__", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Navigation services were not found..
        /// </summary>
        public static string NavigationServicesWereNotFound {
            get {
                return ResourceManager.GetString("NavigationServicesWereNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Current position.
        /// </summary>
        public static string NavigationSpatialLegend_CurrentPrimaryObserverPositionDescription_Current_position {
            get {
                return ResourceManager.GetString("NavigationSpatialLegend_CurrentPrimaryObserverPositionDescription_Current_position", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Next position.
        /// </summary>
        public static string NavigationSpatialLegend_NextPositionDescription_Next_position {
            get {
                return ResourceManager.GetString("NavigationSpatialLegend_NextPositionDescription_Next_position", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Outside navigation pattern.
        /// </summary>
        public static string NavigationSpatialLegend_OutsideNavigationDescription_Outside_navigation_pattern {
            get {
                return ResourceManager.GetString("NavigationSpatialLegend_OutsideNavigationDescription_Outside_navigation_pattern", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Projected sequence number.
        /// </summary>
        public static string NavigationSpatialLegend_ProjectedSequenceDescription_Projected_sequence_number {
            get {
                return ResourceManager.GetString("NavigationSpatialLegend_ProjectedSequenceDescription_Projected_sequence_number", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Visited.
        /// </summary>
        public static string NavigationSpatialLegend_VisitedPositionDescription_Visited {
            get {
                return ResourceManager.GetString("NavigationSpatialLegend_VisitedPositionDescription_Visited", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Negative Number not allowed.
        /// </summary>
        public static string NegativeNumberError {
            get {
                return ResourceManager.GetString("NegativeNumberError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to New.
        /// </summary>
        public static string New {
            get {
                return ResourceManager.GetString("New", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to New Empty Map.
        /// </summary>
        public static string NewEmptyMap {
            get {
                return ResourceManager.GetString("NewEmptyMap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Creating sub-map.
        /// </summary>
        public static string NewMapSubmapViewModel_Creating_sub_map {
            get {
                return ResourceManager.GetString("NewMapSubmapViewModel_Creating_sub_map", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error in file header  '{0}:{1}'.
        /// </summary>
        public static string NewMapViewModel_GetFileFromFileExplorer_Error_in_file_header____0___1_ {
            get {
                return ResourceManager.GetString("NewMapViewModel_GetFileFromFileExplorer_Error_in_file_header____0___1_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Horizontal.
        /// </summary>
        public static string NewMapViewModel_HorizontalIsChecked_Horizontal {
            get {
                return ResourceManager.GetString("NewMapViewModel_HorizontalIsChecked_Horizontal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vertical.
        /// </summary>
        public static string NewMapViewModel_HorizontalIsChecked_Vertical {
            get {
                return ResourceManager.GetString("NewMapViewModel_HorizontalIsChecked_Vertical", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to New Map.
        /// </summary>
        public static string NewMapViewModel_ResetNewMap_New_Map {
            get {
                return ResourceManager.GetString("NewMapViewModel_ResetNewMap_New_Map", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A map with this name already exists.
        /// </summary>
        public static string NewMapViewModel_this_A_map_with_this_name_already_exists {
            get {
                return ResourceManager.GetString("NewMapViewModel_this_A_map_with_this_name_already_exists", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Map name not valid.
        /// </summary>
        public static string NewMapViewModel_this_Map_name_not_valid {
            get {
                return ResourceManager.GetString("NewMapViewModel_this_Map_name_not_valid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Map name required.
        /// </summary>
        public static string NewMapViewModel_this_Map_Name_Required {
            get {
                return ResourceManager.GetString("NewMapViewModel_this_Map_Name_Required", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to New Sub-map.
        /// </summary>
        public static string NewSubmap {
            get {
                return ResourceManager.GetString("NewSubmap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No.
        /// </summary>
        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ELBELIA.Alta.Not_Pending_string.
        /// </summary>
        public static string No_active_synchronization {
            get {
                return ResourceManager.GetString("No_active_synchronization", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No.
        /// </summary>
        public static string No_Button_Text {
            get {
                return ResourceManager.GetString("No_Button_Text", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No data found to export.
        /// </summary>
        public static string NoDataFoundToExport {
            get {
                return ResourceManager.GetString("NoDataFoundToExport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No diagnostics plugins..
        /// </summary>
        public static string NoDiagnosticsPlugins {
            get {
                return ResourceManager.GetString("NoDiagnosticsPlugins", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No enabled navigation services found.
        /// </summary>
        public static string NoEnabledNavigationServicesFound_HarvestRestarter_FindLastExecutedNavigation {
            get {
                return ResourceManager.GetString("NoEnabledNavigationServicesFound_HarvestRestarter_FindLastExecutedNavigation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NO.
        /// </summary>
        public static string NoInCaps {
            get {
                return ResourceManager.GetString("NoInCaps", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A moisture curve is required before data can be collected.  Please create a new moisture curve..
        /// </summary>
        public static string NoMoistureCurveAvailableError {
            get {
                return ResourceManager.GetString("NoMoistureCurveAvailableError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No navigator has been loaded..
        /// </summary>
        public static string NoNavigatorHasBeenLoaded_NavigatorWrapper_ThrowIfNavigatorIsNull {
            get {
                return ResourceManager.GetString("NoNavigatorHasBeenLoaded_NavigatorWrapper_ThrowIfNavigatorIsNull", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No previously executed navigations have been performed on this map..
        /// </summary>
        public static string NoPreviouslyExecutedNavigationsHaveBeenPerformedOnThisMap_HarvestRestarter_FindLastExecutedNavigation_ {
            get {
                return ResourceManager.GetString("NoPreviouslyExecutedNavigationsHaveBeenPerformedOnThisMap_HarvestRestarter_FindLastExecutedN" +
                        "avigation_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quad.
        /// </summary>
        public static string NotesQuadName {
            get {
                return ResourceManager.GetString("NotesQuadName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Note Taking.
        /// </summary>
        public static string NoteTaking {
            get {
                return ResourceManager.GetString("NoteTaking", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No plots in collection..
        /// </summary>
        public static string NoteTakingScreen_UpdateForm_No_plots_in_collection {
            get {
                return ResourceManager.GetString("NoteTakingScreen_UpdateForm_No_plots_in_collection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No traits to collect..
        /// </summary>
        public static string NoteTakingScreen_UpdateForm_No_traits_to_collect {
            get {
                return ResourceManager.GetString("NoteTakingScreen_UpdateForm_No_traits_to_collect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Note Taking Data Setup.
        /// </summary>
        public static string NoteTakingSetupHeaderFormat {
            get {
                return ResourceManager.GetString("NoteTakingSetupHeaderFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Number.
        /// </summary>
        public static string Number {
            get {
                return ResourceManager.GetString("Number", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error in Number of Collectors.
        /// </summary>
        public static string NumberOfCollectorsCanNotBeNegativeOrZero {
            get {
                return ResourceManager.GetString("NumberOfCollectorsCanNotBeNegativeOrZero", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Number of Observers.
        /// </summary>
        public static string NumberOfObservers {
            get {
                return ResourceManager.GetString("NumberOfObservers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Observation Wedge.
        /// </summary>
        public static string ObservationWedges {
            get {
                return ResourceManager.GetString("ObservationWedges", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Off.
        /// </summary>
        public static string Off {
            get {
                return ResourceManager.GetString("Off", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Offset.
        /// </summary>
        public static string Offset {
            get {
                return ResourceManager.GetString("Offset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to OK.
        /// </summary>
        public static string Ok {
            get {
                return ResourceManager.GetString("Ok", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to On.
        /// </summary>
        public static string On {
            get {
                return ResourceManager.GetString("On", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1 hour ago.
        /// </summary>
        public static string OneHourAgo {
            get {
                return ResourceManager.GetString("OneHourAgo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Only one grain gage can be enabled..
        /// </summary>
        public static string OnlyOneGrainGageCanBeEnabled {
            get {
                return ResourceManager.GetString("OnlyOneGrainGageCanBeEnabled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open Calibration Wizard.
        /// </summary>
        public static string Open_Calibration_Wizard {
            get {
                return ResourceManager.GetString("Open_Calibration_Wizard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open.
        /// </summary>
        public static string Open1 {
            get {
                return ResourceManager.GetString("Open1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open All.
        /// </summary>
        public static string OpenAll {
            get {
                return ResourceManager.GetString("OpenAll", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Output Filepath.
        /// </summary>
        public static string OutputFilepath {
            get {
                return ResourceManager.GetString("OutputFilepath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Current map and data file location.
        /// </summary>
        public static string PartenMapAndFileLocation {
            get {
                return ResourceManager.GetString("PartenMapAndFileLocation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pattern:.
        /// </summary>
        public static string Pattern {
            get {
                return ResourceManager.GetString("Pattern", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pattern:.
        /// </summary>
        public static string PatternColon {
            get {
                return ResourceManager.GetString("PatternColon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pending Changes:.
        /// </summary>
        public static string Pending_changes_colon {
            get {
                return ResourceManager.GetString("Pending_changes_colon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} Pending changes to pull.
        /// </summary>
        public static string Pending_changes_to_pull {
            get {
                return ResourceManager.GetString("Pending_changes_to_pull", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} Pending changes to push.
        /// </summary>
        public static string Pending_changes_to_push {
            get {
                return ResourceManager.GetString("Pending_changes_to_push", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %.
        /// </summary>
        public static string Percent {
            get {
                return ResourceManager.GetString("Percent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plot.
        /// </summary>
        public static string Plot {
            get {
                return ResourceManager.GetString("Plot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attachment failed: .
        /// </summary>
        public static string PlotCollectorPluginFacade_WhenAttachmentIsEnabled_Attachment_failed_ {
            get {
                return ResourceManager.GetString("PlotCollectorPluginFacade_WhenAttachmentIsEnabled_Attachment_failed_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No data was available for sub-cycle {0}.
        /// </summary>
        public static string PlotDataManager_No_data_was_available_for_sub_cycle__0_ {
            get {
                return ResourceManager.GetString("PlotDataManager_No_data_was_available_for_sub_cycle__0_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plot Depth.
        /// </summary>
        public static string PlotDepth {
            get {
                return ResourceManager.GetString("PlotDepth", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plot Increment.
        /// </summary>
        public static string PlotIncrement {
            get {
                return ResourceManager.GetString("PlotIncrement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plot Increment:.
        /// </summary>
        public static string PlotIncrementColon {
            get {
                return ResourceManager.GetString("PlotIncrementColon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plot Mode.
        /// </summary>
        public static string PlotMode {
            get {
                return ResourceManager.GetString("PlotMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plot position is not a recognized position.
        /// </summary>
        public static string PlotPositionIsNotARecognizedPosition {
            get {
                return ResourceManager.GetString("PlotPositionIsNotARecognizedPosition", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Submap &apos;{0}&apos; does not exist in map &apos;{1}&apos;.
        /// </summary>
        public static string PlotSelectorViewModel_OnLightboxLoad_Submap__0__does_not_exist_in_map__1_ {
            get {
                return ResourceManager.GetString("PlotSelectorViewModel_OnLightboxLoad_Submap__0__does_not_exist_in_map__1_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plots Per Replication.
        /// </summary>
        public static string PlotsPerReplication {
            get {
                return ResourceManager.GetString("PlotsPerReplication", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plots Per Replication:.
        /// </summary>
        public static string PlotsPerReplicationColon {
            get {
                return ResourceManager.GetString("PlotsPerReplicationColon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plots Wide.
        /// </summary>
        public static string PlotsWide {
            get {
                return ResourceManager.GetString("PlotsWide", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plots Wide:.
        /// </summary>
        public static string PlotsWideColon {
            get {
                return ResourceManager.GetString("PlotsWideColon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plot Text Source.
        /// </summary>
        public static string PlotTextSource {
            get {
                return ResourceManager.GetString("PlotTextSource", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plot Width.
        /// </summary>
        public static string PlotWidth {
            get {
                return ResourceManager.GetString("PlotWidth", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plugin.
        /// </summary>
        public static string Plugin {
            get {
                return ResourceManager.GetString("Plugin", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error in plugin interface.
        /// </summary>
        public static string Plugin_Interface_Error {
            get {
                return ResourceManager.GetString("Plugin_Interface_Error", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plugin Load Failed.
        /// </summary>
        public static string Plugin_Load_Failed {
            get {
                return ResourceManager.GetString("Plugin_Load_Failed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The plugin manifest can&apos;t be null..
        /// </summary>
        public static string Plugin_Plugin_The_plugin_manifest_can_t_be_null_ {
            get {
                return ResourceManager.GetString("Plugin_Plugin_The_plugin_manifest_can_t_be_null_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The file at path &apos;{0}&apos; could not be loaded..
        /// </summary>
        public static string PluginAssemblyLoader_GetOrLoadAssembly_The_file_at_path__0__could_not_be_loaded_ {
            get {
                return ResourceManager.GetString("PluginAssemblyLoader_GetOrLoadAssembly_The_file_at_path__0__could_not_be_loaded_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The file at path &apos;{0}&apos; is not a .NET assembly, or it is missing a dependency..
        /// </summary>
        public static string PluginAssemblyLoader_GetOrLoadAssembly_The_file_at_path__0__is_not_a__NET_assembly_or_is_missing_a_dependency_ {
            get {
                return ResourceManager.GetString("PluginAssemblyLoader_GetOrLoadAssembly_The_file_at_path__0__is_not_a__NET_assembly_or_is_mi" +
                        "ssing_a_dependency_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A plugin root has not been configured..
        /// </summary>
        public static string PluginConfiguration_GetAssemblyPath_A_plugin_root_has_not_been_configured_ {
            get {
                return ResourceManager.GetString("PluginConfiguration_GetAssemblyPath_A_plugin_root_has_not_been_configured_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The configuration root doesn&apos;t point to an existing directory..
        /// </summary>
        public static string PluginHostConfiguration_ConfigurePaths_The_configuration_root_doesn_t_point_to_an_existing_directory_ {
            get {
                return ResourceManager.GetString("PluginHostConfiguration_ConfigurePaths_The_configuration_root_doesn_t_point_to_an_existing_" +
                        "directory_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The manifest root doesn&apos;t point to an existing directory.
        /// </summary>
        public static string PluginHostConfiguration_ConfigurePaths_The_manifest_root_doesn_t_point_to_an_existing_directory_ {
            get {
                return ResourceManager.GetString("PluginHostConfiguration_ConfigurePaths_The_manifest_root_doesn_t_point_to_an_existing_dire" +
                        "ctory_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The plugins root doesn&apos;t point to an existing directory..
        /// </summary>
        public static string PluginHostConfiguration_ConfigurePaths_The_plugins_root_doesn_t_point_to_an_existing_directory_ {
            get {
                return ResourceManager.GetString("PluginHostConfiguration_ConfigurePaths_The_plugins_root_doesn_t_point_to_an_existing_direct" +
                        "ory_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} did not load in the expected time.
        /// </summary>
        public static string PluginLoader_LoadPlugins__0__did_not_load_in_the_expected_time {
            get {
                return ResourceManager.GetString("PluginLoader_LoadPlugins__0__did_not_load_in_the_expected_time", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The host configuration manifest root cannot be null or empty..
        /// </summary>
        public static string PluginLoader_PluginLoader_The_host_configuration_manifest_root_cannot_be_null_or_empty_ {
            get {
                return ResourceManager.GetString("PluginLoader_PluginLoader_The_host_configuration_manifest_root_cannot_be_null_or_empty_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} requires {1}, which failed to load.
        /// </summary>
        public static string PluginLoadGraph__0__requires__1___which_failed_to_load {
            get {
                return ResourceManager.GetString("PluginLoadGraph__0__requires__1___which_failed_to_load", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} requires {1}, which is currently disabled.
        /// </summary>
        public static string PluginLoadGraph__0__requires__1___which_is_currently_disabled {
            get {
                return ResourceManager.GetString("PluginLoadGraph__0__requires__1___which_is_currently_disabled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} requires Intermodem. The plugin has been disabled..
        /// </summary>
        public static string PluginLoadGraph__0__requires_Mirus__1_ {
            get {
                return ResourceManager.GetString("PluginLoadGraph__0__requires_Mirus__1_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The specified type does not match the plugin interface type..
        /// </summary>
        public static string PluginRegistry_RegisterPlugin_The_specified_type_does_not_match_the_plugin_interface_type_ {
            get {
                return ResourceManager.GetString("PluginRegistry_RegisterPlugin_The_specified_type_does_not_match_the_plugin_interface_type_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The plugin must be loaded before services can be registered..
        /// </summary>
        public static string PluginRegistry_RegisterService_The_plugin_must_be_loaded_before_services_can_be_registered_ {
            get {
                return ResourceManager.GetString("PluginRegistry_RegisterService_The_plugin_must_be_loaded_before_services_can_be_registered_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The plugin must be registered before any services can be registered..
        /// </summary>
        public static string PluginRegistry_RegisterService_The_plugin_must_be_registered_before_any_services_can_be_registered_ {
            get {
                return ResourceManager.GetString("PluginRegistry_RegisterService_The_plugin_must_be_registered_before_any_services_can_be_re" +
                        "gistered_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The service&apos;s plugin cannot be null..
        /// </summary>
        public static string PluginRegistry_RegisterService_The_service_s_plugin_cannot_be_null_ {
            get {
                return ResourceManager.GetString("PluginRegistry_RegisterService_The_service_s_plugin_cannot_be_null_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The specified type does not match the type of the service interface..
        /// </summary>
        public static string PluginRegistry_RegisterService_The_specified_type_does_not_match_the_type_of_the_service_interface_ {
            get {
                return ResourceManager.GetString("PluginRegistry_RegisterService_The_specified_type_does_not_match_the_type_of_the_service_i" +
                        "nterface_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plugins.
        /// </summary>
        public static string Plugins {
            get {
                return ResourceManager.GetString("Plugins", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The plugin is missing files in the plugin directory.
        /// </summary>
        public static string PluginVerifier_CheckManifestDataFiles_The_plugin_is_missing_files_in_the_plugin_directory_ {
            get {
                return ResourceManager.GetString("PluginVerifier_CheckManifestDataFiles_The_plugin_is_missing_files_in_the_plugin_directory_", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The license is not active for &apos;{0}&apos;..
        /// </summary>
        public static string PluginVerifier_VerifyLicense_The_license_is_not_active_for__0__ {
            get {
                return ResourceManager.GetString("PluginVerifier_VerifyLicense_The_license_is_not_active_for__0__", resourceCulture);
            }
        }
    }
}
