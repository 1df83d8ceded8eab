using System.Globalization;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta.Map
{
    /// <summary>
    /// class to store query results of experiment data
    /// </summary>
    public class TraitData
    {
        /// <summary>Initializes a new instance of the <see cref="TraitData" /> class.</summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="traitName">Name of the trait.</param>
        /// <param name="dataType">Type of the data.</param>
        /// <param name="repetitiveId">Date of the data.</param>
        internal TraitData(PlotKey plotKey, string traitName, DataType dataType, RepetitiveId repetitiveId)
        {
            // A new value is stamped with local time at creation; OverrideTimeStamp replaces it,
            // for example when reading stored data.
            PlotKey = plotKey;
            TraitName = traitName;
            DataType = dataType;
            RepetitiveId = repetitiveId;
            // DateTime.Now is local time, not UTC, so stamps from devices in different time zones
            // do not line up.
            TimeStamp = DateTime.Now;
        }

        /// <summary>Initializes a new instance of the <see cref="TraitData" /> class.</summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="traitName">Name of the trait.</param>
        /// <param name="repetitiveId">Date of the data.</param>
        /// <param name="value">The value.</param>
        internal TraitData(PlotKey plotKey, string traitName, RepetitiveId repetitiveId, string value)
            : this(plotKey, traitName, DataType.String, repetitiveId)
        {
            // Only the value field matching DataType is set; the other value properties stay null.
            StringValue = value;
        }

        /// <summary>Initializes a new instance of the <see cref="TraitData" /> class.</summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="traitName">Name of the trait.</param>
        /// <param name="repetitiveId">Date of the data.</param>
        /// <param name="value">The value.</param>
        internal TraitData(PlotKey plotKey, string traitName, RepetitiveId repetitiveId, DateTime value)
            : this(plotKey, traitName, DataType.DateTime, repetitiveId)
        {
            DateTimeValue = value;
        }

        /// <summary>Initializes a new instance of the <see cref="TraitData" /> class.</summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="traitName">Name of the trait.</param>
        /// <param name="repetitiveId">Date of the data.</param>
        /// <param name="value">The value.</param>
        internal TraitData(PlotKey plotKey, string traitName, RepetitiveId repetitiveId, double value)
            : this(plotKey, traitName, DataType.Float, repetitiveId)
        {
            DecimalValue = value;
        }

        /// <summary>Initializes a new instance of the <see cref="TraitData" /> class.</summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="traitName">Name of the trait.</param>
        /// <param name="repetitiveId">Date of the data.</param>
        /// <param name="value">The value.</param>
        internal TraitData(PlotKey plotKey, string traitName, RepetitiveId repetitiveId, int value)
            : this(plotKey, traitName, DataType.Int, repetitiveId)
        {
            NumericValue = value;
        }

        /// <summary>
        /// Gets the type of the data.
        /// </summary>
        /// <value>The type of the data.</value>
        public DataType DataType { get; }

        /// <summary>
        /// Gets the date time value.
        /// </summary>
        /// <value>The date time value.</value>
        public DateTime? DateTimeValue { get; }

        /// <summary>
        /// Gets the decimal value.
        /// </summary>
        /// <value>The decimal value.</value>
        public double? DecimalValue { get; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="TraitData" /> is exported.
        /// </summary>
        /// <value><c>true</c> if exported; otherwise, <c>false</c>.</value>
        public bool Exported { get; private set; }

        /// <summary>
        /// Gets the numeric value.
        /// </summary>
        /// <value>The numeric value.</value>
        public int? NumericValue { get; }

        /// <summary>
        /// Gets the plot key.
        /// </summary>
        /// <value>The plot key.</value>
        public PlotKey PlotKey { get; }

        /// <summary>
        /// Gets the date.
        /// </summary>
        /// <value>The date.</value>
        public RepetitiveId RepetitiveId { get; }

        /// <summary>
        /// Gets the string value.
        /// </summary>
        /// <value>The string value.</value>
        public string? StringValue { get; }

        /// <summary>
        /// Gets or sets the time stamp.
        /// </summary>
        /// <value>The time stamp.</value>
        public DateTime TimeStamp { get; private set; }

        /// <summary>
        /// Gets the trait key.
        /// </summary>
        /// <value>The trait key.</value>
        public TraitDataKey TraitKey => new (TraitName, RepetitiveId, PlotKey);

        /// <summary>
        /// Gets the name of the trait.
        /// </summary>
        /// <value>The name of the trait.</value>
        public string TraitName { get; }

        /// <summary>
        /// Gets the last modifying user.
        /// </summary>
        public MirusUser? LastModifyingUser { get; private set; }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>The value.</value>
        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public object? Value => DataType switch
        {
            DataType.Int => NumericValue,
            DataType.Float => DecimalValue,
            DataType.DateTime => DateTimeValue,
            DataType.String => StringValue,
            _ => throw new ArgumentOutOfRangeException()
        };

        /// <summary>
        /// Creates the string type Trait data without a repetitive id.
        /// </summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="traitName">Name of the trait.</param>
        /// <param name="value">The value.</param>
        /// <param name="user">The user who last modified the data.</param>
        /// <returns>TraitData.</returns>
        public static TraitData Create(PlotKey plotKey, string traitName, string value, MirusUser? user = null)
        {
            return Create(plotKey, traitName, RepetitiveId.None, value, user);
        }

        /// <summary>
        /// Creates the string type Trait data.
        /// </summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="traitName">Name of the trait.</param>
        /// <param name="repetitiveId">Date of the data.</param>
        /// <param name="value">The value.</param>
        /// <param name="user">The user who last modified the data.</param>
        /// <returns>TraitData.</returns>
        public static TraitData Create(PlotKey plotKey, string traitName, RepetitiveId repetitiveId, string value, MirusUser? user = null)
        {
            return new (plotKey, traitName, repetitiveId, value) { LastModifyingUser = user };
        }

        /// <summary>
        /// Creates the DateTime type Trait data without a repetitive id.
        /// </summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="traitName">Name of the trait.</param>
        /// <param name="value">The value.</param>
        /// <param name="user">The user who last modified the data.</param>
        /// <returns>TraitData.</returns>
        public static TraitData Create(PlotKey plotKey, string traitName, DateTime value, MirusUser? user = null)
        {
            return Create(plotKey, traitName, RepetitiveId.None, value, user);
        }

        /// <summary>
        /// Creates the DateTime type Trait data.
        /// </summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="traitName">Name of the trait.</param>
        /// <param name="repetitiveId">Date of the data.</param>
        /// <param name="value">The value.</param>
        /// <param name="user">The user who last modified the data.</param>
        /// <returns>TraitData.</returns>
        public static TraitData Create(PlotKey plotKey, string traitName, RepetitiveId repetitiveId, DateTime value, MirusUser? user = null)
        {
            return new (plotKey, traitName, repetitiveId, value) { LastModifyingUser = user };
        }

        /// <summary>
        /// Creates the integer type Trait data without a repetitive id.
        /// </summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="traitName">Name of the trait.</param>
        /// <param name="value">The value.</param>
        /// <param name="user">The user who last modified the data.</param>
        /// <returns>TraitData.</returns>
        public static TraitData Create(PlotKey plotKey, string traitName, int value, MirusUser? user = null)
        {
            return Create(plotKey, traitName, RepetitiveId.None, value, user);
        }

        /// <summary>
        /// Creates the integer type Trait data.
        /// </summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="traitName">Name of the trait.</param>
        /// <param name="repetitiveId">Date of the data.</param>
        /// <param name="value">The value.</param>
        /// <param name="user">The user who last modified the data.</param>
        /// <returns>TraitData.</returns>
        public static TraitData Create(PlotKey plotKey, string traitName, RepetitiveId repetitiveId, int value, MirusUser? user = null)
        {
            return new (plotKey, traitName, repetitiveId, value) { LastModifyingUser = user };
        }

        /// <summary>
        /// Creates the decimal type Trait data without a repetitive id.
        /// </summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="traitName">Name of the trait.</param>
        /// <param name="value">The value.</param>
        /// <param name="user">The user who last modified the data.</param>
        /// <returns>TraitData.</returns>
        public static TraitData Create(PlotKey plotKey, string traitName, double value, MirusUser? user = null)
        {
            return Create(plotKey, traitName, RepetitiveId.None, value, user);
        }

        /// <summary>
        /// Creates the decimal type Trait data.
        /// </summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="traitName">Name of the trait.</param>
        /// <param name="repetitiveId">Date of the data.</param>
        /// <param name="value">The value.</param>
        /// <param name="user">The user who last modified the data.</param>
        /// <returns>TraitData.</returns>
        public static TraitData Create(PlotKey plotKey, string traitName, RepetitiveId repetitiveId, double value, MirusUser? user = null)
        {
            return new (plotKey, traitName, repetitiveId, value) { LastModifyingUser = user };
        }

        /// <summary>
        /// Creates an empty Trait data based on the specified type, without a repetitive id.
        /// </summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="traitName">Name of the trait.</param>
        /// <param name="dataType">Type of the data.</param>
        /// <param name="user">The user who last modified the data.</param>
        /// <returns>TraitData.</returns>
        public static TraitData Empty(PlotKey plotKey, string traitName, DataType dataType, MirusUser? user = null)
        {
            return Empty(plotKey, traitName, dataType, RepetitiveId.None, user);
        }

        /// <summary>
        /// Creates an empty Trait data based on the specified type.
        /// </summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="traitName">Name of the trait.</param>
        /// <param name="dataType">Type of the data.</param>
        /// <param name="repetitiveId">Date of the data, onlydate of this Trait..</param>
        /// <param name="user">The user who last modified the data.</param>
        /// <returns>TraitData.</returns>
        public static TraitData Empty(PlotKey plotKey, string traitName, DataType dataType, RepetitiveId repetitiveId, MirusUser? user = null)
        {
            // Creates a record with no value, so Value returns null for every supported type.
            return new (plotKey, traitName, dataType, repetitiveId) { LastModifyingUser = user };
        }

        /// <summary>
        /// Creates Trait data of the trait's type from a value read from a device property.
        /// </summary>
        /// <param name="plotKey">The plot key.</param>
        /// <param name="trait">The trait the value belongs to.</param>
        /// <param name="property">The device property that delivered the value.</param>
        /// <param name="value">The value.</param>
        /// <param name="user">The user who last modified the data.</param>
        /// <returns>TraitData.</returns>
        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public static TraitData Create(PlotKey plotKey, Trait trait, IDeviceProperty property, object value, MirusUser? user = null)
        {
            // Repetitive traits are keyed to today's repetitive id, so repeat readings on the same
            // day share a key and those on later days get their own.
            var repetitiveId = trait.Repetitive ? RepetitiveId.Today : RepetitiveId.None;
            switch (trait.DataType)
            {
                case DataType.DateTime:
                    // A direct cast, so the device value must already be a boxed DateTime;
                    // anything else throws InvalidCastException.
                    return Create(plotKey, trait.Name, repetitiveId, (DateTime)value, user);
                case DataType.Float:
                    // Invariant culture, so a string value must use "." as its decimal separator.
                    return Create(plotKey, trait.Name, repetitiveId, Convert.ToDouble(value, CultureInfo.InvariantCulture), user);
                case DataType.Int:
                    // A pick-list formatter maps the device value to its list index; otherwise, or
                    // if the formatter returns null, the value is converted directly.
                    var intValue = (property.Formatter as PickListValueFormatter)?.GetValueAsInt(value) ?? Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    return Create(plotKey, trait.Name, repetitiveId, intValue, user);
                case DataType.String:
                    // Formatted non-string values are turned into display text with units, while
                    // values that are already strings are stored unchanged.
                    var stringValue = property.Formatter is not null && value is not string
                                          ? property.Formatter.GetValueAsString(value, DevicePropertyFormatter.DisplayUnits)
                                          : Convert.ToString(value) ?? string.Empty;
                    return Create(plotKey, trait.Name, repetitiveId, stringValue, user);
                default:
                    // Any DataType outside the four handled ones throws.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Marks as exported.
        /// </summary>
        public void MarkAsExported()
        {
            Exported = true;
        }

        /// <summary>
        /// Overrides date and time with another value.
        /// </summary>
        /// <param name="timeStamp">date and time stamp.</param>
        public void OverrideTimeStamp(DateTime timeStamp)
        {
            TimeStamp = timeStamp;
        }
    }
}
