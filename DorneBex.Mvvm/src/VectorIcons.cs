using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace DorneBex.Mvvm
{
    /// <summary>
    /// Reference file for vector icon values to be used in other apps/modules.
    /// These do ***not*** correlate to values in the builtin Icon and VectorEditIcon classes.
    /// </summary>
    public static class VectorIcons
    {
        /// <summary>
        /// Codes are six-digit uppercase hex strings, numbered one after another from 10FFFF, with
        /// 11001F following Spreadsheet at 11001E. Give a new icon the next unused code. A repeated
        /// value would make two names share one entry in the set below.
        /// </summary>
        public const string Bore = "10FFFF",
            Geode = "110000",
            MapLayer = "110001",
            AllaLixIconColored = "110002",
            AlvoIcon = "110003",
            MirusPluginIcon = "110004",
            AllaLixLogoHorizontal = "110005",
            AllaLixLogoVertical = "110006",
            DorneBexIcon = "110007",
            DorneBexLogoHorizontal = "110008",
            DorneBexLogoVertical = "110009",
            AlvoLogo = "11000A",
            GenericHarvestIcon = "11000B",
            GrainGageIcon = "11000C",
            MirusIcon = "11000D",
            MirusLogo = "11000E",
            StrawWeightIcon = "11000F",
            MapOutline = "110010",
            Weight = "110011",
            TestWeight = "110012",
            Moisture = "110013",
            Actuator = "110014",
            LevelDetect = "110015",
            Health = "110016",
            TenKey = "110017",
            CalendarClock = "110018",
            Cycle = "110019",
            Harvest = "11001A",
            Trait = "11001B",
            ChartInfo = "11001C",
            FieldMap = "11001D",
            Spreadsheet = "11001E",

            MapNavigationCircular = "11001F",
            MapNavigationSequential = "110020",
            MapNavigationSerpentine = "110021";


        /// <summary>
        /// A code counts as a vector icon only if it is listed here; declaring the constant alone
        /// is not enough. Order here carries no meaning.
        /// </summary>
        private static readonly HashSet<string> VectorIconMap = new()
        {
            Bore,
            Geode,
            MapLayer,
            AllaLixIconColored,
            AlvoIcon,
            MirusPluginIcon,
            AllaLixLogoHorizontal,
            AllaLixLogoVertical,
            DorneBexIcon,
            DorneBexLogoHorizontal,
            DorneBexLogoVertical,
            AlvoLogo,
            GenericHarvestIcon,
            GrainGageIcon,
            MirusIcon,
            MirusLogo,
            StrawWeightIcon,
            MapOutline,
            Weight,
            TestWeight,
            Moisture,
            Actuator,
            LevelDetect,
            Health,
            TenKey,
            CalendarClock,
            Cycle,
            Harvest,
            Trait,
            FieldMap,
            Spreadsheet,
            
            ChartInfo,
            MapNavigationCircular,
            MapNavigationSequential,
            MapNavigationSerpentine,
        };

        /// <summary>
        /// Scan the cache to see if the supplied unicode string is a registered Vector Icon.
        /// This allows icon indicator items (like a ListViewItem) to automatically display either a string icon or a vector icon.
        /// </summary>
        public static bool IsVectorIcon(string unicode)
        {
            // The match uses default string equality, so it is exact and case-sensitive: "11000a"
            // does not match AlvoLogo. A null argument returns false, because null is never added
            // to the set.
            return VectorIconMap.Contains(unicode);
        }
    }
}
