namespace ELBELIA.Alta.Properties {
    /// <summary>
    ///   Strings the code looks up that no other part of the class holds; each value is spelled from its key.
    /// </summary>
    public partial class Resource {

        public static string Setting_Resources_Licenses {
            get {
                return ResourceManager.GetString("Setting_Resources_Licenses", resourceCulture);
            }
        }


        public static string MoistureCurveEditViewModel_Tare_Taring {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_Tare_Taring", resourceCulture);
            }
        }


        public static string MoistureCurveEditViewModel_SelectOk_Validating_moisture_curve {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_SelectOk_Validating_moisture_curve", resourceCulture);
            }
        }


        public static string MoistureCurveEditViewModel_SelectOk_There_is_no_calibration_mapping_from_moisture_blade_voltage_to_moisture_content_for_the_given_entries__The_native_voltage_returned_by_most_moisture_blades_will_be_used {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_SelectOk_There_is_no_calibration_mapping_from_moisture_blade_voltage_to_moisture_content_for_the_given_entries__The_native_voltage_returned_by_most_moisture_blades_will_be_used", resourceCulture);
            }
        }


        public static string MoistureCurveEditViewModel_SelectOk_Missing_Voltage_Classification {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_SelectOk_Missing_Voltage_Classification", resourceCulture);
            }
        }


        public static string MoistureCurveEditViewModel_LoadingMoistureCurve {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_LoadingMoistureCurve", resourceCulture);
            }
        }


        public static string MoistureCurveEditViewModel_Cycle_Unable_to_calibrate_at_this_point {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_Cycle_Unable_to_calibrate_at_this_point", resourceCulture);
            }
        }


        public static string MoistureCurveEditViewModel_Cycle_Cycling {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_Cycle_Cycling", resourceCulture);
            }
        }


        public static string MoistureCurveEditViewModel_CannotMeasure_Spill_detected {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_CannotMeasure_Spill_detected", resourceCulture);
            }
        }


        public static string MoistureCurveEditViewModel_CannotMeasure_No_weight_detected {
            get {
                return ResourceManager.GetString("MoistureCurveEditViewModel_CannotMeasure_No_weight_detected", resourceCulture);
            }
        }


        public static string LicenseRequired_SelectAnotherLicense {
            get {
                return ResourceManager.GetString("LicenseRequired_SelectAnotherLicense", resourceCulture);
            }
        }


        public static string LicenseRequired_LicenseMessage_Caption {
            get {
                return ResourceManager.GetString("LicenseRequired_LicenseMessage_Caption", resourceCulture);
            }
        }


        public static string CycleProcessor_ProcessCycleRequest_Unexpected_Operation_Canceled_Exception___0_____1_____2_____ {
            get {
                return ResourceManager.GetString("CycleProcessor_ProcessCycleRequest_Unexpected_Operation_Canceled_Exception___0_____1_____2_____", resourceCulture);
            }
        }


        public static string CycleProcessor_MoistureCalibrationCycle_Unexpected_InvalidOperationExceptions_occurred___0_____1____Stack_Trace______2_ {
            get {
                return ResourceManager.GetString("CycleProcessor_MoistureCalibrationCycle_Unexpected_InvalidOperationExceptions_occurred___0_____1____Stack_Trace______2_", resourceCulture);
            }
        }


        public static string CycleFailure_Safety_Interlock_Reached {
            get {
                return ResourceManager.GetString("CycleFailure_Safety_Interlock_Reached", resourceCulture);
            }
        }


        public static string CsvMapImporter_ImportTraitData_Value_for_import___0___not_in_correct_format_for_trait_type__1_ {
            get {
                return ResourceManager.GetString("CsvMapImporter_ImportTraitData_Value_for_import___0___not_in_correct_format_for_trait_type__1_", resourceCulture);
            }
        }


        public static string CalibrationWizardViewModel_OnCycleRequest_Cycling_cancelled_ {
            get {
                return ResourceManager.GetString("CalibrationWizardViewModel_OnCycleRequest_Cycling_cancelled_", resourceCulture);
            }
        }


        public static string Authentication_SigningInText {
            get {
                return ResourceManager.GetString("Authentication_SigningInText", resourceCulture);
            }
        }


        public static string Account_No_Permissions {
            get {
                return ResourceManager.GetString("Account_No_Permissions", resourceCulture);
            }
        }


        public static string AccountDetailsViewModel_AddAccountFailedToastText {
            get {
                return ResourceManager.GetString("AccountDetailsViewModel_AddAccountFailedToastText", resourceCulture);
            }
        }


        public static string Abort__do_not_import_this_data {
            get {
                return ResourceManager.GetString("Abort__do_not_import_this_data", resourceCulture);
            }
        }


        public static string Assume_WGS84 {
            get {
                return ResourceManager.GetString("Assume_WGS84", resourceCulture);
            }
        }


        public static string Assume_WGS84__Assume_geographic_latitude_longitude_coordinates_in_the_WGS84_datum {
            get {
                return ResourceManager.GetString("Assume_WGS84__Assume_geographic_latitude_longitude_coordinates_in_the_WGS84_datum", resourceCulture);
            }
        }


        public static string MissingShpFileAttributeErrorMessage {
            get {
                return ResourceManager.GetString("MissingShpFileAttributeErrorMessage", resourceCulture);
            }
        }


        public static string MissingShpFileAttributesErrorMessage {
            get {
                return ResourceManager.GetString("MissingShpFileAttributesErrorMessage", resourceCulture);
            }
        }


        public static string ShapeFile_did_not_specify_a_coordinate_system___prj_file_ {
            get {
                return ResourceManager.GetString("ShapeFile_did_not_specify_a_coordinate_system___prj_file_", resourceCulture);
            }
        }


        public static string ShapeFile_import_was_aborted {
            get {
                return ResourceManager.GetString("ShapeFile_import_was_aborted", resourceCulture);
            }
        }


        public static string Specified_coordinate_system___prj_file__is_not_currently_supported_by_Mirus_or_is_corrupt {
            get {
                return ResourceManager.GetString("Specified_coordinate_system___prj_file__is_not_currently_supported_by_Mirus_or_is_corrupt", resourceCulture);
            }
        }


        public static string Unspecified_Coordinate_System {
            get {
                return ResourceManager.GetString("Unspecified_Coordinate_System", resourceCulture);
            }
        }


        public static string Unsupported_unit__0_ {
            get {
                return ResourceManager.GetString("Unsupported_unit__0_", resourceCulture);
            }
        }


        public static string _0___How_would_you_like_to_proceed_ {
            get {
                return ResourceManager.GetString("_0___How_would_you_like_to_proceed_", resourceCulture);
            }
        }

    

        public static string CalibrationDataAlreadyExists {
            get {
                return ResourceManager.GetString("CalibrationDataAlreadyExists", resourceCulture);
            }
        }

        public static string ConfirmOverwriteConfiguration {
            get {
                return ResourceManager.GetString("ConfirmOverwriteConfiguration", resourceCulture);
            }
        }

        public static string ConfirmSaveChanges_Title {
            get {
                return ResourceManager.GetString("ConfirmSaveChanges_Title", resourceCulture);
            }
        }

        public static string SCiO_Crop_Does_Not_Exist_0_ {
            get {
                return ResourceManager.GetString("SCiO_Crop_Does_Not_Exist_0_", resourceCulture);
            }
        }
}
}
