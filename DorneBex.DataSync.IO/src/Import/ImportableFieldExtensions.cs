namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Provides extension methods for <see cref="ImportableField"/>.
/// </summary>
public static class ImportableFieldExtensions {

  /// <summary>
  /// Gets a descriptive name for the data type of an importable field.
  /// </summary>
  /// <param name="field">An <see cref="ImportableField"/> object.</param>
  /// <returns>
  /// A descriptive name for the data type of the field, or <see langword="null"/> if the field does not have
  /// a data type.
  /// </returns>
  public static string? GetDataTypeDisplayString(this ImportableField field) {
    // Geometry fields describe their type by geometry kind instead of data value type, so they
    // must be checked before the general case.
    if (field is ImportableGeometryField geometryField) {
      // The geometry type enum is cast to int because the display name overload takes an integer
      // subtype.
      return geometryField.DataType.ToDisplayTypeName((int)geometryField.GeometryType);
    }
    return field.DataType.ToDisplayTypeName(field.DataValueType);
  }
}
