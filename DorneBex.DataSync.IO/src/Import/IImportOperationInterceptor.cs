namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Defines an interface for intercepting user-defined import activity.
/// Customizations to how sources get imported can be inserted using 
/// implementations of this interface.
/// </summary>
public interface IImportOperationInterceptor
{
    /// <summary>
    /// Defines an interceptor that can be used to customize the source and how it is used in an import operation.
    /// </summary>
    /// <param name="source">The source that is about to be used in an import operation.</param>
    /// <param name="options">The customizations indicated by the user for the source that may be modified by the interceptor.</param>
    Task BeforeSourceImport(IImportableSource source, ImportOperationOptions options);
}
