using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.Logic
{
    /// <summary>
    /// Specifies an action to take when a <see cref="ConditionalExpression"/> is <see cref="ConditionalExpression.Evaluation.True"/>.
    /// </summary>
    public record ConditionalAction : IEquatable<ConditionalAction>
    {
        //
        // Properties
        //

        /// <summary>
        /// Specifies the type of action to apply.
        /// </summary>
        public ConditionalActionType Type
        {
            // Unlike the metadata records, these properties have public setters, so an instance
            // used as a dictionary key or set member must not be changed after insertion or it can
            // no longer be found.
            get; set;
        }

        /// <summary>
        /// Specifies the id of the <see cref="Entity.TraitTable"/> to apply the <see cref="Type"/> to.
        /// </summary>
        public string TargetTraitId
        {
            get; set;
        }

        /// <summary>
        /// Optional. Provide data associated with a <see cref="Type"/> here, if it requires specifying additional data.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object Data
        {
            // Data is compared and hashed through object equality, so two actions carrying equal
            // but separate data objects without value equality are unequal.
            get; set;
        }

        // Equality

        #region Equality

        /// <inheritdoc />
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(nameof(ConditionalAction));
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
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack(); builder.Append($"{nameof(Type)} = ");
            builder.Append(Type);
            builder.Append($", {nameof(TargetTraitId)} = ");
            builder.Append(TargetTraitId);
            builder.Append($", {nameof(Data)} = ");
            builder.Append(Data);

            return true;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Must stay in step with Equals: the same three properties plus EqualityContract, so
            // that equal actions hash alike.
            return (((((EqualityContract.GetHashCode() * -1521134295) + EqualityComparer<ConditionalActionType>.Default.GetHashCode(Type)) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(TargetTraitId)) * -1521134295) + EqualityComparer<object>.Default.GetHashCode(Data);
        }

        /// <inheritdoc />
        public virtual bool Equals(ConditionalAction other)
        {
            return ReferenceEquals(this, other) ||
                   (other != null &&
                    EqualityContract == other.EqualityContract &&
                    EqualityComparer<ConditionalActionType>.Default.Equals(Type, other.Type) &&
                    EqualityComparer<string>.Default.Equals(TargetTraitId, other.TargetTraitId) &&
                    EqualityComparer<object>.Default.Equals(Data, other.Data));
        }

        #endregion

        // Cloning

        #region Cloning

        /// <inheritdoc />
        protected ConditionalAction(ConditionalAction original)
        {
            Type = original.Type;
            TargetTraitId = original.TargetTraitId;
            // Data is shared with the original, not deep-copied.
            Data = original.Data;
        }

        /// <summary>
        /// Initializes a default instance of the <see cref="ConditionalAction"/> class.
        /// </summary>
        public ConditionalAction()
        {
        }

        #endregion
    }
}
