/*
 * Holds a trait value made of booleans. New values get an entity stamped with the current time and
 * version zero under the trait's id and data type. Data loaded from storage comes in as an
 * existing entity. ToString, hashing and equality wrap the base record's.
 */
using System;
using System.Linq;
using System.Text;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync.Model.TraitData
{
    public record BoolTraitData : TraitData<bool>
    {
        protected override Type EqualityContract => typeof(BoolTraitData);

        /// <summary>
        /// Forwards a null id to the overload that takes an explicit id, so the id is left to
        /// TraitDataEntity.Create.
        /// </summary>
        public BoolTraitData(Trait trait, string? displayText = null, params bool[] value)
            : this(trait, null, displayText, value)
        {
        }

        /// <summary>
        /// Several flags can be given, such as true, false, and each becomes one stored value.
        /// </summary>
        public BoolTraitData(Trait trait, string id, string? displayText = null, params bool[] value)
            : base(
                  TraitDataEntity.Create(trait.Id, DateTimeOffset.Now, version: 0, trait.DataType, value, displayText, id),
                    trait)
        {
        }

        internal BoolTraitData(TraitDataEntity traitData, Trait trait, ICachedDataStorage? storage)
            : base(traitData, trait, storage)
        {
        }

        /// <summary>
        /// Casting the nullable int keeps a missing value type as null rather than a default enum
        /// member.
        /// </summary>
        public BoolValueTypes? ValueType => (BoolValueTypes?)Trait.ValueType;

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("BoolTraitData");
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
            // ValueType is always printed, and the comma appears only after base members.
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
        /// The base record makes the comparison; this type contributes only its EqualityContract.
        /// </summary>
        public virtual bool Equals(BoolTraitData? other) => ReferenceEquals(this, other) || base.Equals(other);
    }
}
