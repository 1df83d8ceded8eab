/*
 * Wraps one prepared import: it holds an importer, its options and a data map, and exposes the
 * message collection's error and warning flags. Complete forwards the importer's progress events
 * to the notifier from the options, if one is set. It then checks the map for multi-geometry and
 * runs the map's import with the importer.
 */
using System;
using System.Threading.Tasks;
using DorneBex.DataSync.Model;
using DorneBex.Mvvm;

namespace DorneBex.DataSync.IO.Import;

public sealed class ImportOperation
{
    private readonly IDataObjectImporter _importer;
    private readonly ImportOperationOptions _importOptions;
    private readonly ImportedDataMap _map;

    /// <summary>
    /// All four arguments are required; a null throws ArgumentNullException before any field is
    /// assigned.
    /// </summary>
    internal ImportOperation(IDataObjectImporter importer, ImportOperationOptions importOperationOptions, ImportedDataMap map, ImportMessageCollection messageCollection)
    {
        ArgumentNullException.ThrowIfNull(importer);
        ArgumentNullException.ThrowIfNull(importOperationOptions);
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(messageCollection);

        _importer = importer;
        _importOptions = importOperationOptions;
        _map = map;

        Messages = messageCollection;
    }

    /// <summary>
    /// This and HasWarnings read Messages each time, so they show its state at the moment of
    /// reading.
    /// </summary>
    public bool HasErrors => Messages.HasErrors;

    public bool HasWarnings => Messages.HasWarnings;

    public ImportMessageCollection Messages { get; }

    public async Task<string?> Complete()
    {
        IProgressNotifier? progressNotifier = _importOptions.ProgressNotifier;
        if (progressNotifier is not null)
        {
            // Subscribing before _map.Import runs lets progress raised during the import reach the
            // notifier. Each event sets the caption first, then a determinate progress value.
            _importer.ProgressChanged += (_, args) =>
            {
                progressNotifier.UpdateStatus(args.Caption);
                progressNotifier.UpdateProgress(Progress.Determinate(args.Progress));
            };
        }

        string? generalImportWarning = null;

        // The flag is read before the import runs, so the warning reflects the map as it was
        // prepared.
        if (_map.MultiGeometryDetected)
        {
            generalImportWarning = "Multi-geometry was detected. While Uinta supports importing and viewing multi-geometry, it does not support editing this type of geometry. For future imports, consider separating features with multiple geometry parts into discrete records.";
        }

        // With ConfigureAwait(false) the rest of the method does not resume on the caller's
        // captured context, and an exception from Import propagates instead of returning the
        // warning.
        await _map.Import(_importer).ConfigureAwait(false);

        // Null means no multi-geometry was flagged.
        return generalImportWarning;
    }
}
