/*
 * Picks which record types may be chosen as the target of an import, based on which of a parent
 * and an origin record type are supplied. Each of the four combinations maps to one data storage
 * query, and the result is copied into a list.
 */
using DorneBex.DataSync.Model;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync.IO.Import;

/// <include file="../Documentation.xml" path="doc/items[@name='ImportableRecordTypeFilter']/*" />
public sealed class ImportableRecordTypeFilter {

  private readonly IDataStorage _dataStorage;
  private readonly ILogger _logger;

  /// <include file="../Documentation.xml" path="doc/items[@name='ImportableRecordTypeFilter.ctor/params']/*" />
  public ImportableRecordTypeFilter(IDataStorage dataStorage, ILogger logger) {
    // Both dependencies are required, so a null argument fails construction at once.
    _dataStorage = dataStorage ?? throw new ArgumentNullException(nameof(dataStorage));
    _logger = logger ?? throw new ArgumentNullException(nameof(logger));
  }

  /// <include file="../Documentation.xml" path="doc/items[@name='ImportableRecordTypeFilter.FindSelectableRecordTypesForImport']/*" />
  public async Task<IReadOnlyList<RecordType>> FindSelectableRecordTypesForImport(
      IImportableSource importableSource, RecordType? parentRecordType, RecordType? originRecordType) {
    IEnumerable<RecordType> selectableTypes;

    // With both types set, only child types of the parent that also relate to the origin qualify.
    // The branches run from most to least specific, so reordering them would let a single-type
    // branch catch this case.
    if (parentRecordType != null && originRecordType != null) {
      IReadOnlyCollection<RecordType> selectableRelatedTypes =
        await _dataStorage.GetChildRecordTypesWithRelationship(parentRecordType, originRecordType);

      selectableTypes = selectableRelatedTypes;
    } else if (parentRecordType != null) {
      IReadOnlyCollection<RecordType> selectableChildTypes =
        await _dataStorage.GetChildRecordTypes(parentRecordType, false).ConfigureAwait(false);

      selectableTypes = selectableChildTypes;
    } else if (originRecordType != null) {
      IReadOnlyCollection<RecordType> selectableRelatedTypes =
        await _dataStorage.GetRelatedRecordTypes(originRecordType);

      selectableTypes = selectableRelatedTypes;
    } else {
      // With neither type given, only root record types are selectable.
      IReadOnlyCollection<RecordType> selectableRootTypes =
        await _dataStorage.GetRootRecordTypes().ConfigureAwait(false);

      selectableTypes = selectableRootTypes;
    }

    // Copies the chosen sequence into a new collection to match the read-only list return type.
    return [.. selectableTypes];
  }
}
