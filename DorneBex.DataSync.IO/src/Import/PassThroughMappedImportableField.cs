/*
 * Exposes a single importable field as a mapped field by forwarding each typed read on a record to
 * that record's own parser for the wrapped source field, with no conversion. The base receives
 * either a trait derived from the source or a supplied one, plus a one-element source list.
 * Boolean, date, decimal and number reads also pass the inherited Warn member; geometry and string
 * reads pass nothing extra. Equality and hashing depend only on the wrapped field.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorneBex.DataSync.Model;

namespace DorneBex.DataSync.IO.Import
{
    /// <summary>
    /// A mapped importable field that simply passes the data from another field (or nothing at all) with no changes
    /// or conversion.
    /// </summary>
    public sealed class PassThroughMappedImportableField : MappedImportableField
    {
        /// <summary>
        /// The one source field every read is delegated to; it also defines this instance's
        /// identity.
        /// </summary>
        private readonly ImportableField _originalField;

        /// <inheritdoc />
        public PassThroughMappedImportableField(ImportableField originalField)
            : base(originalField.AsTrait(), new[] { originalField })
        {
            _originalField = originalField;
        }

        /// <inheritdoc />
        public PassThroughMappedImportableField(ImportableField originalField, Trait trait)
            : base(trait, new[] { originalField })
        {
            // The explicit trait is not stored here, so it plays no part in the reads below.
            _originalField = originalField ?? throw new ArgumentNullException(nameof(originalField));
        }

        #region Equality

        /// <summary>
        /// Only the wrapped field is compared, so two instances over the same source are equal even
        /// when built with different traits.
        /// </summary>
        private bool Equals(PassThroughMappedImportableField other) => Equals(_originalField, other._originalField);

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            return obj is PassThroughMappedImportableField field && Equals(field);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Keeps the hash consistent with equality: equal wrapped fields yield equal hashes.
            if (_originalField == null) return 0;
            return _originalField.GetHashCode();
        }

        #endregion

        /// <inheritdoc />
        public override Task<ParsedFieldValue<bool>> GetBoolean(IParsedFieldImportableRecord record)
            => record.GetBoolean(_originalField, Warn);

        /// <inheritdoc />
        public override IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(IParsedFieldImportableRecord record)
            => record.GetDateTime(_originalField, Warn);

        /// <inheritdoc />
        public override IAsyncEnumerable<ParsedFieldValue<double>> GetDecimal(IParsedFieldImportableRecord record)
            => record.GetDecimal(_originalField, Warn);

        /// <inheritdoc />
        public override IAsyncEnumerable<ImportableGeometry> GetGeometry(IParsedFieldImportableRecord record)
            => record.GetGeometry(_originalField);

        /// <inheritdoc />
        public override IAsyncEnumerable<ParsedFieldValue<long>> GetNumber(IParsedFieldImportableRecord record)
            => record.GetNumber(_originalField, Warn);

        /// <inheritdoc />
        public override IAsyncEnumerable<ParsedFieldValue<string>> GetString(IParsedFieldImportableRecord record)
            => record.GetString(_originalField);
    }
}
