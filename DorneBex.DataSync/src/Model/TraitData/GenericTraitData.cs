/*
 * Holds trait values of any type as plain objects, for data types with no dedicated wrapper. It
 * creates an entity from the trait's id and data type with the current time and version zero, or
 * wraps an existing stored entity. Printing, hashing and equality defer to the base.
 */
using System;
using System.Linq;
using System.Text;
using DorneBex.DataSync.Model.Entity;

namespace DorneBex.DataSync.Model.TraitData
{
    public record GenericTraitData : TraitData<object>
    {
        protected override Type EqualityContract => typeof(GenericTraitData);

        /// <summary>
        /// No id is passed to TraitDataEntity.Create, so this overload cannot set one.
        /// </summary>
        public GenericTraitData(Trait trait, string? displayText = null, params object[] values)
            : base(
                  TraitDataEntity.Create(trait.Id, DateTimeOffset.Now, version: 0, trait.DataType, values, displayText),
                  trait)
        {
        }

        internal GenericTraitData(TraitDataEntity entity, Trait trait, ICachedDataStorage? storage = null)
            : base(entity, trait, storage)
        {
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("GenericTraitData");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <summary>
        /// There is no value-type enum for generic data, so only the base members are printed.
        /// </summary>
        protected override bool PrintMembers(StringBuilder builder) => base.PrintMembers(builder);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Identity short-circuits; otherwise the base record decides.
        /// </summary>
        public virtual bool Equals(GenericTraitData? other) => ReferenceEquals(this, other) || base.Equals(other);
    }
}
