/*
 * Identifies an importable record by id, name, optional timestamp and source descriptor. Its
 * positional Deconstruct is kept but hidden from editor completion lists.
 */
using System.ComponentModel;

namespace DorneBex.DataSync.IO.Import;

/// <include file="../Documentation.xml" path="doc/items[@name='ImportableRecordDescriptor']/*" />
public record ImportableRecordDescriptor(
  string Id,
  string Name,
  DateTime? TimeStamp,
  ImportableSourceDescriptor Source
) {

  /// <summary>
  /// Suppresses the deconstruct method on this record.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public new void Deconstruct(out string Id, out string Name, out DateTime? TimeStamp,
    out ImportableSourceDescriptor Source) {
    Id = this.Id;
    Name = this.Name;
    // TimeStamp is nullable and passes through unchanged.
    TimeStamp = this.TimeStamp;
    Source = this.Source;
  }
}
