namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Describes the capabilities of nested import for an Importable Source.
/// </summary>
public enum ImportNesting
{
    /// <summary>
    /// The importable source defers to its own implementation of
    /// nested imports. Large sources will likely want this, since
    /// the each layer will use the common components.
    /// </summary>
    DeferToProvider,

    /// <summary>
    /// Nesting is not desired or possible for the entire source. This is typically
    /// the case for providers that only support one feature data type or other constraints
    /// such as spatial reference for other fields.
    /// </summary>
    None,

    /// <summary>
    /// Nesting is permitted for top-level importable records that is,
    /// <see cref="IImportableRecord"/> instances relative to a <see cref="IImportableSource"/>.
    /// Transforming within each record is not supported.
    /// </summary>
    TopLevelOnly,

    /// <summary>
    /// All levels of import are nestable, including sub fields of records.
    /// </summary>
    All
}
