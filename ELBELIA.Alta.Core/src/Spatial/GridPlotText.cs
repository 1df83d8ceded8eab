using System;
using System.Threading.Tasks;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;

namespace ELBELIA.Alta.Spatial;

/// <summary>
///     Provides the plot text used in the grid.
/// </summary>
public class GridPlotText
{
    private readonly IMapStorageAccess _storageAccess;

    /// <summary>
    ///     Creates a new plot text for the grid spatial.
    /// </summary>
    public GridPlotText(IMapStorageAccess storageAccess)
    {
        _storageAccess = storageAccess ?? throw new ArgumentNullException(nameof(storageAccess));
    }

    /// <summary>
    ///     Gets or sets the current identifier to display as plot text.
    /// </summary>
    public object CurrentIdentifier { get; set; }

    /// <summary>
    ///     Gets or sets the current spatial settings for the grid spatial.
    /// </summary>
    public HeatMapSpatialSettingsViewModel SpatialSettings { get; set; }

    /// <summary>
    ///     Gets the plot text for the specified plot and the current <see cref="CurrentIdentifier" />.
    /// </summary>
    /// <remarks>
    ///     If there is no known identifier (<see cref="CurrentIdentifier" /> is <see langword="null" />), then the plot will
    ///     be returned in display range-row format.
    /// </remarks>
    /// <param name="plotKey">The plot to retrieve the text for.</param>
    /// <returns>The plot text.</returns>
    public async ValueTask<string> GetPlotText(PlotKey plotKey)
    {
        if (CurrentIdentifier is not null)
        {
            if (CurrentIdentifier is Identifier identifier)
            {
                return await _storageAccess.DataExtractor.GetIdentifierValue(new IdentifierDataKey(identifier.Name, plotKey));
            }

            // Any other kind of attribute gets an empty label.
            if (CurrentIdentifier is not Trait trait)
            {
                return string.Empty;
            }

            if (!trait.Repetitive)
            {
                return await _storageAccess.DataExtractor.GetTraitValue(new TraitDataKey(trait.Name, RepetitiveId.None, plotKey));
            }

            // A repetitive trait shows the repetition picked in the heat map settings, or today's
            // when no settings exist yet.
            var repetitiveId = SpatialSettings?.RepetitiveIds?.DisplayValue ?? RepetitiveId.Today;
            return await _storageAccess.DataExtractor.GetTraitValue(new TraitDataKey(trait.Name, repetitiveId, plotKey));
        }

        // The null-identifier case falls through to here, so a null attribute labels plots by
        // position.
        return _storageAccess.PlotDisplayConverter.CalculateDisplayStringPosition(new PlotPosition(plotKey.PlotRange, plotKey.PlotRow));
    }

    /// <summary>
    ///     Disposes of resources for this instance.
    /// </summary>
    /// <param name="disposing">Indicates if disposing resources.</param>
    protected virtual void Dispose(bool disposing)
    {
    }
}
