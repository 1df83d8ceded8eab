/*
 * Free-form metadata entries by key, settable only during object initialization.
 */
namespace DorneBex.DataSync.Model.MetaData;

public interface ICustomMetaData
{
    IReadOnlyDictionary<string, object> CustomMetaData { get; init; }
}
