using System;
using System.Threading.Tasks;
using ELBELIA.Alta.Storage.Map;

namespace ELBELIA.Alta.Map
{
    /// <summary>
    /// This class contains the IDs for the reserved settings.
    /// </summary>
    public static class ReservedSettings
    {
        #region Settings

        /// <summary>
        /// Prefix for setting keys built from an identifier; the rest of the key is supplied by
        /// callers.
        /// </summary>
        public const string ID_PREFIX = "Id__";
        /// <summary>
        /// Suffix appended to a trait name to store the last selected repetition for its spatial
        /// view; see the fixed "__Spatial__RepId" keys below that follow the same pattern.
        /// </summary>
        public const string LastRepIdSettingKeySuffix = "__Spatial__RepId";
        public const string RandomNavigation = "RandomNavEnabled";
        /// <summary>
        /// The saved maximum and minimum suffixes pair up, so keep them sharing the "__Spatial__"
        /// middle part with the repetition suffix.
        /// </summary>
        public const string SavedMaximumKeySuffix = "__Spatial__Max";
        public const string SavedMinimumKeySuffix = "__Spatial__Min";
        public const string SPATIAL_SCREEN_QUADRANT = "SpatialQuad_";
        public const string StatisticPrefix = "Statistic__";
        public const string TRAIT_PREFIX = "Trait__";

        /// <summary>
        /// Same shape as a trait name plus LastRepIdSettingKeySuffix; renaming either side breaks
        /// lookups of values already saved.
        /// </summary>
        public const string YieldSpatialRepetitiveId = "Yield__Spatial__RepId";
        public const string ZOOM_LEVEL = "_ZoomLevel__";

        /// <summary>
        /// Returns false when the setting has never been saved, so random navigation is off by
        /// default.
        /// </summary>
        public static async Task<bool> IsRandomNavigationEnabled(this IMapStorageAccess storageAccess)
        {
            var hasSetting = await storageAccess.CachedStorage.HasSetting(RandomNavigation);

            if(hasSetting)
            {
                // The value is stored as bool.ToString() by SetRandomNavigation, so
                // Convert.ToBoolean reads it back; a value saved in another form would fail to
                // convert.

                return await storageAccess.CachedStorage.GetSetting(RandomNavigation, Convert.ToBoolean);
            }

            return false;
        }

        public static Task SetRandomNavigation(this IMapStorageAccess storageAccess, bool isEnabled)
        {
            // Saved as "True" or "False", the form IsRandomNavigationEnabled parses.
            return storageAccess.CachedStorage.SaveSetting(RandomNavigation, isEnabled.ToString());
        }

        #endregion

        /// <summary>
        /// The current order of the trait collections.
        /// </summary>
        public static readonly string CollectionOrder = "CollectionOrder";

        /// <summary>
        /// Setting key; the value must stay unchanged so previously saved settings are still found.
        /// </summary>
        public static readonly string CurrentTraitsPlotText = "CurrentTraitsPlotText";

        public static readonly string HopperWeightSpatialSelectedRepId = "HopperWeight__Spatial__RepId";

        /// <summary>
        /// The trait representing the 'ID' data.
        /// </summary>
        public static readonly string ID1 = "ID1";

        /// <summary>
        /// The trait representing the second 'ID' data.
        /// </summary>
        public static readonly string ID2 = "ID2";

        /// <summary>
        /// The ID2 Visibility.
        /// </summary>
        public static readonly string ID2Visible = "ID2Visible";

        /// <summary>
        /// The trait representing the third 'ID' data.
        /// </summary>
        public static readonly string ID3 = "ID3";

        /// <summary>
        /// The ID3 Visibility.
        /// </summary>
        public static readonly string ID3Visible = "ID3Visible";

        /// <summary>
        /// The the ID of the filtered identifier.
        /// </summary>
        /// <remarks>MAPPING_TYPE: None</remarks>
        public static readonly string IdentifierFilterId = "FilteredIdentifier";

        /// <summary>
        /// The type of identifier it is being filtered by.
        /// </summary>
        public static readonly string IdentifierFilterType = "IdentifierFilterType";

        /// <summary>
        /// The value of the identifier being filtered by.
        /// </summary>
        public static readonly string IdentifierFilterValue = "IdentifierFilterValue";

        /// <summary>
        /// Follows the "&lt;trait&gt;__Spatial__RepId" pattern; the other selected-repetition keys
        /// below do too.
        /// </summary>
        public static readonly string MoistureSpatialSelectedRepId = "Moisture__Spatial__RepId";

        /// <summary>
        /// The trait representing the 'StandardMoisture' data.
        /// </summary>
        /// <remarks>MAPPING_TYPE: Repetitive</remarks>
        public static readonly string StandardMoisture = "StandardMoisture";

        /// <summary>
        /// The trait representing the 'StandardYield' data.
        /// </summary>
        /// <remarks>MAPPING_TYPE: Repetitive</remarks>
        public static readonly string StandardYield = "StandardYield";

        public static readonly string SubSampleWeightSpatialSelectedRepId = "SubSampleWeight__Spatial__RepId";

        /// <summary>
        /// The settings key for the default color palette.
        /// </summary>
        public static readonly string TraitColorPalette = "ColorPalette";

        /// <summary>
        /// The settings key prefix for custom traits.
        /// </summary>
        public static readonly string TraitColorPrefix = "TraitColor-";

        /// <summary>
        /// The setting that indicates which traits are visible in the collection form. This is a
        /// concatenation of the trait IDs using '/' inbetween that correspond with the DataGridColumn.Header index.
        /// </summary>
        /// <remarks>
        /// IsTraitVisible in GrainSampleCollectionForm/MoistureSampleCollectionForm reads this.
        /// </remarks>
        public static readonly string TraitsVisible = "TraitsVisible";

        public static readonly string WeightSpatialSelectedRepId = "Weight__Spatial__RepId";
    }
}
