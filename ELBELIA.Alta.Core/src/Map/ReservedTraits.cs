using System;
using System.ComponentModel;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta.Map
{
    /// <summary>
    /// This class contains the names of the reserved traits, along with predefined trait instances
    /// for use throughout ALTA.
    /// </summary>
    public static class ReservedTraits
    {
        /// <summary>
        /// The name of the trait used to distinguish the 'Current Traits' collection name.
        /// </summary>
        public const string CurrentTraitsName = "Current Traits";

        /// <summary>
        /// Reserved trait names; these strings are matched by name, so changing one orphans stored
        /// data under the old name.
        /// </summary>
        public const string Cycle = "Cycle";

        public const string Date = "Date";

        /// <summary>
        /// The name of the trait used to distinguish times in plot history.
        /// </summary>
        public const string DateTime = "__Date/Time";

        /// <summary>
        /// Also rejected as a custom trait name by IsReservedTraitName, case-insensitively.
        /// </summary>
        public const string HarvestSeqNum = "Harvest Sequence";

        public const string HopperWeight = "HopperWeight";

        public const string Id2 = "ID2";

        public const string Moisture = "Moisture";

        /// <summary>
        /// The name of the Quick Note trait.
        /// </summary>
        public const string QuickNote = "__QuickNote";
        /// <summary>
        /// Range and Row together locate a plot, matching PlotPosition's Range and Row.
        /// </summary>
        public const string Range = "Range";

        public const string Row = "Row";

        /// <summary>
        /// The name of the invisible trait used by ALTA to keep track of a plot's
        /// 'index' in the sequence. This is stored as a 64-bit integer.
        /// </summary>
        public const string SeqNum = "__SEQ#";

        public const string SubSampleWeight = "SubSampleWeight";

        /// <summary>
        /// TestWeight, Weight and Moisture also serve as the keys HasTestWeight, HasWeight and
        /// HasMoisture look for in a template.
        /// </summary>
        public const string TestWeight = "TestWeight";
        public const string Time = "Time";

        public const string TraitData = "Trait Data";

        public const string TraitName = "Trait Name";

        public const string Weight = "Weight";

        /// <summary>
        /// The trait for the reserved moisture trait.
        /// </summary>
        /// <remarks>Device</remarks>
        public static readonly Trait MoistureTrait;

        /// <summary>
        /// The trait for the reserved moisture trait that has the Repetitive flag set to true.
        /// </summary>
        /// <remarks>Device</remarks>
        public static readonly Trait RepetitiveMoistureTrait;

        /// <summary>
        /// The trait for the reserved weight trait that has the Repetitive flag set to true.
        /// </summary>
        /// <remarks>Device</remarks>
        public static readonly Trait RepetitiveWeightTrait;

        /// <summary>
        /// The trait for the reserved test weight trait.
        /// </summary>
        /// <remarks>Device</remarks>
        public static readonly Trait TestWeightTrait;

        /// <summary>
        /// The trait for the reserved weight trait.
        /// </summary>
        /// <remarks>Device</remarks>
        public static readonly Trait WeightTrait;

        /// <summary>
        /// Carries the "Current Traits" collection name as a string trait; it is not a device
        /// trait.
        /// </summary>
        public static readonly Trait CurrentTraits;

        /// <summary>
        /// Weight and Moisture each get two instances with the same name, one repetitive and one
        /// not; name-based comparison treats the pair as one trait.
        /// </summary>
        static ReservedTraits()
        {
            CurrentTraits = new Trait(CurrentTraitsName, Resource.CurrentTraits, DataType.String);

            MoistureTrait = new Trait(Moisture, Resource.Moisture, DataType.Float)
            {
                DataSource = TraitDataSource.Device
            };

            // Units are passed as default, metric, then English; the other device traits keep this
            // order.
            MoistureTrait.SetUnits(
                GrainGageDataUnits.MoistureDataSourceUnits.DefaultUnit,
                GrainGageDataUnits.MoistureDataSourceUnits.MetricUnit,
                GrainGageDataUnits.MoistureDataSourceUnits.EnglishUnit);

            RepetitiveWeightTrait = new Trait(Weight, Resource.Weight, DataType.Float)
            {
                Repetitive = true,
                DataSource = TraitDataSource.Device
            };

            RepetitiveWeightTrait.SetUnits(
                GrainGageDataUnits.WeightDataSourceUnits.DefaultUnit,
                GrainGageDataUnits.WeightDataSourceUnits.MetricUnit,
                GrainGageDataUnits.WeightDataSourceUnits.EnglishUnit);

            RepetitiveMoistureTrait = new Trait(Moisture, Resource.Moisture, DataType.Float)
            {
                Repetitive = true,
                DataSource = TraitDataSource.Device
            };

            RepetitiveMoistureTrait.SetUnits(
                GrainGageDataUnits.MoistureDataSourceUnits.DefaultUnit,
                GrainGageDataUnits.MoistureDataSourceUnits.MetricUnit,
                GrainGageDataUnits.MoistureDataSourceUnits.EnglishUnit);

            TestWeightTrait = new Trait(TestWeight, Resource.TestWeightDisplay, DataType.Float)
            {
                DataSource = TraitDataSource.Device
            };

            TestWeightTrait.SetUnits(
                GrainGageDataUnits.TestWeightDataSourceUnits.DefaultUnit,
                GrainGageDataUnits.TestWeightDataSourceUnits.MetricUnit,
                GrainGageDataUnits.TestWeightDataSourceUnits.EnglishUnit);

            WeightTrait = new Trait(Weight, Resource.Weight, DataType.Float)
            {
                DataSource = TraitDataSource.Device
            };

            WeightTrait.SetUnits(
                GrainGageDataUnits.WeightDataSourceUnits.DefaultUnit,
                GrainGageDataUnits.WeightDataSourceUnits.MetricUnit,
                GrainGageDataUnits.WeightDataSourceUnits.EnglishUnit);
        }

        /// <summary>
        /// Checks whether a name is a reserved trait name.
        /// </summary>
        public static bool IsReservedTraitName(string name)
        {
            // The comparison ignores case, so "weight" is reserved too. The bare "QuickNote" is
            // listed next to "__QuickNote" so that both spellings are rejected. A null name
            // throws.
            return name.Equals(Weight, StringComparison.OrdinalIgnoreCase) ||
                   name.Equals(Moisture, StringComparison.OrdinalIgnoreCase) ||
                   name.Equals(TestWeight, StringComparison.OrdinalIgnoreCase) ||
                   name.Equals(SeqNum, StringComparison.OrdinalIgnoreCase) ||
                   name.Equals(HarvestSeqNum, StringComparison.OrdinalIgnoreCase) ||
                   name.Equals(QuickNote, StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("QuickNote", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Given a property's data, creates a trait.
        /// </summary>
        public static Trait CreateTraitForProperty(IDeviceProperty property, TraitDataSource source, string name = null, string displayName = null)
        {
            // Every created trait gets the given data source; only the data type and precision
            // vary.
            Trait CreateTrait(string name, string displayName, DataType dataType, TraitDataSource traitDataSource) =>
                new Trait(name, displayName, dataType)
                {
                    DataSource = traitDataSource
                };

            Trait trait = null;

            // Null name or display name falls back to the property's own; an empty string is kept
            // as given.
            if(name == null)
                name = property.Name;

            if(displayName == null)
                displayName = property.DisplayName;

            // Numeric validators and pick lists both map to Int, since a pick list stores an
            // index-like whole value. This check runs before the switch, so it wins over the
            // validator cases.
            if(property is not null
               && (property.Validator is NumericPropertyValueValidator || property.Formatter is PickListValueFormatter))
                trait = CreateTrait(name, displayName, DataType.Int, source);
            else
                switch(property.Validator)
                {
                    case DecimalPropertyValueValidator decimalValidator:
                        trait = CreateTrait(name, displayName, DataType.Float, source);
                        // Precision is copied only for decimal validators; other traits keep the
                        // Trait default.
                        trait.Precision = decimalValidator.Precision;
                        break;

                    case TextPropertyValueValidator:
                        trait = CreateTrait(name, displayName, DataType.String, source);
                        break;

                    case DefaultPropertyValueValidator defaultValidator:
                        // bool maps to String, so booleans are stored as text; other value types
                        // leave the type null and end up as String below.
                        DataType? type = defaultValidator.ValueType switch
                        {
                            Type t when t == typeof(int) => DataType.Int,
                            Type t when t == typeof(float) => DataType.Float,
                            Type t when t == typeof(double) => DataType.Float,
                            Type t when t == typeof(string) => DataType.String,
                            Type t when t == typeof(bool) => DataType.String,
                            _ => null
                        };

                        if(type.HasValue)
                            trait = CreateTrait(name, displayName, type.Value, source);

                        break;
                    default:
                    {
                        // Trait is always null here, so an unknown validator always gives a String
                        // trait.
                        if(trait == null)
                            trait = CreateTrait(name, displayName, DataType.String, source);

                        break;
                    }
                }

            // Catches a default validator whose type had no mapping, giving a String trait.
            if(trait == null)
                trait = CreateTrait(name, displayName, DataType.String, source);

            return trait;
        }
    }
}
