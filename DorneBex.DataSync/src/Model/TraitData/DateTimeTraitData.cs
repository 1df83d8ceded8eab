/*
 * Holds date and time trait values, storing them as Unix milliseconds instead of DateTimeOffset.
 * Values entering through the public constructors are converted before the entity is created. For
 * the Default value type they are cut to the date. Values read back are parsed from a JSON array
 * of longs, so both directions must keep the same millisecond encoding.
 */
using System;
using System.Linq;
using System.Text;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.TraitValueTypes;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.TraitData
{
    public record DateTimeTraitData : TraitData<DateTimeOffset>
    {
        protected override Type EqualityContract => typeof(DateTimeTraitData);

        public DateTimeTraitData(Trait trait, string? displayText = null, params DateTimeOffset[] value)
            : this(trait, null, displayText, value)
        {
        }

        /// <summary>
        /// Stamps the entity with the current time and version zero, as the other trait data types
        /// do.
        /// </summary>
        public DateTimeTraitData(Trait trait, string id, string? displayText = null, params DateTimeOffset[] value)
            : base(
                  TraitDataEntity.Create(
                      trait.Id,
                      DateTimeOffset.Now, version: 0,
                      trait.DataType,
                      value.Select(d => trait.ValueType == (int)DateTimeValueTypes.Default ? ((DateTimeOffset)d.Date).ToUnixTimeMilliseconds() : d.ToUnixTimeMilliseconds()).ToArray(),
                      displayText,
                      id),
                    trait)
        {
        }

        /// <summary>
        /// Takes an already stored entity, whose values are already millisecond longs, so no
        /// conversion happens here.
        /// </summary>
        internal DateTimeTraitData(TraitDataEntity traitData, Trait trait, ICachedDataStorage? storage)
            : base(traitData, trait, storage)
        {
        }

        public DateTimeValueTypes? ValueType => (DateTimeValueTypes?)Trait.ValueType;

        /// <summary>
        /// Overrides parsing because the stored JSON holds longs, not serialized DateTimeOffset
        /// values.
        /// </summary>
        protected override DateTimeOffset[] DeserializeValues(string valuesJson)
        {
            if (!string.IsNullOrEmpty(valuesJson))
            {
                // A JSON literal null yields an empty array. Restored values come back with a zero
                // UTC offset, whatever offset was used when they were written.
                return JsonConvert.DeserializeObject<long[]>(valuesJson)?.Select(DateTimeOffset.FromUnixTimeMilliseconds).ToArray() ?? Array.Empty<DateTimeOffset>();
            }
            // Null or empty JSON is left to the base parsing.
            return base.DeserializeValues(valuesJson);
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("DateTimeTraitData");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        protected override bool PrintMembers(StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("ValueType = ");
            builder.Append(ValueType);
            return true;
        }

        public override int GetHashCode() => base.GetHashCode();

        public virtual bool Equals(DateTimeTraitData? other) => ReferenceEquals(this, other) || base.Equals(other);
    }
}
