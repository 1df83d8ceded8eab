using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Destructurama.Attributed;
using ELBELIA.Alta.Exceptions;
using ELBELIA.Alta.Properties;
using DorneBex.Core.Units;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Map
{
    /// <summary>
    /// a Plant Trait
    /// </summary>
    [Serializable]
    public class Trait
    {
        /// <summary>
        /// maximum length of Trait description, enforced by writing to the Description property.
        /// </summary>
        private const int MaximumDescriptionLength = 200;

        /// <summary>
        /// maximum length of Trait name and display name, enforced by writing to the Name and DisplayName properties.
        /// </summary>
        private const int MaximumDisplayNameLength = 50;

        /// <summary>
        /// maximum length of a string value.
        /// </summary>
        private const int MaximumStringLength = 50;

        /// <summary>
        /// prefix string used to identify picklists
        /// </summary>
        public const string PickListPrefix = "_LIST_";

        /// <summary>
        /// Name Comparer
        /// </summary>
        public static IEqualityComparer<Trait> NameComparer { get; } = new TraitNameEqualityComparer();

        /// <summary>
        /// Name and Type Comparer
        /// </summary>
        public static IEqualityComparer<Trait> NameDataTypeComparer { get; } = new NameDataTypeEqualityComparer();

        /// <summary>
        /// description for trait
        /// </summary>
        private string _description = string.Empty;

        /// <summary>
        /// default value for trait
        /// </summary>
        private object? _defaultValue;

        /// <summary>
        /// the display name for the trait, if different from the name.  Allows unique short code with the display being used for long description.
        /// </summary>
        private string _displayName = string.Empty;

        /// <summary>
        /// length of Trait.  Used when exporting for SD card storage.
        /// </summary>
        private int _length;

        /// <summary>
        /// name of trait
        /// </summary>
        private string _name = string.Empty;

        /// <summary>
        /// Truncation suffix when truncating a string
        /// </summary>
        private const string TruncationSuffix = "...";

        /// <summary>
        /// instantiate a Trait
        /// </summary>
        /// <param name="name">name of trait</param>
        /// <param name="dataType">type of Trait</param>
        public Trait(string name, DataType dataType)
            : this(name, name, dataType)
        {
        }

        /// <summary>
        /// instantiate a Trait
        /// </summary>
        /// <param name="name">name of trait</param>
        /// <param name="displayName">the display name for the trait, if different from the name.  Allows unique short code with the display being used for long description.</param>
        /// <param name="dataType">type of Trait</param>
        public Trait(string name, string displayName, DataType dataType)
        {
            // Repetitive and DataSource are given their starting values before Name, DisplayName
            // and DataType, so nothing set below depends on them being unset.
            Repetitive = false;
            DataSource = TraitDataSource.Keyboard;

            // setting these properties will trigger validation but only when the instance is fully constructed
            Name = name;
            // DisplayName is set after Name because its getter falls back to Name when the stored
            // display name is empty; a display name over 50 characters is truncated here rather
            // than rejected.
            DisplayName = displayName;
            // DataType has a private setter, so after construction the only ways to change it are
            // this constructor and the TypeAsText setter.
            DataType = dataType;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [collect post plot].
        /// </summary>
        /// <value><c>true</c> if [collect post plot]; otherwise, <c>false</c>.</value>
        [NotLoggedIfDefault]
        public bool CollectPostPlot { get; set; }

        /// <summary>
        /// get/set to source of trait data during collection
        /// </summary>
        [LogAsScalar]
        public TraitDataSource DataSource { get; set; }

        /// <summary>
        /// data type of Trait
        /// </summary>
        [LogAsScalar]
        public DataType DataType { get; private set; }

        /// <summary>
        /// default value for trait.  Must be compatible with type of Trait.
        /// </summary>
        [NotLogged]
        public object? DefaultValue
        {
            // For a pick list the default is the first pick-list entry, not the stored JSON text;
            // with an empty or missing list this yields null.
            get => IsPickList ? PickListValues.FirstOrDefault() : _defaultValue;
            set => _defaultValue = value;
        }

        /// <summary>
        /// Description of trait
        /// </summary>
        [NotLogged]
        public string Description
        {
            get => _description;
            set
            {
                // Null passes this check and is stored as is, so Description can hold null even
                // though it starts as an empty string.
                if (value is not null and { Length: > MaximumDescriptionLength })
                {
                    throw new TraitException(Resource.DescriptionLengthError);
                }

                _description = value;
            }
        }

        /// <summary>
        /// the display name for the trait.
        /// </summary>
        [NotLogged]
        public string DisplayName
        {
            get
            {
                // An empty stored display name falls back to Name, so a trait built with an empty
                // display name still shows its name.
                if (string.IsNullOrEmpty(_displayName))
                {
                    // if the name is auto generated, remove since that's for writing to disk to make unique.
                    if (IsPickList && !string.IsNullOrEmpty(Name))
                    {
                        // Every occurrence of the prefix is removed, not only the leading one;
                        // "_LIST_Colour" shows as "Colour".
                        return Name.Replace(PickListPrefix, string.Empty);
                    }

                    return Name;
                }

                return _displayName;
            }
            private set
            {
                // Over-long display names are truncated instead of throwing, unlike Name; a 60
                // character value becomes its first 47 characters followed by "...", exactly 50 in
                // total.
                if (value.Length > MaximumDisplayNameLength)
                {
                    // Assigning through the property rather than the field runs the setter again,
                    // which stores the 50 character result because it no longer exceeds the limit.
                    DisplayName = string.Format(CultureInfo.InvariantCulture, "{0}{1}", value.Substring(0, MaximumDisplayNameLength - TruncationSuffix.Length), TruncationSuffix);
                    return;
                }

                _displayName = value;
            }
        }

        /// <summary>
        /// get/set hidden state
        /// </summary>
        [NotLoggedIfDefault]
        public bool Hidden { get; set; }

        /// <summary>
        /// get a flag indicating if the trait is a pick list
        /// </summary>
        public bool IsPickList => Name.StartsWith(PickListPrefix);

        /// <summary>
        /// length of Trait.  Used when exporting for SD card storage.
        /// </summary>
        [NotLogged]
        public int Length
        {
            get => _length;
            set
            {
                // Zero is allowed; only negative lengths are rejected.
                if (value < 0)
                {
                    throw new TraitException(Resource.NegativeNumberError);
                }

                _length = value;
            }
        }

        /// <summary>
        /// name of trait
        /// </summary>
        /// <remarks>
        ///   <para>validates length &lt;= <see cref="MaximumDisplayNameLength" /> and not empty.</para>
        /// </remarks>
        public string Name
        {
            get => _name;
            private set
            {
                // A null value throws NullReferenceException here rather than TraitException.
                var length = value.Length;
                // Both empty names and names over 50 characters are rejected, so a constructed
                // Trait always has a name of 1 to 50 characters.
                if (length > MaximumDisplayNameLength || length == 0)
                {
                    throw new TraitException(Resource.NameLengthError);
                }

                _name = value;
            }
        }

        /// <summary>
        /// list of picklist values
        /// if only containing one value, the trait data will have a value of that same string.
        /// </summary>
        [NotLogged]
        public List<string> PickListValues
        {
            get
            {
                // Traits that are not pick lists, and pick lists with no stored default, give a
                // new empty list on every read.
                var result = new List<string>();
                if (IsPickList && _defaultValue is not null)
                {
                    // For a pick list the stored default is the JSON array text written by the
                    // setter; a non-string default gives an empty list.
                    if (_defaultValue is string json)
                    {
                        if (string.IsNullOrEmpty(json))
                        {
                            return result;
                        }

                        // A new list is deserialized on every read, so changing the returned list
                        // does not change the trait; assign the property to store changes.
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(json) ?? new();
                    }
                }

                return result;
            }
            set
            {
                // The pick-list state comes from the name prefix, so Name must start with "_LIST_"
                // before values can be assigned.
                if (IsPickList == false)
                {
                    throw new InvalidOperationException(Resource.Trait_must_be_prefixed_with_the_PickListPrefix);
                }

                // An empty list clears the default, so a later read returns an empty list and
                // DefaultValue returns null.
                if (value.Count == 0)
                {
                    DefaultValue = null;
                    return;
                }

                // The list is stored as JSON text in the default value field; for example
                // ["Red","Green"] is kept as the string "[\"Red\",\"Green\"]".
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(value);

                _defaultValue = json;
            }
        }

        /// <summary>
        /// number of decimal places to display when reading decimal Trait data
        /// </summary>
        [NotLogged]
        public int Precision { get; set; }

        /// <summary>
        /// get/set repetitive state
        /// </summary>
        [NotLoggedIfDefault]
        public bool Repetitive { get; set; }

        /// <summary>
        /// raw data unit of the trait
        /// </summary>
        [LogAsScalar]
        public Unit RawUnit { get; private set; } = Unit.None;

        /// <summary>
        /// english unit of the trait
        /// </summary>
        [LogAsScalar]
        public Unit EnglishUnit { get; private set; } = Unit.None;

        /// <summary>
        /// metric unit of the trait
        /// </summary>
        [LogAsScalar]
        public Unit MetricUnit { get; private set; } = Unit.None;

        /// <summary>
        /// Gets the type as text.
        /// </summary>
        /// <value>The type as text.</value>
        /// <exception cref="UnknownTraitTypeException"></exception>
        [NotLogged]
        public string TypeAsText
        {
            // Any DataType value outside these four maps to the unknown-type text instead of
            // throwing.
            get => DataType switch
            {
                DataType.Int => Resource.IntType,
                DataType.Float => Resource.FloatType,
                DataType.String => Resource.StringType,
                DataType.DateTime => Resource.DateTimeType,
                _ => Resource.UnknownTraitType_Trait_TypeAsText
            };

            set
            {
                // The match ignores case, so "INT" and "int" both give DataType.Int when they
                // equal the resource text apart from case.
                if (string.Compare(value, Resource.IntType, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    DataType = DataType.Int;
                }
                else if (string.Compare(value, Resource.FloatType, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    DataType = DataType.Float;
                }
                else if (string.Compare(value, Resource.StringType, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    DataType = DataType.String;
                }
                else if (string.Compare(value, Resource.DateTimeType, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    DataType = DataType.DateTime;
                }
                else
                {
                    // Unrecognised text throws and leaves DataType unchanged.
                    var message = string.Format(CultureInfo.CurrentCulture, Resource.UnknownTraitType__0, value);
                    throw new UnknownTraitTypeException(message);
                }
            }
        }

        /// <summary>
        /// == comparison of 2 Trait instances
        /// </summary>
        /// <param name="left">left trait</param>
        /// <param name="right">right trait</param>
        /// <returns>boolean reflecting equality</returns>
        public static bool operator ==(Trait left, Trait right) => Equals(left, right);

        /// <summary>
        /// != comparison of 2 Trait instances
        /// </summary>
        /// <param name="left">left trait</param>
        /// <param name="right">right trait</param>
        /// <returns>boolean reflecting non-equality</returns>
        public static bool operator !=(Trait left, Trait right) => Equals(left, right) == false;

        /// <summary>
        /// compares 2 traits names and returns an integer that indicates whether one is less than, equal to, or greater than the other
        /// </summary>
        /// <param name="x">left side of comparison</param>
        /// <param name="y">right side of comparison</param>
        /// <returns>
        ///   <para><c>0</c> if they are equal</para>
        ///   <para>positive (<c>1</c>) if <paramref name="x" /> is "greater" (you wouldn't).</para>
        ///   <para>negative (<c>-1</c>) if <paramref name="x" /> is "less" .</para>
        /// </returns>
        public static int TraitNameComparer(Trait x, Trait y)
        {
            // Comparison algorithm in descending priority:
            // 1. Trait name

            if (x == null && y == null)
            {
                // Ordering: two nulls are equal, a null sorts after any trait, and non-null traits
                // sort by ordinal, case-sensitive name.
                return 0;
            }

            if (x == null)
            {
                return 1;
            }

            if (y == null)
            {
                return -1;
            }

            // This ordering is case-sensitive, while NameComparer ignores case, so two traits can
            // be equal under one and differ under the other.
            return string.Compare(x.Name, y.Name, StringComparison.Ordinal);
        }

        /// <summary>
        /// copy the default value of an existing trait for purposes of import
        /// </summary>
        /// <param name="trait">instance to copy from</param>
        public void CopyDefaultValue(Trait trait)
        {
            // Copies the raw field, so a pick list's JSON text is copied as is rather than reduced
            // to its first entry the way DefaultValue would be.
            _defaultValue = trait._defaultValue;
        }

        /// <summary>
        /// == comparison of 2 Trait instances
        /// </summary>
        /// <param name="obj">trait instance to compare against</param>
        /// <returns>result of comparison</returns>
        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Only exact Trait instances compare equal; an instance of a derived type never equals
            // a Trait through this override.
            if (obj.GetType() != typeof(Trait))
            {
                return false;
            }

            return Equals((Trait)obj);
        }

        /// <summary>
        /// == comparison of 2 Trait instances
        /// </summary>
        /// <param name="other">instance to compare against</param>
        /// <returns>result of comparison</returns>
        public bool Equals(Trait? other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Equality uses name (case-sensitive), data type and length only; description, units,
            // default and flags are ignored.
            return Equals(other._name, _name) && Equals(other.DataType, DataType) && other._length == _length;
        }

        /// <summary>
        /// hashcode used to uniquely identify this Trait.  Used primarily in list/dictionary quick checks for equality
        /// </summary>
        /// <returns>hash code</returns>
        public override int GetHashCode()
        {
            // Hashes the same three fields that Equals compares, so equal traits give equal hash
            // codes; overflow from the multiply wraps instead of throwing.
            unchecked
            {
                var hashCode = _name != null ? _name.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ DataType.GetHashCode();
                hashCode = (hashCode * 397) ^ _length;
                return hashCode;
            }
        }

        /// <summary>
        /// Gets the raw value for the default value.
        /// </summary>
        /// <returns></returns>
        public string GetRawDefaultValue()
        {
            // Returns the stored value as text, which for a pick list is the JSON array rather
            // than its first entry.
            return _defaultValue == null ? string.Empty : Convert.ToString(_defaultValue) ?? string.Empty;
        }

        /// <summary>
        /// set all units to the same
        /// </summary>
        /// <param name="commonUnit">the unit to assign to all</param>
        public void SetUnits(Unit commonUnit)
        {
            // Raw, metric and English units all get the same unit.
            this.SetUnits(commonUnit, commonUnit, commonUnit);
        }

        /// <summary>
        /// set all units to the same
        /// </summary>
        /// <param name="rawUnit">the raw unit of the trait</param>
        /// <param name="metricUnit">the metric unit of the trait.</param>
        /// <param name="englishUnit">the english unit of the trait.</param>
        public void SetUnits(Unit rawUnit, Unit metricUnit, Unit englishUnit)
        {
            // The argument order is raw, metric, English, which differs from the order of the
            // properties, so check the order at call sites.
            this.RawUnit = rawUnit;
            this.MetricUnit = metricUnit;
            this.EnglishUnit = englishUnit;
        }

        /// <summary>
        /// display friendly version of instance
        /// </summary>
        /// <returns>string representation of this trait</returns>
        public override string ToString()
        {
            var result = new string[]
                         {
                             string.Format(CultureInfo.InvariantCulture, Resource.NameEqualsParam, Name),
                             string.Format(CultureInfo.InvariantCulture, Resource.DescriptionEqualsParam, Description),
                             string.Format(CultureInfo.InvariantCulture, Resource.TypeEqualsParam, (short)DataType),
                             string.Format(CultureInfo.InvariantCulture, Resource.LengthEqualsParam, Length),
                             string.Format(CultureInfo.InvariantCulture, Resource.PrecisionEqualsParam, Precision),
                             string.Format(CultureInfo.InvariantCulture, Resource.RepetitiveEqualsParam, Convert.ToSByte(Repetitive)),
                             string.Format(CultureInfo.InvariantCulture, Resource.DataSourceEqualsParam, (short)DataSource),
                             string.Format(CultureInfo.InvariantCulture, Resource.DefaultValueEqualsParam, DefaultValue)
                         };
            return string.Join(Environment.NewLine, result);
        }

        /// <summary>
        /// serialize this instance to JSON
        /// </summary>
        /// <returns>a string containing the JSON</returns>
        public string Serialize()
        {
            var dto = new TraitDto
                      {
                          Name = Name
                        , DisplayName = DisplayName
                        , DataType = DataType
                        , Description = Description
                        , DefaultValue = DefaultValue
                        , DataSource = DataSource
                        , EnglishUnit = EnglishUnit.Name ?? string.Empty
                        , MetricUnit = MetricUnit.Name ?? string.Empty
                        , RawUnit = RawUnit.Name ?? string.Empty
                        , PickListValues = PickListValues
                        , Hidden = Hidden
                        , Length = Length
                        , Precision = Precision
                        , Repetitive = Repetitive
                        , CollectPostPlot = CollectPostPlot
                      };
            // System.Text.Json writes enums as numbers by default, so DataType and DataSource are
            // stored as numeric values.
            return JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Returns false with a null trait for blank input, unreadable JSON, a missing name, or any
        /// exception thrown while the trait is built; validation errors such as a name that is too
        /// long are caught and logged here rather than thrown to the caller.
        /// </summary>
        public static bool TryDeserialize(string? json, ILogger logger, out Trait? trait)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                trait = null;
                return false;
            }

            try
            {
                var dto = JsonSerializer.Deserialize<TraitDto>(json);
                // An empty name is turned away here instead of being left to the Name setter to
                // throw.
                if (dto == null || string.IsNullOrEmpty(dto.Name))
                {
                    trait = null;
                    return false;
                }

                // Object initializers run after the constructor, so these assignments go through
                // the same validation as the Description and Length setters.
                trait = new Trait(dto.Name, dto.DisplayName ?? string.Empty, dto.DataType)
                        {
                            Description = dto.Description ?? string.Empty,
                            DefaultValue = ReadDefaultValue(dto.DefaultValue, dto.DataType),
                            DataSource = dto.DataSource,
                            RawUnit = TryGetUnit(dto.RawUnit),
                            EnglishUnit = TryGetUnit(dto.EnglishUnit),
                            MetricUnit = TryGetUnit(dto.MetricUnit),
                            Hidden = dto.Hidden,
                            Length = dto.Length,
                            Precision = dto.Precision,
                            Repetitive = dto.Repetitive,
                            CollectPostPlot = dto.CollectPostPlot
                        };
                // The list is only applied when it has entries, so a non-pick-list trait that
                // saved an empty list does not reach the setter, which would throw for it.
                if (dto.PickListValues?.Count > 0)
                {
                    trait.PickListValues = dto.PickListValues;
                }

                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Trait deserialization failed");
                // The full JSON text goes into the log on failure.
                logger.LogError("json of failed trait was {Json}", json);
                trait = null;
                return false;
            }
        }

        /// <summary>
        /// A blank or unknown unit name becomes Unit.None instead of failing the whole load.
        /// </summary>
        private static Unit TryGetUnit(string? unitName)
        {
            if (string.IsNullOrWhiteSpace(unitName))
            {
                return Unit.None;
            }

            // A name that is found is also registered, so later lookups can find it.
            if (Unit.TryFindAndRegisterUnit(unitName, out var unit) == false)
            {
                return Unit.None;
            }

            return unit;
        }

        /// <summary>
        /// Turns a default value read from JSON into a value matching the trait's data type.
        /// </summary>
        private static object? ReadDefaultValue(object? value, DataType dataType)
        {
            if (value is not JsonElement element)
            {
                return value;
            }

            switch (element.ValueKind)
            {
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return null;
                case JsonValueKind.Number when dataType == DataType.Int && element.TryGetInt32(out var intValue):
                    return intValue;
                case JsonValueKind.Number when dataType == DataType.Float && element.TryGetDouble(out var floatValue):
                    return floatValue;
                case JsonValueKind.String when dataType == DataType.DateTime && element.TryGetDateTime(out var dateValue):
                    return dateValue;
                case JsonValueKind.String:
                    return element.GetString();
                default:
                    return element.ToString();
            }
        }

        // DTO used for serialization
        private sealed class TraitDto
        {
            /// <summary>
            /// DisplayName and the other nullable members may be missing from older or hand-written
            /// JSON; Name defaults to empty, which TryDeserialize rejects.
            /// </summary>
            public string Name { get; set; } = string.Empty;

            public string? DisplayName { get; set; }

            public string? Description { get; set; }

            public object? DefaultValue { get; set; }

            public TraitDataSource DataSource { get; set; }

            public DataType DataType { get; set; }

            public string? RawUnit { get; set; }

            public string? MetricUnit { get; set; }

            public string? EnglishUnit { get; set; }

            public List<string>? PickListValues { get; set; }

            public bool Hidden { get; set; }

            public bool CollectPostPlot { get; set; }

            public bool Repetitive { get; set; }

            public int Length { get; set; }

            public int Precision { get; set; }
        }

        /// <summary>
        /// trait name equality comparer
        /// </summary>
        private sealed class TraitNameEqualityComparer : IEqualityComparer<Trait>
        {
            /// <summary>
            /// == comparison of 2 Trait instances
            /// </summary>
            /// <param name="x">left trait</param>
            /// <param name="y">right trait</param>
            /// <returns>result of comparison</returns>
            public bool Equals(Trait? x, Trait? y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                if (ReferenceEquals(x, null))
                {
                    return false;
                }

                if (ReferenceEquals(y, null))
                {
                    return false;
                }

                if (x.GetType() != y.GetType())
                {
                    return false;
                }

                // Names match without regard to case, so "Height" and "HEIGHT" count as the same
                // trait; data type and length are ignored.
                return string.Equals(x.Name.ToUpperInvariant(), y.Name.ToUpperInvariant());
            }

            /// <summary>
            /// hashcode used to uniquely identify this Trait.  Used primarily in list/dictionary quick checks for equality
            /// </summary>
            /// <param name="obj">trait to lookup hash code for</param>
            /// <returns>hash code</returns>
            public int GetHashCode(Trait obj)
            {
                unchecked
                {
                    // The hash uses the upper-cased name to agree with Equals, so names differing
                    // only in case hash alike.
                    var hashCode = obj.Name != null ? obj.Name.ToUpperInvariant().GetHashCode() : 0;
                    return hashCode * 397;
                }
            }
        }

        /// <summary>
        /// Same case-insensitive name match as NameComparer, but the data type must also agree;
        /// length is ignored.
        /// </summary>
        private sealed class NameDataTypeEqualityComparer : IEqualityComparer<Trait>
        {
            /// <summary>
            /// == comparison of 2 Trait instances
            /// </summary>
            /// <param name="x">left trait</param>
            /// <param name="y">right trait</param>
            /// <returns>result of comparison</returns>
            public bool Equals(Trait? x, Trait? y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                if (ReferenceEquals(x, null))
                {
                    return false;
                }

                if (ReferenceEquals(y, null))
                {
                    return false;
                }

                if (x.GetType() != y.GetType())
                {
                    return false;
                }

                // Compares the fields directly; through the constructor the name is always
                // non-empty, so ToUpperInvariant has a value to work on.
                return x.DataType == y.DataType && string.Equals(x._name.ToUpperInvariant(), y._name.ToUpperInvariant());
            }

            /// <summary>
            /// hashcode used to uniquely identify this Trait.  Used primarily in list/dictionary quick checks for equality
            /// </summary>
            /// <param name="obj">trait to lookup hash code for</param>
            /// <returns>hash code</returns>
            public int GetHashCode(Trait obj) => ((obj._name != null ? obj._name.ToUpperInvariant().GetHashCode() : 0) * 397) ^ (int)obj.DataType;
        }
    }
}
