/*
 * Represents a trait value that is a set of attachment descriptions. The object is built either
 * from an existing entity, with optional cache storage, or from loose attachment values. The
 * public constructors all funnel into one that creates a fresh entity stamped with the current
 * time, version zero and the trait's data type. Display text, printing and equality extend the
 * base record rather than adding stored fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.DataSync.Properties;

namespace DorneBex.DataSync.Model.TraitData
{
    public record AttachmentTraitData : TraitData<AttachmentInfo>
    {
        protected override Type EqualityContract => typeof(AttachmentTraitData);

        internal AttachmentTraitData(TraitDataEntity entity, Trait trait, ICachedDataStorage? storage = null)
            : base(entity, trait, storage)
        {
        }

        /// <summary>
        /// Derives the display text from the attachments and passes a null id, so a caller who
        /// gives no label still gets one.
        /// </summary>
        public AttachmentTraitData(Trait trait, params AttachmentInfo[] attachmentInfo)
            : this(trait, GetDisplayText(attachmentInfo), null, attachmentInfo)
        {

        }

        public AttachmentTraitData(Trait trait, string? displayName = null, params AttachmentInfo[] attachmentInfo)
            : this(trait, displayName, null, attachmentInfo)
        {

        }

        /// <summary>
        /// Each public overload ends here: the entity gets DateTimeOffset.Now and version 0, and a
        /// null id or display text is handed unchanged to TraitDataEntity.Create.
        /// </summary>
        public AttachmentTraitData(Trait trait, string? displayText = null, string? id = null, params AttachmentInfo[] attachmentInfo)
            : base(
                  TraitDataEntity.Create(trait.Id, DateTimeOffset.Now, version: 0, trait.DataType, attachmentInfo, displayText, id),
                    trait)
        {
        }

        /// <summary>
        /// Casts the trait's nullable integer value type to this type's enum, so a trait without a
        /// value type yields null.
        /// </summary>
        public AttachmentValueTypes? ValueType => (AttachmentValueTypes?)Trait.ValueType;

        private static string GetDisplayText(IReadOnlyList<AttachmentInfo> attachmentInfo)
        {
            // Exactly one attachment uses its own name; any other count, zero included, goes
            // through the localized count format, so three attachments pass 3 into it.
            if (attachmentInfo.Count == 1)
            {
                return attachmentInfo[0].Name;
            }
            else
            {
                return string.Format(Resources.Attachment_CountFormat, attachmentInfo.Count);
            }
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("AttachmentTraitData");
            stringBuilder.Append(" { ");
            // PrintMembers reports whether it wrote anything, and only then is a space added
            // before the closing brace.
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
                // The comma is needed only when the base record has already printed members ahead
                // of ValueType.
                builder.Append(", ");
            }
            builder.Append("ValueType = ");
            builder.Append(ValueType);
            return true;
        }

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Reference identity short-circuits; otherwise the base record decides, since this type
        /// adds no fields of its own to compare.
        /// </summary>
        public virtual bool Equals(AttachmentTraitData? other) => ReferenceEquals(this, other) || base.Equals(other);
    }
}
