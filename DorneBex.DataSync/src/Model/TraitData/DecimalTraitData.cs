/*
 * Holds numeric trait values as doubles, even though the type and its value-type enum are named
 * decimal. Fresh values build an entity with the trait's id and data type, the current time and
 * version zero. Stored data arrives as an existing entity with optional cache storage. Printing
 * adds ValueType after the base members.
 */
using System;
using System.Linq;
using System.Text;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync.Model.TraitData
{
    public record DecimalTraitData : TraitData<double>
    {
        protected override Type EqualityContract => typeof(DecimalTraitData);

        /// <summary>
        /// The id-taking overload does the real construction, and the shorter overload forwards to
        /// it with a null id.
        /// </summary>
        public DecimalTraitData(Trait trait, string id, string? displayText = null, params double[] value)
            : base(
                  TraitDataEntity.Create(trait.Id, DateTimeOffset.Now, version: 0, trait.DataType, value, displayText, id),
                    trait)
        {
        }

        /// <summary>
        /// Passing 1.5 and 2 stores two double values under the trait.
        /// </summary>
        public DecimalTraitData(Trait trait, string? displayText = null, params double[] value)
            : this(trait, null, displayText, value)
        {
        }

        internal DecimalTraitData(TraitDataEntity traitData, Trait trait, ICachedDataStorage? storage)
            : base(traitData, trait, storage)
        {
        }

        /// <summary>
        /// A null trait value type stays null after the cast.
        /// </summary>
        public DecimalValueTypes? ValueType => (DecimalValueTypes?)Trait.ValueType;

        public override string ToString()
        {
            // Mirrors the record-style output: type name, braces, and members only when
            // PrintMembers wrote something.
            StringBuilder stringBuilder = new();
            stringBuilder.Append("DecimalTraitData");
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
            // The separator appears only if the base printed members before ValueType.
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("ValueType = ");
            builder.Append(ValueType);
            return true;
        }

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Identity short-circuits; otherwise equality rests entirely on the base record.
        /// </summary>
        public virtual bool Equals(DecimalTraitData? other) => ReferenceEquals(this, other) || base.Equals(other);
    }
}
