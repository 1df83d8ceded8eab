using System;
using System.Collections.Generic;
using System.Linq;

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Mapping results from automatic mapping between an import/source header and field
/// </summary>
/// <param name="Confidence">Confidence in the inferred mapping</param>
/// <param name="InferredFields">List of inferred fields. The order, length, and contents might be different from the input record.<br />
/// A <see langword="null"/> entry inidicates the source field will not be mapped to a target.</param>
public record InferredHeaderMapping(
    HeaderMappingInferenceConfidence Confidence,
    IReadOnlyList<ImportableField?> InferredFields)
{
    /// <summary>
    /// Constructs an object representing that no header mapping matched the input
    /// </summary>
    public static InferredHeaderMapping NoMatch() => new(HeaderMappingInferenceConfidence.None, Array.Empty<ImportableField>());
}
