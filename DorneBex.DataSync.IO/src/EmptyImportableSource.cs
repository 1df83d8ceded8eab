/*
 * Presents an import source that holds nothing. Metadata is an empty dictionary, fields and
 * initialization warnings are empty arrays, and records come as an empty async sequence. The count
 * is 0 and the style is StyleMetaData.Empty. Validation completes with null, no trait can be
 * imported into, and spatial reference settings cannot be configured. The only state is the
 * descriptor passed to the constructor and the settable SpatialServices, and this class reads
 * neither.
 */
using DorneBex.DataSync.IO.Import;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.Gis.CoordinateSystems;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DorneBex.DataSync.IO
{
    public class EmptyImportableSource : IImportableSource
    {
        public EmptyImportableSource(ImportableSourceDescriptor descriptor)
        {
            Descriptor = descriptor;
        }

        public ImportableSourceDescriptor Descriptor { get; }
        public SpatialReferenceConfigurability SpatialReferenceConfigurability => SpatialReferenceConfigurability.None;

        public ISpatialReferenceServices SpatialServices { get; set; }

        public Task<IReadOnlyDictionary<string, object>> GetMetadata()
        {
            return Task.FromResult((IReadOnlyDictionary<string, object>)new Dictionary<string, object>());
        }

        public Task<IReadOnlyList<ImportableField>> GetFields()
        {
            return Task.FromResult((IReadOnlyList<ImportableField>)Array.Empty<ImportableField>());
        }

        public IAsyncEnumerable<IImportableRecord> GetRecords()
        {
            return Array.Empty<IImportableRecord>().ToAsyncEnumerable();
        }

        public Task<int> GetRecordCount()
        {
            return Task.FromResult(0);
        }

        public Task<StyleMetaData> GetStyle()
        {
            return Task.FromResult(StyleMetaData.Empty);
        }

        public event EventHandler<ImportWarningEventArgs> Warning
        {
            // Handlers are discarded, so subscribing works but no warning is ever raised.
            add { }
            remove { }
        }

        public IReadOnlyList<string> InitializationWarnings => Array.Empty<string>();

        public bool CanImportInto(Trait trait)
        {
            return false;
        }

        public Task<ImportableSourceValidationError> ValidateSource()
        {
            return Task.FromResult((ImportableSourceValidationError)null);
        }
    }
}
