// ELBELIA.Alta.Storage.SQLite.Map.PlotDataDescriptor.cs

using ELBELIA.Alta.Map;
using DorneBex.Core.Units;
using SQLite;

namespace ELBELIA.Alta.Storage.Map.SQLite
{
    /// <summary>
    /// Row describing one trait or identifier. Type 0 or 1 says which kind it is, and Name is the
    /// shared primary key, so a trait and an identifier cannot share a name. Optional settings are
    /// nullable columns, and ToTrait and ToIdentifier turn nulls into false, 0 or default values.
    /// </summary>
    internal class PlotDataDescriptor
    {
        #region Constants

        /// <summary>
        /// These are the values of the Type column. FromIdentifier writes the literal 1 and
        /// FromTrait writes 0, which match these constants.
        /// </summary>
        public const int IdentifierType = 1;
        public const int TraitType = 0;

        /// <summary>
        /// Names of the grain gage descriptors, the same as the reserved trait names.
        /// </summary>
        public const string Weight = ReservedTraits.Weight;
        public const string Moisture = ReservedTraits.Moisture;
        public const string TestWeight = ReservedTraits.TestWeight;

        #endregion Constants

        #region Auto-Implemented Properties

        public bool? CollectPostPlot { get; set; }

        public TraitDataSource? DataSource { get; set; }

        public DataType DataType { get; set; }

        /// <summary>
        /// Holds the trait's raw default value string, limited to 20 characters.
        /// </summary>
        [MaxLength(20)]
        public string DefaultValue { get; set; }

        [MaxLength(200)]
        public string Description { get; set; }

        [MaxLength(50)]
        public string DisplayName { get; set; }

        /// <summary>
        /// This and the other two unit columns store a unit's Name, or null when the trait has no
        /// unit. ToTrait looks each one up by name again.
        /// </summary>
        public string EnglishUnit { get; set; }

        public bool? Hidden { get; set; }

        public int? Length { get; set; }

        public string MetricUnit { get; set; }

        [MaxLength(50)]
        [PrimaryKey]
        public string Name { get; set; }

        public int? Precision { get; set; }

        public string RawUnit { get; set; }

        public bool? Repetitive { get; set; }

        public int? SortOrder { get; set; }

        /// <summary>
        /// Indexed so that rows can be filtered by kind, trait or identifier.
        /// </summary>
        [Indexed]
        public int Type { get; set; }

        #endregion Auto-Implemented Properties

        #region Public Methods

        /// <summary>
        /// Stores only name, display name, data type and sort order. Every trait-specific column
        /// stays null.
        /// </summary>
        public static PlotDataDescriptor FromIdentifier(Identifier identifier)
        {
            var descriptor = new PlotDataDescriptor
            {
                DataType = identifier.DataType,
                DisplayName = identifier.DisplayName,
                Name = identifier.Name,
                Type = 1,
                SortOrder = identifier.SortOrder
            };

            return descriptor;
        }

        /// <summary>
        /// SortOrder is not copied for traits, so it stays null here.
        /// </summary>
        public static PlotDataDescriptor FromTrait(Trait trait)
        {
            var descriptor = new PlotDataDescriptor
            {
                CollectPostPlot = trait.CollectPostPlot,
                DataSource = trait.DataSource,
                DataType = trait.DataType,
                DefaultValue = trait.GetRawDefaultValue(),
                Description = trait.Description,
                DisplayName = trait.DisplayName,
                Hidden = trait.Hidden,
                Length = trait.Length,
                Name = trait.Name,
                Precision = trait.Precision,
                Repetitive = trait.Repetitive,
                Type = 0,
                RawUnit = (trait.RawUnit == null ? null : trait.RawUnit.Name),
                MetricUnit = (trait.MetricUnit == null ? null : trait.MetricUnit.Name),
                EnglishUnit = (trait.EnglishUnit == null ? null : trait.EnglishUnit.Name),
            };

            return descriptor;
        }

        /// <summary>
        /// A null SortOrder becomes 0.
        /// </summary>
        public Identifier ToIdentifier()
        {
            var systemId = new Identifier(Name, DataType)
            {
                DisplayName = DisplayName,
                SortOrder = SortOrder ?? default(int)
            };

            return systemId;
        }

        /// <summary>
        /// Null flags become false. Null Length and Precision become 0, and a null DataSource
        /// becomes the enum's default value. Units are resolved afterwards and applied in one call.
        /// </summary>
        public Trait ToTrait()
        {
            var trait = new Trait(Name, DisplayName, DataType)
            {
                CollectPostPlot = CollectPostPlot ?? false,
                DataSource = DataSource ?? default(TraitDataSource),
                Description = Description,
                Hidden = Hidden ?? false,
                Length = Length ?? default(int),
                Precision = Precision ?? default(int),
                Repetitive = Repetitive ?? false,
                DefaultValue = DefaultValue
            };

            Unit rawUnit;
            // A null or empty name gives Unit.None. Otherwise the unit is whatever
            // Unit.TryFindAndRegisterUnit returns through its out parameter for that name.
            if (string.IsNullOrEmpty(RawUnit))
                rawUnit = Unit.None;
            else
                Unit.TryFindAndRegisterUnit(RawUnit, out rawUnit);

            Unit metricUnit;
            if (string.IsNullOrEmpty(MetricUnit))
                metricUnit = Unit.None;
            else
                Unit.TryFindAndRegisterUnit(MetricUnit, out metricUnit);

            Unit englishUnit;
            if (string.IsNullOrEmpty(EnglishUnit))
                englishUnit = Unit.None;
            else
                Unit.TryFindAndRegisterUnit(EnglishUnit, out englishUnit);

            // All three units are set together through SetUnits rather than one by one.
            trait.SetUnits(rawUnit, metricUnit, englishUnit);

            return trait;
        }

        #endregion Public Methods
    }
}
