using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DorneBex.DataSync.MetaData;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.MetaData
{
    /// <summary>
    /// Metadata associated with trait tables.
    /// </summary>
    public record TraitMetaData : MetaDataBase, ICustomMetaData
    {
        //
        // Fields
        //

        // Backed by properties
        readonly CustomKey[] _customKeys;
        /// <summary>
        /// CustomMetaData is compared through IsCustomMetaDataEqual in Equals but is not mixed into
        /// GetHashCode, so equal instances still hash alike.
        /// </summary>
        readonly IReadOnlyDictionary<string, object> _customMetaData;
        readonly DateTraitMetaData _dateMetaData;
        readonly DecimalTraitMetaData _decimalMetaData;
        readonly DefaultValueMetaData _defaultValue;
        readonly string _exportName;
        readonly InputScope? _inputScope;
        readonly bool? _isMultiValue;
        readonly NumericTraitMetaData _numericMetaData;
        readonly RelationshipMetaData _relationshipMetaData;
        readonly UnitsMetaData _unitsMetaData;
        readonly string[] _selectableValues;
        readonly SelectListOptions _selectListOptions;
        readonly int? _icon;
        readonly string _abbreviation;

        //
        // Properties
        //

        /// <summary>
        /// Specify the custom keys on the metadata object, if any.
        /// </summary>
        [JsonProperty("keys", NullValueHandling = NullValueHandling.Ignore)]
        public CustomKey[] CustomKeys
        {
            get => _customKeys;
            init => _customKeys = value;
        }

        /// <summary>
        /// Specify a custom metadata dictionary, if any.
        /// </summary>
        [JsonProperty("customMetaData", NullValueHandling = NullValueHandling.Ignore)]
        public IReadOnlyDictionary<string, object> CustomMetaData
        {
            get => _customMetaData;
            init => _customMetaData = value;
        }

        /// <summary>
        /// Additional metadata properties specific to the <see cref="Entity.TraitTableDataType.Date"/>, <see cref="Entity.TraitTableDataType.DateTime"/>, 
        /// or <see cref="Entity.TraitTableDataType.Time"/> data types, if any.
        /// </summary>
        [JsonProperty("date", NullValueHandling = NullValueHandling.Ignore)]
        public DateTraitMetaData DateMetaData
        {
            get => _dateMetaData;
            init => _dateMetaData = value;
        }

        /// <summary>
        /// Additional metadata properties specific to the <see cref="Entity.TraitTableDataType.Decimal"/> data type, if any.
        /// </summary>
        [JsonProperty("decimal", NullValueHandling = NullValueHandling.Ignore)]
        public DecimalTraitMetaData DecimalMetaData
        {
            get => _decimalMetaData;
            init => _decimalMetaData = value;
        }

        /// <summary>
        /// Specifies a default value can be provided, if any.
        /// </summary>
        [JsonProperty("default", NullValueHandling = NullValueHandling.Ignore)]
        public DefaultValueMetaData DefaultValue
        {
            get => _defaultValue;
            init => _defaultValue = value;
        }

        /// <summary>
        /// Export specific naming of the table, if any.
        /// </summary>
        [JsonProperty("exportName", NullValueHandling = NullValueHandling.Ignore)]
        public string ExportName
        {
            get => _exportName;
            init => _exportName = value;
        }

        /// <summary>
        /// Differentiates between types of IME support for text input, if any.
        /// </summary>
        [JsonProperty("input", NullValueHandling = NullValueHandling.Ignore)]
        public InputScope? InputScope
        {
            get => _inputScope;
            init => _inputScope = value;
        }

        /// <summary>
        /// Is this trait a multi-value trait, if any.
        /// </summary>
        [JsonProperty("multiValue", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsMultiValue
        {
            get => _isMultiValue;
            init => _isMultiValue = value;
        }

        /// <summary>
        /// Additional metadata properties specific to the numeric data types, if any.
        /// </summary>
        [JsonProperty("numeric", NullValueHandling = NullValueHandling.Ignore)]
        public NumericTraitMetaData NumericMetaData
        {
            get => _numericMetaData;
            init => _numericMetaData = value;
        }

        /// <summary>
        /// Additional metadata properties specific to the <see cref="Entity.TraitTableDataType.Relationship"/> data type, if any.
        /// </summary>
        [JsonProperty("relation", NullValueHandling = NullValueHandling.Ignore)]
        public RelationshipMetaData RelationshipMetaData
        {
            get => _relationshipMetaData;
            init => _relationshipMetaData = value;
        }

        /// <summary>
        /// Additional metadata properties specific to the numeric data types, if any.
        /// </summary>
        [JsonProperty("units", NullValueHandling = NullValueHandling.Ignore)]
        public UnitsMetaData UnitsMetaData
        {
            get => _unitsMetaData;
            init => _unitsMetaData = value;
        }

        /// <summary>
        /// Custom values for the values that can be selected from this trait, if any.
        /// </summary>
        [JsonProperty("selectableValues", NullValueHandling = NullValueHandling.Ignore)]
        public string[] SelectableValues
        {
            get => _selectableValues;
            init => _selectableValues = value;
        }

        /// <summary>
        /// Additional metadata properties specific to list/selection traits, if any.
        /// </summary>
        [JsonProperty("listOptions", NullValueHandling = NullValueHandling.Ignore)]
        public SelectListOptions SelectListOptions
        {
            get => _selectListOptions;
            init => _selectListOptions = value;
        }

        /// <summary>
        /// The UCS codepoint of the icon that is used to indicate the trait in the UI, if any.
        /// </summary>
        public int? Icon
        {
            get => _icon;
            init => _icon = value;
        }

        /// <summary>
        /// An arbitrary string used to abbreviate the metadata, if any.
        /// </summary>
        public string Abbreviation
        {
            get => _abbreviation;
            init => _abbreviation = value;
        }

        // Equality

        #region Equality

        /// <inheritdoc />
        public virtual bool Equals(TraitMetaData other)
        {
            // Arrays compare by reference under ==, so this compares contents element by element;
            // two nulls or the same array match, but null never matches an empty array.
            bool customKeysMatch()
            {
                if (CustomKeys == other?.CustomKeys)
                {
                    return true;
                }

                if (CustomKeys != null)
                {
                    if (other?.CustomKeys != null)
                    {
                        return CustomKeys.SequenceEqual(other.CustomKeys);
                    }
                }

                return false;
            }

            // Same content rule as the custom keys: order matters and null differs from an empty
            // array.
            bool selectableValuesMatch()
            {
                if (SelectableValues == other?.SelectableValues)
                {
                    return true;
                }

                if (SelectableValues != null)
                {
                    if (other?.SelectableValues != null)
                    {
                        return SelectableValues.SequenceEqual(other.SelectableValues);
                    }
                }

                return false;
            }

            // The local functions above use other?. because they are declared before this null
            // check, but they only run after it.
            if (other is null) { return false; }
            if (ReferenceEquals(this, other)) { return true; }

            // Reference comparisons here would make copies with equal content unequal, so each of
            // these types must define value equality itself, as records do.
            return
                this.IsCustomMetaDataEqual(other) &&
                base.Equals(other) &&
                customKeysMatch() &&
                DateMetaData == other.DateMetaData &&
                DecimalMetaData == other.DecimalMetaData &&
                DefaultValue == other.DefaultValue &&
                ExportName == other.ExportName &&
                InputScope == other.InputScope &&
                IsMultiValue == other.IsMultiValue &&
                NumericMetaData == other.NumericMetaData &&
                RelationshipMetaData == other.RelationshipMetaData &&
                UnitsMetaData == other.UnitsMetaData &&
                selectableValuesMatch() &&
                SelectListOptions == other.SelectListOptions &&
                Icon == other.Icon &&
                Abbreviation == other.Abbreviation;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Null members contribute 0, so a null member and a member whose hash is 0 mix in
            // identically; collisions are allowed but must not break Equals.
            int HashCode<T>(T obj)
            {
                if (obj == null) { return 0; }

                return obj.GetHashCode();
            }

            int ArrayHashCode<T>(T[] array)
            {
                if (array == null) { return 0; }

                int result = 17;
                foreach (var item in array)
                {
                    result = (result * 397) ^ HashCode(item);
                }

                return result;
            }

            int hashCode = base.GetHashCode();
            // Arrays hash by their contents, in order, so instances that Equals treats as equal
            // hash alike.
            hashCode = (hashCode * 397) ^ ArrayHashCode(CustomKeys);
            hashCode = (hashCode * 397) ^ HashCode(DateMetaData);
            hashCode = (hashCode * 397) ^ HashCode(DecimalMetaData);
            hashCode = (hashCode * 397) ^ HashCode(DefaultValue);
            hashCode = (hashCode * 397) ^ HashCode(ExportName);
            hashCode = (hashCode * 397) ^ HashCode(InputScope);
            hashCode = (hashCode * 397) ^ HashCode(IsMultiValue);
            hashCode = (hashCode * 397) ^ HashCode(NumericMetaData);
            hashCode = (hashCode * 397) ^ HashCode(RelationshipMetaData);
            hashCode = (hashCode * 397) ^ HashCode(UnitsMetaData);
            // The same content hashing applies to the selectable values array.
            hashCode = (hashCode * 397) ^ ArrayHashCode(SelectableValues);
            hashCode = (hashCode * 397) ^ HashCode(SelectListOptions);
            hashCode = (hashCode * 397) ^ HashCode(Icon);
            hashCode = (hashCode * 397) ^ HashCode(Abbreviation);

            // Multiplying by 397 before each XOR makes the result depend on field order; the
            // arithmetic wraps silently on overflow in the default unchecked context.
            return hashCode;
        }

        #endregion

        // Cloning

        #region Cloning

        /// <inheritdoc />
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(nameof(TraitMetaData));
            sb.Append(" { ");

            // PrintMembers always returns true here, so a space always precedes the closing brace.
            if (PrintMembers(sb))
            {
                sb.Append(' ');
            }

            sb.Append('}');
            return sb.ToString();
        }

        /// <inheritdoc />
        protected override bool PrintMembers(StringBuilder builder)
        {
            // The separator is only written when the base printed something, so the first member
            // never starts with a comma.
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }

            builder.Append($"{nameof(CustomKeys)} = ");
            // Arrays and dictionaries print their type name here, not their contents.
            builder.Append(CustomKeys);
            builder.Append($", {nameof(CustomMetaData)} = ");
            builder.Append(CustomMetaData);
            builder.Append($", {nameof(DateMetaData)} = ");
            builder.Append(DateMetaData);
            builder.Append($", {nameof(DecimalMetaData)} = ");
            builder.Append(DecimalMetaData);
            builder.Append($", {nameof(DefaultValue)} = ");
            builder.Append(DefaultValue);
            builder.Append($", {nameof(ExportName)} = ");
            builder.Append(ExportName);
            builder.Append($", {nameof(InputScope)} = ");
            builder.Append(InputScope);
            builder.Append($", {nameof(IsMultiValue)} = ");
            builder.Append(IsMultiValue);
            builder.Append($", {nameof(NumericMetaData)} = ");
            builder.Append(NumericMetaData);
            builder.Append($", {nameof(RelationshipMetaData)} = ");
            builder.Append(RelationshipMetaData);
            builder.Append($", {nameof(UnitsMetaData)} = ");
            builder.Append(UnitsMetaData);
            builder.Append($", {nameof(SelectableValues)} = ");
            builder.Append(SelectableValues);
            builder.Append($", {nameof(SelectListOptions)} = ");
            builder.Append(SelectListOptions);
            builder.Append($", {nameof(Icon)} = ");
            builder.Append(Icon);
            builder.Append($", {nameof(Abbreviation)} = ");
            builder.Append(Abbreviation);

            return true;
        }

        /// <inheritdoc />
        protected TraitMetaData(TraitMetaData original) : base(original)
        {
            // The copy is shallow: arrays, the dictionary and nested metadata objects are shared
            // with the original, so mutating one array changes both.
            _customKeys = original._customKeys;
            _customMetaData = original._customMetaData;
            _dateMetaData = original._dateMetaData;
            _decimalMetaData = original._decimalMetaData;
            _defaultValue = original._defaultValue;
            _exportName = original._exportName;
            _inputScope = original._inputScope;
            _isMultiValue = original._isMultiValue;
            _numericMetaData = original._numericMetaData;
            _relationshipMetaData = original._relationshipMetaData;
            _unitsMetaData = original._unitsMetaData;
            _selectableValues = original._selectableValues;
            _selectListOptions = original._selectListOptions;
            _icon = original._icon;
            _abbreviation = original._abbreviation;
        }

        /// <summary>
        /// Initializes a default instance of the <see cref="TraitMetaData"/> class.
        /// </summary>
        public TraitMetaData()
        {
        }

        #endregion
    }
}
