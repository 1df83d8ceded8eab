/*
 * Holds the settings for one import operation. Mode and Behavior are fixed at construction, and
 * Behavior defaults to BatchOnComplete. The other properties are optional and stay null until set.
 */
using System.Threading;
using DorneBex.DataSync.Model;
using DorneBex.Mvvm;

namespace DorneBex.DataSync.IO.Import;

public class ImportOperationOptions
{
    public ImportOperationOptions(ImportMode mode, ImportOperationBehavior behavior = ImportOperationBehavior.BatchOnComplete)
    {
        Mode = mode;
        Behavior = behavior;
    }

    public ImportMode Mode { get; }

    public ImportOperationBehavior Behavior { get; }

    /// <summary>
    /// The type is nullable, so null means no token was supplied.
    /// </summary>
    public CancellationToken? CancellationToken { get; set; }

    public ImportOptions? Options { get; set; }

    public RecordType? ParentRecordType { get; set; }

    public Record? Origin { get; set; }

    public IProgressNotifier? ProgressNotifier { get; set; }

    public IImportOperationInterceptor? Interceptor { get; set; }
}
