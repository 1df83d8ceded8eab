/*
 * Extends ImportableGeometry with the raw input text as RawValue and passes the first three values
 * to the base record. Its four-part Deconstruct is likewise hidden from editor completion but
 * still works in deconstruction.
 */
using System.ComponentModel;
using DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync.IO.Import;

/// <include file="../Documentation.xml" path="doc/items[@name='ImportablePartialGeometry']/*" />
public record ImportablePartialGeometry(
  GeoSpatialValueTypes GeometryType,
  string GeoJson,
  GeographicBoundingBox Bounds,
  string RawValue
) : ImportableGeometry(GeometryType, GeoJson, Bounds) {

  /// <summary>
  /// Suppresses the deconstruct method on this record.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public new void Deconstruct(
    out GeoSpatialValueTypes GeometryType,
    out string GeoJson,
    out GeographicBoundingBox Bounds,
    out string RawValue
  ) {
    GeometryType = this.GeometryType;
    GeoJson = this.GeoJson;
    Bounds = this.Bounds;
    // RawValue is the only part not held by the base record.
    RawValue = this.RawValue;
  }
}
