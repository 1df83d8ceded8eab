/*
 * Presents the containers of a KML document as importable records, one record per container, so
 * they can be imported like any other source. The source supplies a fixed field list, a fixed
 * style and a record count equal to the length of the container list, and GetRecords wraps each
 * container in a nested record. Each record answers string and date lookups by field name, using
 * its container, its parent container and a descriptor built when the record is created. Records
 * return no geometry and reject number, decimal and boolean lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.DataSync.Model.MetaData;
using Microsoft.Extensions.Logging;
using SharpKml;

namespace DorneBex.DataSync.IO.Import
{
    public class KmlFoldersImportableSource : ImportableSource
    {
        /// <summary>
        /// Each entry pairs a container with its parent container, and the record uses the parent
        /// for the folder relationship field.
        /// </summary>
        private readonly IReadOnlyList<KmlImportableSourceProvider.KmlContainer> _containers;
        private readonly ILogger _logger;

        internal KmlFoldersImportableSource(
            IReadOnlyList<KmlImportableSourceProvider.KmlContainer> containers,
            ILogger logger)
                : base(logger)
        {
            _containers = containers;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // GetRecords passes this descriptor to every record as its source.
            Descriptor = HiddenImportableSourceDescriptor.Folder;
        }

        public override ImportableSourceDescriptor Descriptor { get; }
        public override SpatialReferenceConfigurability SpatialReferenceConfigurability => SpatialReferenceConfigurability.Fixed;

        public override async Task<IReadOnlyList<ImportableField>> GetFields()
        {
            // A with copy changes only the reserved name of the shared id field, prefixing it with
            // KML_, so the shared IdField itself is left as it is.
            var fields = new List<ImportableField>
            {
                ImportableField.IdField with { ReservedName = "KML_" + ImportableField.IdField.ReservedName },
                ImportableField.NameField,
                ImportableField.DescriptionField,
                ImportableRelationshipField.FolderRelationshipField
            };

            return fields;
        }

        public override async Task<IReadOnlyDictionary<string, object>> GetMetadata() => new Dictionary<string, object>();

        public override IAsyncEnumerable<IImportableRecord> GetRecords()
        {
            // Records are created as the sequence is enumerated, one per container in list order,
            // and an empty container list yields no records.
            return _containers.Select(c => new KmlContainerImportableRecord(c, _logger, Descriptor)).ToAsyncEnumerable().Cast<IImportableRecord>();
        }

        public override async Task<int> GetRecordCount()
        {
            // The count comes straight from the list, so no records are built to get it.
            return _containers.Count;
        }

        /// <summary>
        /// Every folder source returns the same style values.
        /// </summary>
        public override async Task<StyleMetaData> GetStyle() => new StyleMetaData(51, "#1565C0");

        public override async Task<ImportableSourceValidationError?> ValidateSource()
        {
            // Returning null reports that the source has no validation error.
            return null;
        }

        private sealed class KmlContainerImportableRecord : ParsedFieldImportableRecord
        {
            private readonly SharpKml.Dom.Container _container;
            private readonly ILogger _logger;
            private readonly SharpKml.Dom.Container _parent;

            public KmlContainerImportableRecord(
                KmlImportableSourceProvider.KmlContainer container,
                ILogger logger,
                ImportableSourceDescriptor source)
            {
                _logger = logger ?? throw new ArgumentNullException(nameof(logger));
                _parent = container.Parent;
                _container = container.Container;
                // The descriptor is computed once here, so the name and timestamp served later are
                // the values the container had when the record was created.
                Descriptor = new ImportableRecordDescriptor(_container.GetId(), _container.GetName(), _container.GetTimestamp(), source);
            }

            public override ImportableRecordDescriptor Descriptor { get; }

            public override IAsyncEnumerable<ParsedFieldValue<string>> GetString(string name)
            {
                // Field names are matched ignoring case, and each matched field yields at most one
                // value whose parsed and raw text are the same.
                if (name.Equals(ImportableField.NameField.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return new[] { new ParsedFieldValue<string>(Descriptor.Name, Descriptor.Name) }.ToAsyncEnumerable();
                }
                else if (name.Equals(ImportableField.IdField.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // The id is read from the container's Id property, and a null or empty id
                    // yields an empty sequence rather than a null value.
                    var id = _container.Id;
                    if (string.IsNullOrEmpty(id))
                    {
                        return AsyncEnumerable.Empty<ParsedFieldValue<string>>();
                    }

                    return new[] { new ParsedFieldValue<string>(id, id) }.ToAsyncEnumerable();
                }
                else if (name.Equals(ImportableField.DescriptionField.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // A missing description becomes an empty string, so this branch always yields
                    // exactly one value.
                    var value = _container.Description?.Text ?? string.Empty;
                    // The check is case sensitive, so a description containing <HTML> and no
                    // lowercase tag is not stripped.
                    if (value.Contains("<html") || value.Contains("<body"))
                    {
                        _logger.LogDebug($"{_container.GetName()} appears to contain an HTML description");
                        value = value.StripHtml();
                    }

                    return new[] { new ParsedFieldValue<string>(value, value) }.ToAsyncEnumerable();
                }
                else if (name.Equals(ImportableRelationshipField.FolderRelationshipField.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // A top-level container has no parent, so this yields one value holding null
                    // rather than an empty sequence.
                    var value = _parent?.GetId();
                    return new[] { new ParsedFieldValue<string>(value, value) }.ToAsyncEnumerable();
                }
                else
                {
                    throw new ArgumentOutOfRangeException("The specified field is not supported for kml folder types");
                }
            }

            public override IAsyncEnumerable<ParsedFieldValue<long>> GetNumber(string name)
            {
                // Folder records offer no number, decimal or boolean fields, so every name is
                // rejected.
                throw new NotSupportedException("The specified field is not supported for kml folder types");
            }

            public override IAsyncEnumerable<ParsedFieldValue<double>> GetDecimal(string name)
            {
                throw new NotSupportedException("The specified field is not supported for kml folder types");
            }

            public override Task<ParsedFieldValue<bool>> GetBoolean(string name)
            {
                throw new NotSupportedException("The specified field is not supported for kml folder types");
            }

            public override IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(string name)
            {
                if (name.Equals(ImportableField.TimestampField.Name, StringComparison.OrdinalIgnoreCase))
                {
                    if (Descriptor.TimeStamp.HasValue)
                    {
                        // The raw text is empty because the timestamp comes from the descriptor
                        // and not from parsed text.
                        return new[] { new ParsedFieldValue<DateTime>(Descriptor.TimeStamp.Value, string.Empty) }.ToAsyncEnumerable();
                    }

                    return AsyncEnumerable.Empty<ParsedFieldValue<DateTime>>();
                }
                else
                {
                    throw new NotSupportedException("The specified field is not supported for kml folder types");
                }
            }

            public override IAsyncEnumerable<ImportableGeometry> GetGeometry(string name)
            {
                // Whatever field name is asked for, the result is empty.
                return AsyncEnumerable.Empty<ImportableGeometry>();
            }

            /// <summary>
            /// Records carry no style of their own.
            /// </summary>
            public override async Task<StyleMetaData?> GetStyle() => null;
        }
    }
}
