using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.MetaData
{
    /// <summary>
    /// Defines the unit of measurement and optional presentation units, as well as the unit stored for a measurement, if any.
    /// </summary>
    public record UnitsMetaData : IEquatable<UnitsMetaData>
    {
        //
        // Fields
        //

        // Backed by properties
        readonly string _quantityKind;
        readonly string _storedUnit;
        readonly string _defaultMetricUnit;
        readonly string _defaultImperialUnit;

        //
        // Properties
        //

        /// <summary>
        /// The quantity that can be represented by multiple units that can be converted, if any. (i.e. Distance, Mass, Volume)
        /// </summary>
        [JsonProperty("quantityKind", NullValueHandling = NullValueHandling.Ignore)]
        public string QuantityKind
        {
            get => _quantityKind;
            init => _quantityKind = value;
        }

        /// <summary>
        /// Specifies the unit used to store a value in the underlying database file, if any.
        /// </summary>
        [JsonProperty("storedUnit", NullValueHandling = NullValueHandling.Ignore)]
        public string StoredUnit
        {
            get => _storedUnit;
            init => _storedUnit = value;
        }

        /// <summary>
        /// Identifies the metric unit to use for unit conversion, if any.
        /// </summary>
        [JsonProperty("defaultMetricUnit", NullValueHandling = NullValueHandling.Ignore)]
        public string DefaultMetricUnit
        {
            get => _defaultMetricUnit;
            init => _defaultMetricUnit = value;
        }

        /// <summary>
        /// Identifies the imperial unit to use for unit conversion, if any.
        /// </summary>
        [JsonProperty("defaultImperialUnit", NullValueHandling = NullValueHandling.Ignore)]
        public string DefaultImperialUnit
        {
            get => _defaultImperialUnit;
            init => _defaultImperialUnit = value;
        }

        // Equality

        #region Equality

        /// <inheritdoc />
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(nameof(UnitsMetaData));
            sb.Append(" { ");

            if (PrintMembers(sb))
            {
                sb.Append(' ');
            }

            sb.Append('}');
            return sb.ToString();
        }

        /// <inheritdoc />
        protected virtual bool PrintMembers(StringBuilder builder)
        {
            // Guards against stack overflow when printing deeply nested records by throwing an
            // exception rather than crashing the process.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack(); builder.Append($"{nameof(QuantityKind)} = ");
            builder.Append(QuantityKind);
            builder.Append($", {nameof(StoredUnit)} = ");
            builder.Append(StoredUnit);
            builder.Append($", {nameof(DefaultMetricUnit)} = ");
            builder.Append(DefaultMetricUnit);
            builder.Append($", {nameof(DefaultImperialUnit)} = ");
            builder.Append(DefaultImperialUnit);

            return true;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Hashes the same fields that Equals compares, in the same order, together with
            // EqualityContract, so equal instances always hash alike; a null string contributes 0.
            return
                (
                    (
                        (
                            (EqualityContract.GetHashCode() * -1521134295) + EqualityComparer<string>.Default.GetHashCode(_quantityKind!)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_storedUnit!)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_defaultMetricUnit!)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_defaultImperialUnit!);
        }

        /// <inheritdoc />
        public virtual bool Equals(UnitsMetaData other)
        {
            // Requiring the same EqualityContract keeps a derived record from equalling a base
            // instance with the same unit strings.
            return ReferenceEquals(this, other) ||
                   (other != null &&
                    EqualityContract == other.EqualityContract &&
                    EqualityComparer<string>.Default.Equals(_quantityKind, other._quantityKind) &&
                    EqualityComparer<string>.Default.Equals(_storedUnit, other._storedUnit) &&
                    EqualityComparer<string>.Default.Equals(_defaultMetricUnit, other._defaultMetricUnit) &&
                    EqualityComparer<string>.Default.Equals(_defaultImperialUnit, other._defaultImperialUnit));
        }

        #endregion

        // Cloning

        #region Cloning

        /// <inheritdoc />
        protected UnitsMetaData(UnitsMetaData original)
        {
            // Strings are immutable, so sharing them makes this copy fully independent.
            _quantityKind = original._quantityKind;
            _storedUnit = original._storedUnit;
            _defaultMetricUnit = original._defaultMetricUnit;
            _defaultImperialUnit = original._defaultImperialUnit;
        }

        /// <summary>
        /// Initializes a default instance of the <see cref="UnitsMetaData"/> class.
        /// </summary>
        public UnitsMetaData()
        {
        }

        #endregion
    }
}
