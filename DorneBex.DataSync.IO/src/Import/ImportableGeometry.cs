/*
 * Holds one parsed geometry as its spatial type, GeoJSON text and geographic bounds. Its explicit
 * Deconstruct still supports positional deconstruction, but EditorBrowsable.Never hides it from
 * editor completion lists.
 */
using System.ComponentModel;
using DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync.IO.Import;

/// <include file="../Documentation.xml" path="doc/items[@name='ImportableGeometry']/*" />
public record ImportableGeometry(
  GeoSpatialValueTypes GeometryType,
  string GeoJson,
  GeographicBoundingBox Bounds
) {

  /// <summary>
  /// Suppresses the deconstruct method on this record.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public new void Deconstruct(
    out GeoSpatialValueTypes GeometryType,
    out string GeoJson,
    out GeographicBoundingBox Bounds
  ) {
    // Each out parameter must be assigned before the method returns.
    GeometryType = this.GeometryType;
    GeoJson = this.GeoJson;
    Bounds = this.Bounds;
  }
}
