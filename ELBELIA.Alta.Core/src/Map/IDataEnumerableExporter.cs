/*
 * Streams export rows asynchronously, each row a read-only list of strings, with all data by
 * default.
 */
using System.Collections.Generic;

namespace ELBELIA.Alta.Map;

public interface IDataEnumerableExporter
{
    IAsyncEnumerable<IReadOnlyList<string>> GetDataEnumerable(ExportType type = ExportType.AllData);
}
