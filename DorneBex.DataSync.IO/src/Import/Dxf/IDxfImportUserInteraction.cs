using ProjNet.CoordinateSystems;

namespace DorneBex.DataSync.IO.Import.Dxf;

/// <summary>
/// UI affordances consulted by <see cref="DxfImporter"/> during the
/// coordinate-system resolution gate. Consumer-supplied; data sync has no
/// built-in implementation. A headless caller (server import worker,
/// unattended pipeline) provides a no-op implementation or leaves the
/// reference unset - the resolver then falls back to EPSG:3857 with a
/// warning message.
/// </summary>
public interface IDxfImportUserInteraction
{
    /// <summary>
    /// Invoked when the resolver could not confidently identify the source
    /// CRS and user input is needed. The returned coordinate system is used
    /// as the source CRS for subsequent reprojection to EPSG:3857, or null
    /// if the user cancelled (the pipeline then falls back to the default
    /// CRS with a warning).
    /// </summary>
    /// <param name="suggestedEpsg">Resolver's best-guess EPSG code, or null.</param>
    /// <param name="suggestedName">Display name of the suggestion, or null.</param>
    /// <param name="confidence">How the suggestion was derived.</param>
    /// <returns>The user's chosen CoordinateSystem, or null on cancel.</returns>
    Task<CoordinateSystem?> ResolveCoordinateSystem(
        int? suggestedEpsg,
        string? suggestedName,
        DxfCrsDetector.CrsConfidence confidence);

    /// <summary>
    /// Displays an error to the user. Implementations raise a modal dialog,
    /// status banner, or equivalent. Used sparingly - import continues or
    /// fails based on the underlying result, not this method.
    /// </summary>
    Task ShowError(string message, string title);
}
