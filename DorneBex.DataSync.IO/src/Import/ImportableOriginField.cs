using DorneBex.DataSync.Model;

namespace DorneBex.DataSync.IO.Import;

/// <include file="../Documentation.xml" path="doc/items[@name='ImportableOriginField']/*" />
public record ImportableOriginField : ImportableRelationshipField {

  /// <summary>
  /// Creates an importable field that relates imported records to an origin record.
  /// </summary>
  public ImportableOriginField(
    string Name,
    Record Origin
  ) : base(Name, Name, Origin.RecordType?.Name, RelatedRecordTypeId: Origin.RecordTypeId) {
    this.Origin = Origin;
  }

  /// <summary>
  /// Gets the origin record.
  /// </summary>
  public Record Origin { get; init; }

  /// <inheritdoc/>
  protected override Trait CreateTrait() {
    Trait trait = base.CreateTrait();
    // Only fills in the related record type when the base trait left it unset and its type id
    // matches the origin's, so an explicitly set related type is never overwritten.
    if (trait.RelatedRecordType == null && trait.RelatedRecordTypeId == Origin.RecordTypeId) {
      // A with-expression returns a modified copy, leaving the base trait instance unchanged.
      return trait with {
        RelatedRecordType = Origin.RecordType
      };
    }
    return trait;
  }

  /// <summary>
  /// Deconstructs this field into its name and origin record.
  /// </summary>
  public void Deconstruct(out string Name, out Record Origin) {
    // Exposes only the name and origin, so positional deconstruction yields these two values
    // rather than the base field's members.
    Name = this.Name;
    Origin = this.Origin;
  }
}
