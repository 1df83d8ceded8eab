/*
 * Holds a CSV header and its rows: an optional asynchronous row source, then rows added one by
 * one, which GetDataEnumerable yields in that order.
 */
using System.Collections.ObjectModel;

namespace ELBELIA.Alta.Map;

public class AsyncCsvPayload
{
    private readonly IList<string> _header;
    private readonly IAsyncEnumerable<IReadOnlyList<string>>? _data;
    private readonly List<IReadOnlyList<string>> _extraData = new();

    public AsyncCsvPayload(IList<string> header)
    {
        _header = header ?? throw new ArgumentNullException(nameof(header));
    }

    public AsyncCsvPayload(IList<string> header, IAsyncEnumerable<IReadOnlyList<string>> data)
    {
        _header = header ?? throw new ArgumentNullException(nameof(header));
        _data = data;
    }

    public IAsyncEnumerable<IReadOnlyList<string>> GetDataEnumerable()
    {
        // With no source, only added rows are yielded.
        return (_data ?? AsyncEnumerable.Empty<IReadOnlyList<string>>()).Concat(_extraData.ToAsyncEnumerable());
    }

    public ReadOnlyCollection<string> Header
    {
        // Wraps the stored list without copying, so later changes to the caller's list show
        // through.
        get { return new(_header); }
    }

    public void AddData(IReadOnlyList<string> data)
    {
        ArgumentNullException.ThrowIfNull(data);

        _extraData.Add(data);
    }
}
