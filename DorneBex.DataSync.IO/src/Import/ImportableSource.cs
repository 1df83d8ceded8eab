using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using DorneBex.DataSync.Model.MetaData;
using DorneBex.Gis.CoordinateSystems;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Abstract implementation of <see cref="IImportableSource"/>
/// </summary>
public abstract class ImportableSource : IImportableSource
{
    /// <summary>
    /// Holds warnings raised while no Warning handler was attached; entries are never removed, so
    /// repeated warnings accumulate.
    /// </summary>
    private readonly List<string> _initializationWarnings = [];
    private ISpatialReferenceServices _spatialReferenceServices;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="logger">Logger</param>
    protected ImportableSource(ILogger logger)
    {
        // This constructor leaves the spatial services null until SpatialServices is set.
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="spatialReferenceServices">Spatial reference services reference</param>
    /// <param name="logger">Logger</param>
    /// <exception cref="ArgumentNullException"><paramref name="logger"/> is <see langword="null"/></exception>
    protected ImportableSource(ISpatialReferenceServices spatialReferenceServices, ILogger logger)
    {
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Null is accepted here, unlike the logger.
        _spatialReferenceServices = spatialReferenceServices;
    }

    /// <summary>
    /// Logger
    /// </summary>
    protected ILogger Logger { get; }


    #region IImportableSource

    /// <inheritdoc/>
    public abstract ImportableSourceDescriptor Descriptor { get; }

    /// <inheritdoc/>
    public virtual ISpatialReferenceServices SpatialServices
    {
        get => _spatialReferenceServices;

        set
        {
            // Reference comparison: assigning the same instance again returns early, so neither
            // warning nor debug message is logged.
            if (value == _spatialReferenceServices)
            {
                return;
            }

            // The value is still stored after this warning; a Fixed source only logs, it does not
            // refuse the assignment. Clearing to null logs nothing.
            if (SpatialReferenceConfigurability == SpatialReferenceConfigurability.Fixed && value is not null)
            {
                Logger.LogWarning("Spatial reference system set but user configurability is not allowed");
            }

            // Only reports the replacement; the previous instance is dropped without being
            // disposed.
            if (_spatialReferenceServices is not null)
            {
                Logger.LogDebug("Overriding existing spatial reference services");
            }

            _spatialReferenceServices = value;
        }
    }

    /// <inheritdoc/>
    public abstract SpatialReferenceConfigurability SpatialReferenceConfigurability { get; }

    /// <inheritdoc/>
    public event EventHandler<ImportWarningEventArgs>? Warning;

    /// <inheritdoc/>
    public virtual IReadOnlyList<string> InitializationWarnings => _initializationWarnings;

    /// <inheritdoc/>
    public abstract Task<IReadOnlyDictionary<string, object?>> GetMetadata();

    /// <inheritdoc/>
    public abstract Task<IReadOnlyList<ImportableField>> GetFields();

    /// <inheritdoc/>
    public abstract IAsyncEnumerable<IImportableRecord> GetRecords();

    /// <inheritdoc/>
    public abstract Task<int> GetRecordCount();

    /// <inheritdoc/>
    public abstract Task<StyleMetaData?> GetStyle();

    /// <inheritdoc/>
    public abstract Task<ImportableSourceValidationError?> ValidateSource();

    #endregion

    #region IImportableSource members for derived types

    /// <summary>
    /// Registers a warning with its event handler and the logger, if any handlers are registered.
    /// The warning is added to <see cref="InitializationWarnings"/> if no handler is attached.
    /// </summary>
    /// <param name="warning">Warning</param>
    protected void Warn(string warning)
    {
        // A handler attached later does not receive warnings already stored in
        // InitializationWarnings.
        if (Warning is not null)
        {
            Warning(this, new ImportWarningEventArgs(warning));
        }
        else
        {
            // Only reached when no handler is attached, so each warning goes to exactly one of the
            // event or the list.
            _initializationWarnings.Add(warning);
        }

        // Every warning is logged whether or not a handler received it.
        Logger?.LogWarning(warning);
    }

    #endregion
}
