/*
 * Exposes localized interface text as static read-only string properties, each backed by one
 * stored resource entry. Every getter passes a fixed key, spelled exactly like the property name,
 * together with the class-wide resourceCulture to ResourceManager.GetString, and returns the
 * result unchanged. The getters keep no state of their own. They share only ResourceManager and
 * resourceCulture, which are read again on every access, so the returned text follows whatever
 * culture is set when the property is read. Nothing in these members formats, caches or checks the
 * text they hand back.
 */
namespace ELBELIA.Alta.Properties {
    using System;
    
    
    public partial class Resource {

        /// <summary>
        /// The key literal in the getter repeats this property name character for character. Only
        /// that literal decides which entry is found. Renaming the property alone leaves the lookup
        /// unchanged, while editing the literal alone makes the property resolve a different entry.
        /// </summary>
        public static string PluginVerifier_VerifyManifest_Plugin_Manifest___0___Error__The_assembly_file_could_not_be_found_ {
            get {
                // Each read calls GetString afresh with the current resourceCulture, and no result
                // is stored here. Two reads separated by a change of culture can therefore return
                // text in two different languages.
                return ResourceManager.GetString("PluginVerifier_VerifyManifest_Plugin_Manifest___0___Error__The_assembly_file_could_not_be_found_", resourceCulture);
            }
        }

        /// <summary>
        /// The __0__ marker is only part of the key text. The getter returns the stored string as
        /// it is, and any substitution of a value into it is left to the code that reads it.
        /// </summary>
        public static string PluginVerifier_VerifyManifest_Plugin_Manifest___0___Error__The_fully_qualified_creator_name_cannot_be_null_ {
            get {
                // Whatever GetString yields for this key is passed straight through. The getter
                // supplies no default text and performs no null check of its own.
                return ResourceManager.GetString("PluginVerifier_VerifyManifest_Plugin_Manifest___0___Error__The_fully_qualified_creator_name_cannot_be_null_", resourceCulture);
            }
        }

        /// <summary>
        /// This key shares the PluginVerifier_VerifyManifest prefix with its neighbours, but each
        /// is a separate key resolved by its own GetString call. There is no fallback from one
        /// entry to another.
        /// </summary>
        public static string PluginVerifier_VerifyManifest_Plugin_Manifest___0___Error__The_script_class_name_cannot_be_null_ {
            get {
                return ResourceManager.GetString("PluginVerifier_VerifyManifest_Plugin_Manifest___0___Error__The_script_class_name_cannot_be_null_", resourceCulture);
            }
        }

        /// <summary>
        /// The shared prefix creates no grouping at run time. The resource set is one flat key
        /// space, so these manifest keys are kept apart only by their differing suffixes.
        /// </summary>
        public static string PluginVerifier_VerifyManifest_Plugin_Manifest___0___Error__The_script_file_name_cannot_be_null_ {
            get {
                return ResourceManager.GetString("PluginVerifier_VerifyManifest_Plugin_Manifest___0___Error__The_script_file_name_cannot_be_null_", resourceCulture);
            }
        }

        /// <summary>
        /// There is no setter, so no caller can replace this text at run time through the property.
        /// Its value changes only through the stored entry or through resourceCulture.
        /// </summary>
        public static string PluginVerifier_VerifyManifest_The_plugin_is_missing_some_files_and_needs_to_be_repaired_ {
            get {
                return ResourceManager.GetString("PluginVerifier_VerifyManifest_The_plugin_is_missing_some_files_and_needs_to_be_repaired_", resourceCulture);
            }
        }

        /// <summary>
        /// The lookup depends on the key spelled VerifyMirus exactly as written here. Any other
        /// spelling in the literal would miss this entry.
        /// </summary>
        public static string PluginVerifier_VerifyMirus_The_plugin_requires_application_version__0__or_greater_ {
            get {
                return ResourceManager.GetString("PluginVerifier_VerifyMirus_The_plugin_requires_application_version__0__or_greater_", resourceCulture);
            }
        }

        /// <summary>
        /// The PluginViewModel prefix is only characters in the key string. It creates no
        /// compile-time link to any type, so moving the code that shows this text leaves the lookup
        /// unaffected.
        /// </summary>
        public static string PluginViewModel_EmulatedModeTitle {
            get {
                return ResourceManager.GetString("PluginViewModel_EmulatedModeTitle", resourceCulture);
            }
        }

        /// <summary>
        /// This short key and the longer one that follows are independent entries. Reading one
        /// never loads or checks the other, so a caller that needs both makes two lookups.
        /// </summary>
        public static string PluginViewModel_ToggleConnectionAsync_Incompatible_Firmware {
            get {
                return ResourceManager.GetString("PluginViewModel_ToggleConnectionAsync_Incompatible_Firmware", resourceCulture);
            }
        }

        /// <summary>
        /// The __0__ marker again lives only in the key. The property returns raw text, and any
        /// value placed into it is supplied by the caller after the read.
        /// </summary>
        public static string PluginViewModel_ToggleConnectionAsync_This_device_is_incompatible_with_the_required_firmware_version___0___Ensure_you_selected_the_correct_device_ {
            get {
                return ResourceManager.GetString("PluginViewModel_ToggleConnectionAsync_This_device_is_incompatible_with_the_required_firmware_version___0___Ensure_you_selected_the_correct_device_", resourceCulture);
            }
        }

        /// <summary>
        /// Keys without a class prefix, like this one, share the same flat key space as prefixed
        /// ones. Keeping every key unique across the whole resource set is what ties each getter to
        /// exactly one entry.
        /// </summary>
        public static string PossibleIncompatibleFirmwareFile {
            get {
                return ResourceManager.GetString("PossibleIncompatibleFirmwareFile", resourceCulture);
            }
        }

        /// <summary>
        /// Precision and PrecisionEqualsParam are two stored entries. The second is not built from
        /// the first in this class, so editing one leaves the other's text untouched.
        /// </summary>
        public static string Precision {
            get {
                return ResourceManager.GetString("Precision", resourceCulture);
            }
        }

        /// <summary>
        /// The suffix EqualsParam is part of the literal key. The getter adds no parameter and does
        /// no substitution, so the text comes back exactly as stored.
        /// </summary>
        public static string PrecisionEqualsParam {
            get {
                return ResourceManager.GetString("PrecisionEqualsParam", resourceCulture);
            }
        }

        public static string Preferences {
            get {
                return ResourceManager.GetString("Preferences", resourceCulture);
            }
        }

        /// <summary>
        /// Nothing here ties this caption to any view. It is simply the string stored under this
        /// key for resourceCulture at the time of the read.
        /// </summary>
        public static string PreferencesSetupViewModel_Harvest_Cycle_Button {
            get {
                return ResourceManager.GetString("PreferencesSetupViewModel_Harvest_Cycle_Button", resourceCulture);
            }
        }

        public static string PreferencesSetupViewModel_OnSelected_Application_Cache {
            get {
                return ResourceManager.GetString("PreferencesSetupViewModel_OnSelected_Application_Cache", resourceCulture);
            }
        }

        /// <summary>
        /// The key is looked up with its spelling exactly as written, Clound included. A literal
        /// spelled any other way would resolve a different entry, or none.
        /// </summary>
        public static string PreferencesSetupViewModel_OnSelected_Clound_Sync {
            get {
                return ResourceManager.GetString("PreferencesSetupViewModel_OnSelected_Clound_Sync", resourceCulture);
            }
        }

        /// <summary>
        /// The segment PreferencesViewModel appears twice in this key and in the two that follow.
        /// The doubled segment belongs to the literal and must stay doubled for these lookups to
        /// match their entries.
        /// </summary>
        public static string PreferencesViewModel_PreferencesViewModel_Backup_Log {
            get {
                return ResourceManager.GetString("PreferencesViewModel_PreferencesViewModel_Backup_Log", resourceCulture);
            }
        }

        public static string PreferencesViewModel_PreferencesViewModel_Language {
            get {
                return ResourceManager.GetString("PreferencesViewModel_PreferencesViewModel_Language", resourceCulture);
            }
        }

        /// <summary>
        /// This getter and the Language getter above differ only in their final key segment. They
        /// resolve independently and can come from different cultures if resourceCulture changes
        /// between the two reads.
        /// </summary>
        public static string PreferencesViewModel_PreferencesViewModel_Units_of_Measure {
            get {
                return ResourceManager.GetString("PreferencesViewModel_PreferencesViewModel_Units_of_Measure", resourceCulture);
            }
        }

        public static string Preparing {
            get {
                return ResourceManager.GetString("Preparing", resourceCulture);
            }
        }

        /// <summary>
        /// Even a one-word action label goes through lookup rather than a literal in code, so its
        /// text can differ per culture like every other property here.
        /// </summary>
        public static string Proceed {
            get {
                return ResourceManager.GetString("Proceed", resourceCulture);
            }
        }

        /// <summary>
        /// This message and the question after it are separate keys. Showing both takes two
        /// GetString calls, and each uses resourceCulture as it stands at that moment.
        /// </summary>
        public static string ProjectImportService_RecreateProjectForCloudImport_This_project_already_exists_in_the_cloud {
            get {
                return ResourceManager.GetString("ProjectImportService_RecreateProjectForCloudImport_This_project_already_exists_in_the_cloud", resourceCulture);
            }
        }

        public static string ProjectImportService_RecreateProjectForCloudImport_Would_you_like_to_push_this_project_into_the_cloud_again_as_a_separate_new_project_ {
            get {
                return ResourceManager.GetString("ProjectImportService_RecreateProjectForCloudImport_Would_you_like_to_push_this_project_into_the_cloud_again_as_a_separate_new_project_", resourceCulture);
            }
        }

        public static string PromptForCloudDeletion_Would_you_like_to_delete_the_project_from_the_cloud {
            get {
                return ResourceManager.GetString("PromptForCloudDeletion_Would_you_like_to_delete_the_project_from_the_cloud", resourceCulture);
            }
        }

        public static string PromptForCloudDownload_Would_you_like_to_download_the_map_project {
            get {
                return ResourceManager.GetString("PromptForCloudDownload_Would_you_like_to_download_the_map_project", resourceCulture);
            }
        }

        /// <summary>
        /// Do_Nothing is just the tail of this key. The getter returns whatever text is stored
        /// under it and takes no action of its own.
        /// </summary>
        public static string PromptForCloudLeave_Do_Nothing {
            get {
                return ResourceManager.GetString("PromptForCloudLeave_Do_Nothing", resourceCulture);
            }
        }

        /// <summary>
        /// Inside this class the simple name Properties refers to this string property rather than
        /// to the enclosing namespace. Code in the class that means the namespace must therefore
        /// write it in full.
        /// </summary>
        public static string Properties {
            get {
                return ResourceManager.GetString("Properties", resourceCulture);
            }
        }

        public static string Question_ActivatePluginNow {
            get {
                return ResourceManager.GetString("Question_ActivatePluginNow", resourceCulture);
            }
        }

        /// <summary>
        /// A single punctuation mark is still fetched by key, so the character shown can vary per
        /// culture instead of being fixed in code.
        /// </summary>
        public static string QuestionMark {
            get {
                return ResourceManager.GetString("QuestionMark", resourceCulture);
            }
        }

        /// <summary>
        /// Quick_Note and QuickNotes differ only by an underscore and a plural. They are distinct
        /// keys, and a caller choosing one of them receives only that entry's text.
        /// </summary>
        public static string Quick_Note {
            get {
                return ResourceManager.GetString("Quick_Note", resourceCulture);
            }
        }

        public static string QuickNotes {
            get {
                return ResourceManager.GetString("QuickNotes", resourceCulture);
            }
        }

        /// <summary>
        /// Range, Range_Row, RangeRow and RangeSpaceRow are four separate keys with near-identical
        /// names. No getter derives its text from another, so changing one stored entry does not
        /// affect the other three.
        /// </summary>
        public static string Range {
            get {
                return ResourceManager.GetString("Range", resourceCulture);
            }
        }

        /// <summary>
        /// The runs of underscores in this long key are matched literally. This getter applies no
        /// normalisation of underscores or letter case before the lookup.
        /// </summary>
        public static string Range___Row_Columns_are_likely_incorrect_and_need_manual_correction___This_may_indicate_that_there_is_a_formatting_error_within_the_CSV_file_ {
            get {
                return ResourceManager.GetString("Range___Row_Columns_are_likely_incorrect_and_need_manual_correction___This_may_indicate_that_there_is_a_formatting_error_within_the_CSV_file_", resourceCulture);
            }
        }

        public static string Range_Row {
            get {
                return ResourceManager.GetString("Range_Row", resourceCulture);
            }
        }

        /// <summary>
        /// RangeIncrement and RangeIncrementColon are separate entries. The colon variant is stored
        /// in full rather than produced by appending a colon to the base text here.
        /// </summary>
        public static string RangeIncrement {
            get {
                return ResourceManager.GetString("RangeIncrement", resourceCulture);
            }
        }

        public static string RangeIncrementColon {
            get {
                return ResourceManager.GetString("RangeIncrementColon", resourceCulture);
            }
        }

        /// <summary>
        /// RangeIsOutOfBounds and the key that follows are distinct messages. Choosing between them
        /// happens at the call site, since both getters perform the same kind of lookup.
        /// </summary>
        public static string RangeIsOutOfBounds {
            get {
                return ResourceManager.GetString("RangeIsOutOfBounds", resourceCulture);
            }
        }

        /// <summary>
        /// The trailing segments of this key name a converter and a method, but they are only
        /// characters in the key string and do not bind to either.
        /// </summary>
        public static string RangeIsOutsideOfTheMap_PhysicalToDisplayConverter_CalculateDisplayRangePosition {
            get {
                return ResourceManager.GetString("RangeIsOutsideOfTheMap_PhysicalToDisplayConverter_CalculateDisplayRangePosition", resourceCulture);
            }
        }

        public static string RangeRow {
            get {
                return ResourceManager.GetString("RangeRow", resourceCulture);
            }
        }

        public static string RangesDeep {
            get {
                return ResourceManager.GetString("RangesDeep", resourceCulture);
            }
        }

        /// <summary>
        /// The digit-free words NegativeOrZero are part of the key text only. This getter checks no
        /// number and simply returns the stored message.
        /// </summary>
        public static string RangesDeepCanNotBeNegativeOrZero {
            get {
                return ResourceManager.GetString("RangesDeepCanNotBeNegativeOrZero", resourceCulture);
            }
        }

        public static string RangesDeepColon {
            get {
                return ResourceManager.GetString("RangesDeepColon", resourceCulture);
            }
        }

        public static string RangeSpaceRow {
            get {
                return ResourceManager.GetString("RangeSpaceRow", resourceCulture);
            }
        }

        /// <summary>
        /// This is a status word with no prefix. It is returned as stored, with no progress value
        /// or file name joined to it here.
        /// </summary>
        public static string ReadingFile {
            get {
                return ResourceManager.GetString("ReadingFile", resourceCulture);
            }
        }

        public static string RealTimeWeightQuadName {
            get {
                return ResourceManager.GetString("RealTimeWeightQuadName", resourceCulture);
            }
        }

        /// <summary>
        /// Any size or figure that this description mentions lives only in the stored text. The
        /// getter computes nothing.
        /// </summary>
        public static string RecommendedFreeDiskSpaceForHarvestDescription {
            get {
                return ResourceManager.GetString("RecommendedFreeDiskSpaceForHarvestDescription", resourceCulture);
            }
        }

        public static string Repetitive {
            get {
                return ResourceManager.GetString("Repetitive", resourceCulture);
            }
        }

        /// <summary>
        /// The EqualsParam suffix mirrors the Precision pair above. It is a separate stored string,
        /// and no parameter is inserted by this getter.
        /// </summary>
        public static string RepetitiveEqualsParam {
            get {
                return ResourceManager.GetString("RepetitiveEqualsParam", resourceCulture);
            }
        }

        public static string RepetitiveIdentifierDisplayName {
            get {
                return ResourceManager.GetString("RepetitiveIdentifierDisplayName", resourceCulture);
            }
        }

        public static string ReplicationIncrement {
            get {
                return ResourceManager.GetString("ReplicationIncrement", resourceCulture);
            }
        }

        public static string ReplicationIncrementColon {
            get {
                return ResourceManager.GetString("ReplicationIncrementColon", resourceCulture);
            }
        }

        public static string ReservedIdentifiers_IdentifierFilter_Identifier_Filter {
            get {
                return ResourceManager.GetString("ReservedIdentifiers_IdentifierFilter_Identifier_Filter", resourceCulture);
            }
        }

        /// <summary>
        /// A message for a reset operation is only fetched here. Reading it has no side effect and
        /// does not trigger any reset.
        /// </summary>
        public static string ResettingToFactoryDefaultsMessage {
            get {
                return ResourceManager.GetString("ResettingToFactoryDefaultsMessage", resourceCulture);
            }
        }

        public static string Resume {
            get {
                return ResourceManager.GetString("Resume", resourceCulture);
            }
        }

        /// <summary>
        /// The key names a harvest order check, but this getter performs no check. It only returns
        /// the stored error text for the caller to show.
        /// </summary>
        public static string ResumeHarvest_IncorrectNavigationOrderErrorMessage {
            get {
                return ResourceManager.GetString("ResumeHarvest_IncorrectNavigationOrderErrorMessage", resourceCulture);
            }
        }

        /// <summary>
        /// This key is all lower case, exactly like the property name. With a lookup that honours
        /// case, a capitalised Retry would be a different key.
        /// </summary>
        public static string retry {
            get {
                return ResourceManager.GetString("retry", resourceCulture);
            }
        }

        /// <summary>
        /// Right, Right_Space and RightParen are three separate entries. Any spacing or bracket
        /// they contain is stored in the text itself rather than added here.
        /// </summary>
        public static string Right {
            get {
                return ResourceManager.GetString("Right", resourceCulture);
            }
        }

        public static string Right_Space {
            get {
                return ResourceManager.GetString("Right_Space", resourceCulture);
            }
        }

        public static string RightParen {
            get {
                return ResourceManager.GetString("RightParen", resourceCulture);
            }
        }

        /// <summary>
        /// This long key holds a whole sentence in its name. Editing the displayed wording in the
        /// stored entry does not require changing this key, and changing the key alone would break
        /// the lookup.
        /// </summary>
        public static string RolesHelpView_Non_Admin_project_users_will_not_be_able_to_modify_a_project_s_template_change_user_access_rename_the_project_or_edit_subscription {
            get {
                return ResourceManager.GetString("RolesHelpView_Non_Admin_project_users_will_not_be_able_to_modify_a_project_s_template_change_user_access_rename_the_project_or_edit_subscription", resourceCulture);
            }
        }

        public static string RolesHelpView_Non_Admin_Role {
            get {
                return ResourceManager.GetString("RolesHelpView_Non_Admin_Role", resourceCulture);
            }
        }

        public static string RolesHelpView_Project_Admin_Role {
            get {
                return ResourceManager.GetString("RolesHelpView_Project_Admin_Role", resourceCulture);
            }
        }

        /// <summary>
        /// The four RolesHelpView keys are independent. A view showing all of them makes four
        /// lookups, and each reads resourceCulture at the time of its own call.
        /// </summary>
        public static string RolesHelpView_Project_Roles_Help {
            get {
                return ResourceManager.GetString("RolesHelpView_Project_Roles_Help", resourceCulture);
            }
        }

        public static string RolesHelpView_Users_assigned_administrative_privileges_on_a_project_have_access_to_make_any_and_all_changes_to_a_project {
            get {
                return ResourceManager.GetString("RolesHelpView_Users_assigned_administrative_privileges_on_a_project_have_access_to_make_any_and_all_changes_to_a_project", resourceCulture);
            }
        }

        public static string Row {
            get {
                return ResourceManager.GetString("Row", resourceCulture);
            }
        }

        /// <summary>
        /// Row, RowIncrement and the Row-prefixed keys after them share a prefix but nothing else.
        /// Each resolves on its own, with no fallback to the plain Row entry.
        /// </summary>
        public static string RowIncrement {
            get {
                return ResourceManager.GetString("RowIncrement", resourceCulture);
            }
        }

        /// <summary>
        /// The segment FourRow is literal key text. This getter neither parses nor validates any
        /// row format; it only returns the stored message.
        /// </summary>
        public static string RowIsNotInAValidFormat_PhysicalToDisplayConverter_CalculateDisplayRowFourRow {
            get {
                return ResourceManager.GetString("RowIsNotInAValidFormat_PhysicalToDisplayConverter_CalculateDisplayRowFourRow", resourceCulture);
            }
        }

        public static string RowIsOutOfBounds {
            get {
                return ResourceManager.GetString("RowIsOutOfBounds", resourceCulture);
            }
        }

        public static string RowIsOutsideOfTheMap_PhysicalToDisplayConverter_CalculateDisplayRowPosition {
            get {
                return ResourceManager.GetString("RowIsOutsideOfTheMap_PhysicalToDisplayConverter_CalculateDisplayRowPosition", resourceCulture);
            }
        }

        public static string RowsWide {
            get {
                return ResourceManager.GetString("RowsWide", resourceCulture);
            }
        }

        /// <summary>
        /// Like the RangesDeep check message, this one states a rule in its name that this class
        /// does not itself apply. Any enforcement happens elsewhere, and only the text is retrieved
        /// here.
        /// </summary>
        public static string RowsWideCanNotBeNegativeOrZero {
            get {
                return ResourceManager.GetString("RowsWideCanNotBeNegativeOrZero", resourceCulture);
            }
        }

        public static string RowsWideColon {
            get {
                return ResourceManager.GetString("RowsWideColon", resourceCulture);
            }
        }

        /// <summary>
        /// The text is returned with no script name attached. If a name is to appear, the caller
        /// has to combine it with this string.
        /// </summary>
        public static string Running_Setup_Script {
            get {
                return ResourceManager.GetString("Running_Setup_Script", resourceCulture);
            }
        }

        public static string Sample {
            get {
                return ResourceManager.GetString("Sample", resourceCulture);
            }
        }

        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }

        /// <summary>
        /// The Format suffix is only part of the key. No formatting takes place in this getter, so
        /// any placeholders in the stored text reach the caller untouched.
        /// </summary>
        public static string SavedSettingsFileFormat {
            get {
                return ResourceManager.GetString("SavedSettingsFileFormat", resourceCulture);
            }
        }

        public static string SCiO_Crop {
            get {
                return ResourceManager.GetString("SCiO_Crop", resourceCulture);
            }
        }

        public static string SCiO_Offset_Calibration {
            get {
                return ResourceManager.GetString("SCiO_Offset_Calibration", resourceCulture);
            }
        }

        public static string ScioExportPanelItem_ExportScans_Export_Complete {
            get {
                return ResourceManager.GetString("ScioExportPanelItem_ExportScans_Export_Complete", resourceCulture);
            }
        }

        public static string ScioExportPanelItem_ExportScans_SCiO_scans_exported_to__0__ {
            get {
                return ResourceManager.GetString("ScioExportPanelItem_ExportScans_SCiO_scans_exported_to__0__", resourceCulture);
            }
        }

        public static string ScioExportPanelItem_OnCreateView_Export_SCiO_scans_to_a_zip_file_for_upload_to_Consumer_Physics_or_AllaLix_ {
            get {
                return ResourceManager.GetString("ScioExportPanelItem_OnCreateView_Export_SCiO_scans_to_a_zip_file_for_upload_to_Consumer_Physics_or_AllaLix_", resourceCulture);
            }
        }

        /// <summary>
        /// Each ScriptedPlugin key is resolved separately. The getters share the prefix but no
        /// state, and reading one does not warm up or cache any of the others.
        /// </summary>
        public static string ScriptedPlugin_CreateScriptInstance_Unable_to_instantiate_device {
            get {
                return ResourceManager.GetString("ScriptedPlugin_CreateScriptInstance_Unable_to_instantiate_device", resourceCulture);
            }
        }

        public static string ScriptedPlugin_ScriptedPlugin_The_device_name_cannot_be_null_ {
            get {
                return ResourceManager.GetString("ScriptedPlugin_ScriptedPlugin_The_device_name_cannot_be_null_", resourceCulture);
            }
        }

        /// <summary>
        /// Two markers, __0__ and __1__, appear in this key name. The property still returns a
        /// single unformatted string, and the caller supplies the values in the order the stored
        /// text expects.
        /// </summary>
        public static string ScriptedPlugin_TryGetMethod_The__0__method_could_not_be_found_in_the__1__script_ {
            get {
                return ResourceManager.GetString("ScriptedPlugin_TryGetMethod_The__0__method_could_not_be_found_in_the__1__script_", resourceCulture);
            }
        }

        /// <summary>
        /// The __0__ marker sits in the key alone. Substitution of any device name is the caller's
        /// job after this getter returns.
        /// </summary>
        public static string ScriptedPlugin_WrapExecution_An_error_occurred_while_executing_a_script_action_on_the__0__device_ {
            get {
                return ResourceManager.GetString("ScriptedPlugin_WrapExecution_An_error_occurred_while_executing_a_script_action_on_the__0__device_", resourceCulture);
            }
        }

        /// <summary>
        /// This key and the four that follow are five separate direction messages. The getters
        /// return text only; none of them inspects a direction value.
        /// </summary>
        public static string SecondaryDirectionCannotMatchPrimaryDirection {
            get {
                return ResourceManager.GetString("SecondaryDirectionCannotMatchPrimaryDirection", resourceCulture);
            }
        }

        /// <summary>
        /// The trailing MapTransformer_MapTransformer repeats a segment, and the repetition is part
        /// of the literal key. It must stay exactly as written for the lookup to match.
        /// </summary>
        public static string SecondaryDirectionMustBeRightOrLeftWhenPrimaryIsDown_MapTransformer_MapTransformer {
            get {
                return ResourceManager.GetString("SecondaryDirectionMustBeRightOrLeftWhenPrimaryIsDown_MapTransformer_MapTransformer", resourceCulture);
            }
        }

        public static string SecondaryDirectionMustBeRightOrLeftWhenPrimaryIsUp_MapTransformer_MapTransformer {
            get {
                return ResourceManager.GetString("SecondaryDirectionMustBeRightOrLeftWhenPrimaryIsUp_MapTransformer_MapTransformer", resourceCulture);
            }
        }

        public static string SecondaryDirectionMustBeUpOrDownWhenPrimaryIsLeft_MapTransformer_MapTransformer {
            get {
                return ResourceManager.GetString("SecondaryDirectionMustBeUpOrDownWhenPrimaryIsLeft_MapTransformer_MapTransformer", resourceCulture);
            }
        }

        public static string SecondaryDirectionMustBeUpOrDownWhenPrimaryIsRight_MapTransformer_MapTransformer {
            get {
                return ResourceManager.GetString("SecondaryDirectionMustBeUpOrDownWhenPrimaryIsRight_MapTransformer_MapTransformer", resourceCulture);
            }
        }

        /// <summary>
        /// Seconds and SecondsAgo are separate entries. Any number shown beside this text is joined
        /// by the caller, since this getter receives no value.
        /// </summary>
        public static string Seconds {
            get {
                return ResourceManager.GetString("Seconds", resourceCulture);
            }
        }

        public static string SecondsAgo {
            get {
                return ResourceManager.GetString("SecondsAgo", resourceCulture);
            }
        }

        public static string Select_Navigation {
            get {
                return ResourceManager.GetString("Select_Navigation", resourceCulture);
            }
        }

        /// <summary>
        /// The text is returned as stored, whatever direction choices a screen offers. Nothing in
        /// this getter depends on such a choice.
        /// </summary>
        public static string SelectADirection {
            get {
                return ResourceManager.GetString("SelectADirection", resourceCulture);
            }
        }

        public static string SelectAll {
            get {
                return ResourceManager.GetString("SelectAll", resourceCulture);
            }
        }

        public static string SelectCollectionMode_CollectionModeSetupViewProvider_Caption {
            get {
                return ResourceManager.GetString("SelectCollectionMode_CollectionModeSetupViewProvider_Caption", resourceCulture);
            }
        }

        /// <summary>
        /// The SelectDevice keys are looked up one by one. A view that shows several of them calls
        /// GetString once per key, each time with the current resourceCulture.
        /// </summary>
        public static string SelectDevice_DeviceLimitReachedText {
            get {
                return ResourceManager.GetString("SelectDevice_DeviceLimitReachedText", resourceCulture);
            }
        }

        public static string SelectDevice_ErrorRetrievingDevices {
            get {
                return ResourceManager.GetString("SelectDevice_ErrorRetrievingDevices", resourceCulture);
            }
        }

        public static string SelectDevice_FetchDevicesFailed {
            get {
                return ResourceManager.GetString("SelectDevice_FetchDevicesFailed", resourceCulture);
            }
        }

        public static string SelectDevice_HeaderContentText {
            get {
                return ResourceManager.GetString("SelectDevice_HeaderContentText", resourceCulture);
            }
        }

        /// <summary>
        /// This is a label only. Any date placed after it is supplied by the caller, because this
        /// getter takes no argument.
        /// </summary>
        public static string SelectDevice_LastUsedOnLabel {
            get {
                return ResourceManager.GetString("SelectDevice_LastUsedOnLabel", resourceCulture);
            }
        }

        public static string SelectLicense_DeactivateLicenseText {
            get {
                return ResourceManager.GetString("SelectLicense_DeactivateLicenseText", resourceCulture);
            }
        }

        /// <summary>
        /// SelectLicense_Expired and SelectLicense_Expires differ by one letter but are separate
        /// keys. Reading one has no effect on the other, and the caller chooses between them.
        /// </summary>
        public static string SelectLicense_Expired {
            get {
                return ResourceManager.GetString("SelectLicense_Expired", resourceCulture);
            }
        }

        public static string SelectLicense_Expires {
            get {
                return ResourceManager.GetString("SelectLicense_Expires", resourceCulture);
            }
        }

        public static string SelectLicense_HeaderContent {
            get {
                return ResourceManager.GetString("SelectLicense_HeaderContent", resourceCulture);
            }
        }

        public static string SelectLicense_IncludedPluginTitle {
            get {
                return ResourceManager.GetString("SelectLicense_IncludedPluginTitle", resourceCulture);
            }
        }

        public static string SelectLicense_LicenseActiveText {
            get {
                return ResourceManager.GetString("SelectLicense_LicenseActiveText", resourceCulture);
            }
        }

        /// <summary>
        /// The progress and confirmation texts in the SelectLicenseViewModel group are distinct
        /// entries. Calling several getters in a row yields several independent lookups.
        /// </summary>
        public static string SelectLicenseViewModel_ConfirmActivateLicense_ProgressMessageText {
            get {
                return ResourceManager.GetString("SelectLicenseViewModel_ConfirmActivateLicense_ProgressMessageText", resourceCulture);
            }
        }

        public static string SelectLicenseViewModel_ConfirmActivateLicense_SubscriptionExpiringMessageText {
            get {
                return ResourceManager.GetString("SelectLicenseViewModel_ConfirmActivateLicense_SubscriptionExpiringMessageText", resourceCulture);
            }
        }

        public static string SelectLicenseViewModel_DeactivateLicense_SuccessMessage {
            get {
                return ResourceManager.GetString("SelectLicenseViewModel_DeactivateLicense_SuccessMessage", resourceCulture);
            }
        }

        /// <summary>
        /// The key is looked up with its spelling exactly as written, DeactivatLicense and
        /// Progressmessage included. Any other spelling in the literal would resolve a different
        /// entry.
        /// </summary>
        public static string SelectLicenseViewModel_DeactivatLicense_Progressmessage {
            get {
                return ResourceManager.GetString("SelectLicenseViewModel_DeactivatLicense_Progressmessage", resourceCulture);
            }
        }

        public static string SelectLicenseViewModel_FailedSavingSelectedLicenseMessage {
            get {
                return ResourceManager.GetString("SelectLicenseViewModel_FailedSavingSelectedLicenseMessage", resourceCulture);
            }
        }

        public static string SelectLicenseViewModel_RefreshLicense_AlternateSignIn {
            get {
                return ResourceManager.GetString("SelectLicenseViewModel_RefreshLicense_AlternateSignIn", resourceCulture);
            }
        }

        public static string SelectLicenseViewModel_RefreshLicense_EnsureConnected {
            get {
                return ResourceManager.GetString("SelectLicenseViewModel_RefreshLicense_EnsureConnected", resourceCulture);
            }
        }

        public static string SelectLicenseViewModel_RefreshLicense_ProgressMessageText {
            get {
                return ResourceManager.GetString("SelectLicenseViewModel_RefreshLicense_ProgressMessageText", resourceCulture);
            }
        }

        /// <summary>
        /// The segment RefreshsLicense is matched literally as well. This key stands apart from the
        /// RefreshLicense keys above it, so they do not share an entry.
        /// </summary>
        public static string SelectLicenseViewModel_RefreshsLicense_FailedToRefresh {
            get {
                return ResourceManager.GetString("SelectLicenseViewModel_RefreshsLicense_FailedToRefresh", resourceCulture);
            }
        }

        /// <summary>
        /// Format in this key marks stored text that the caller may fill in. The getter itself
        /// returns the caption without substituting anything.
        /// </summary>
        public static string SelectMoistureCurveCaptionFormat {
            get {
                return ResourceManager.GetString("SelectMoistureCurveCaptionFormat", resourceCulture);
            }
        }

        public static string SelectNavigationService {
            get {
                return ResourceManager.GetString("SelectNavigationService", resourceCulture);
            }
        }

        /// <summary>
        /// The __0__ marker comes from the key text only. The caller formats any user name into the
        /// returned string, since this getter takes no arguments.
        /// </summary>
        public static string SelectProjectUserRolesViewModel_Are_you_sure_you_want_to_remove_map_project_access_for__0_ {
            get {
                return ResourceManager.GetString("SelectProjectUserRolesViewModel_Are_you_sure_you_want_to_remove_map_project_access_for__0_", resourceCulture);
            }
        }

        /// <summary>
        /// The digit 1 here is key text, not a checked count. This getter enforces no minimum
        /// number of users; it only returns the stored message.
        /// </summary>
        public static string SelectProjectUserRolesViewModel_At_least_1_user_must_remain_assigned_to_the_map_project {
            get {
                return ResourceManager.GetString("SelectProjectUserRolesViewModel_At_least_1_user_must_remain_assigned_to_the_map_project", resourceCulture);
            }
        }

        public static string SelectProjectUserRolesViewModel_At_least_1_user_user_must_be_assigned_as_an_administrator_for_the_map_project {
            get {
                return ResourceManager.GetString("SelectProjectUserRolesViewModel_At_least_1_user_user_must_be_assigned_as_an_administrator_for_the_map_project", resourceCulture);
            }
        }

        public static string SelectProjectUserRolesViewModel_Permissions_could_not_be_verified_to_enable_managing_users {
            get {
                return ResourceManager.GetString("SelectProjectUserRolesViewModel_Permissions_could_not_be_verified_to_enable_managing_users", resourceCulture);
            }
        }

        public static string SelectProjectUserRolesViewModel_Retain_Local_Copy {
            get {
                return ResourceManager.GetString("SelectProjectUserRolesViewModel_Retain_Local_Copy", resourceCulture);
            }
        }

        public static string SelectProjectUserRolesViewModel_Revoke_Access {
            get {
                return ResourceManager.GetString("SelectProjectUserRolesViewModel_Revoke_Access", resourceCulture);
            }
        }

        public static string SelectProjectUserRolesViewModel_Successfully_updated_project_user_access {
            get {
                return ResourceManager.GetString("SelectProjectUserRolesViewModel_Successfully_updated_project_user_access", resourceCulture);
            }
        }

        /// <summary>
        /// The double underscore in the middle of this key is literal. The lookup matches it
        /// exactly, with no collapsing of underscores.
        /// </summary>
        public static string SelectProjectUserRolesViewModel_The_changes_were_not_successfully_completed__Verify_that_a_valid_internet_connection_is_available_and_retry {
            get {
                return ResourceManager.GetString("SelectProjectUserRolesViewModel_The_changes_were_not_successfully_completed__Verify_that_a_valid_internet_connection_is_available_and_retry", resourceCulture);
            }
        }

        public static string SelectProjectUserRolesViewModel_Updating_user_permissions {
            get {
                return ResourceManager.GetString("SelectProjectUserRolesViewModel_Updating_user_permissions", resourceCulture);
            }
        }

        public static string SelectProjectUserRolesViewModel_Users_haven_t_been_invited_yet__Are_you_sure_you_want_to_cancel_ {
            get {
                return ResourceManager.GetString("SelectProjectUserRolesViewModel_Users_haven_t_been_invited_yet__Are_you_sure_you_want_to_cancel_", resourceCulture);
            }
        }

        /// <summary>
        /// This message and the permission messages around it are separate entries. The getters
        /// grant or deny nothing and only supply text for a caller that already made that decision.
        /// </summary>
        public static string SelectProjectUserRolesViewModel_You_have_not_been_granted_access_to_make_changes_to_this_project_ {
            get {
                return ResourceManager.GetString("SelectProjectUserRolesViewModel_You_have_not_been_granted_access_to_make_changes_to_this_project_", resourceCulture);
            }
        }

        public static string SelectProjectUserRolesViewModel_You_have_removed_yourself_from_this_project {
            get {
                return ResourceManager.GetString("SelectProjectUserRolesViewModel_You_have_removed_yourself_from_this_project", resourceCulture);
            }
        }

        public static string SelectProjectUserRolesViewModel_Your_account_does_not_have_the_necessary_permissions_to_manage_users {
            get {
                return ResourceManager.GetString("SelectProjectUserRolesViewModel_Your_account_does_not_have_the_necessary_permissions_to_manage_users", resourceCulture);
            }
        }

        public static string SelectTheLanguageToBeUsedByTheApplication {
            get {
                return ResourceManager.GetString("SelectTheLanguageToBeUsedByTheApplication", resourceCulture);
            }
        }

        public static string SelectTheUnitsOfMeasureToBeUsedByTheApplication {
            get {
                return ResourceManager.GetString("SelectTheUnitsOfMeasureToBeUsedByTheApplication", resourceCulture);
            }
        }

        public static string SelectTraits_TraitSelectionSetupViewProvider_Caption {
            get {
                return ResourceManager.GetString("SelectTraits_TraitSelectionSetupViewProvider_Caption", resourceCulture);
            }
        }

        public static string SelectWeightType_WeightTypeSetupViewProvider_Caption {
            get {
                return ResourceManager.GetString("SelectWeightType_WeightTypeSetupViewProvider_Caption", resourceCulture);
            }
        }

        public static string SelectWhichTraitsYouWantToRecord {
            get {
                return ResourceManager.GetString("SelectWhichTraitsYouWantToRecord", resourceCulture);
            }
        }

        /// <summary>
        /// This getter returns text only and compares no sensor types. Any mismatch detection
        /// happens in the code that displays this string.
        /// </summary>
        public static string Sensor_Type_Mismatch {
            get {
                return ResourceManager.GetString("Sensor_Type_Mismatch", resourceCulture);
            }
        }

        public static string Sequence {
            get {
                return ResourceManager.GetString("Sequence", resourceCulture);
            }
        }

        /// <summary>
        /// The stored text may hold placeholders for a number, but this property never formats it,
        /// so the caller must apply any sequence value.
        /// </summary>
        public static string SequenceNumberFormat {
            get {
                return ResourceManager.GetString("SequenceNumberFormat", resourceCulture);
            }
        }

        /// <summary>
        /// Sequential and Serpentine are two independent mode labels. Neither getter decides which
        /// one applies; each only returns its stored text.
        /// </summary>
        public static string Sequential {
            get {
                return ResourceManager.GetString("Sequential", resourceCulture);
            }
        }

        public static string Serpentine {
            get {
                return ResourceManager.GetString("Serpentine", resourceCulture);
            }
        }

        public static string Settings {
            get {
                return ResourceManager.GetString("Settings", resourceCulture);
            }
        }

        /// <summary>
        /// Settings_Cleared, SettingsLoaded and SettingsSaved report outcomes, but reading them
        /// changes no settings. Each is a plain lookup with no side effect.
        /// </summary>
        public static string Settings_Cleared {
            get {
                return ResourceManager.GetString("Settings_Cleared", resourceCulture);
            }
        }

        public static string SettingsAlreadyActive {
            get {
                return ResourceManager.GetString("SettingsAlreadyActive", resourceCulture);
            }
        }

        public static string SettingsAlreadyActiveMessage {
            get {
                return ResourceManager.GetString("SettingsAlreadyActiveMessage", resourceCulture);
            }
        }

        public static string SettingsCanBeChangedWithHelpOfAllaLixEngineers {
            get {
                return ResourceManager.GetString("SettingsCanBeChangedWithHelpOfAllaLixEngineers", resourceCulture);
            }
        }

        /// <summary>
        /// The stored filter text is returned unchanged. Its internal syntax, whatever the file
        /// dialog expects, is not built or checked here.
        /// </summary>
        public static string SettingsFileFilter {
            get {
                return ResourceManager.GetString("SettingsFileFilter", resourceCulture);
            }
        }

        public static string SettingsLoaded {
            get {
                return ResourceManager.GetString("SettingsLoaded", resourceCulture);
            }
        }

        public static string SettingsSaved {
            get {
                return ResourceManager.GetString("SettingsSaved", resourceCulture);
            }
        }

        public static string Setup {
            get {
                return ResourceManager.GetString("Setup", resourceCulture);
            }
        }

        public static string SetupScreen_Ignore_Changes_Button_Text {
            get {
                return ResourceManager.GetString("SetupScreen_Ignore_Changes_Button_Text", resourceCulture);
            }
        }

        /// <summary>
        /// The SetupScreen keys form a group only by prefix. Each getter reads its own entry
        /// independently, and none depends on whether the others were read first.
        /// </summary>
        public static string SetupScreen_UnsavedAndInvalidSettingsWarning {
            get {
                return ResourceManager.GetString("SetupScreen_UnsavedAndInvalidSettingsWarning", resourceCulture);
            }
        }

        public static string SetupScreen_UnsavedSettingsPromptYesNoToSave {
            get {
                return ResourceManager.GetString("SetupScreen_UnsavedSettingsPromptYesNoToSave", resourceCulture);
            }
        }

        public static string SetupScreen_UnsavedSettingsWarning_You_have_unsaved_changes {
            get {
                return ResourceManager.GetString("SetupScreen_UnsavedSettingsWarning_You_have_unsaved_changes", resourceCulture);
            }
        }

        public static string SetupScreenView_SetupWindowTitleBarTitle {
            get {
                return ResourceManager.GetString("SetupScreenView_SetupWindowTitleBarTitle", resourceCulture);
            }
        }

        /// <summary>
        /// This friendly message text is returned as stored, without details from any underlying
        /// failure, because this getter takes no input.
        /// </summary>
        public static string ShareException_GetFriendlyMessage_The_shared_item_could_not_be_processed {
            get {
                return ResourceManager.GetString("ShareException_GetFriendlyMessage_The_shared_item_could_not_be_processed", resourceCulture);
            }
        }

        /// <summary>
        /// The text only states that something is unsupported. This getter does not itself test
        /// support and returns the same stored entry on every read under one culture.
        /// </summary>
        public static string ShareService_ShareFile_Sharing_files_is_not_supported {
            get {
                return ResourceManager.GetString("ShareService_ShareFile_Sharing_files_is_not_supported", resourceCulture);
            }
        }

        public static string SignIn {
            get {
                return ResourceManager.GetString("SignIn", resourceCulture);
            }
        }

        public static string SkipImportCaption {
            get {
                return ResourceManager.GetString("SkipImportCaption", resourceCulture);
            }
        }

        public static string SkipImportQuestionFormat {
            get {
                return ResourceManager.GetString("SkipImportQuestionFormat", resourceCulture);
            }
        }

        public static string Small {
            get {
                return ResourceManager.GetString("Small", resourceCulture);
            }
        }

        public static string SmartImportPaused {
            get {
                // This is the last property here, and it follows the same pattern as all the
                // others: a single GetString call with its own literal key and the current
                // resourceCulture.
                return ResourceManager.GetString("SmartImportPaused", resourceCulture);
            }
        }
    }
}
