using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Provider that wraps a single <see cref="IImportableSource"/> for use as a file import handler.
/// </summary>
/// <param name="importableSource">Source to wrap</param>
/// <exception cref="ArgumentNullException"><paramref name="importableSource"></paramref> is <see langword="null"/></exception>
public class ImportableSourceProviderWrapper(IImportableSource importableSource) : IImportableSourceProvider
{
    /// <summary>
    /// Checked before any other member reads the source, so the Sources initializer and Name can
    /// rely on it.
    /// </summary>
    private readonly IImportableSource _importableSource = importableSource ?? throw new ArgumentNullException(nameof(importableSource));

    /// <inheritdoc/>
    public string Name => _importableSource.Descriptor.Name;

    /// <inheritdoc/>
    public IReadOnlyList<string> Sources { get; } = [importableSource.Descriptor.Name];

    /// <inheritdoc/>
    /// <exception cref="ArgumentException">The source is not recognized</exception>
    public Task<IImportableSource> GetSource(string name)
    {
        // Case-insensitive match against the descriptor name, so "Roads.shp" and "roads.SHP" both
        // return the wrapped source.
        if (!Name.EqualsIgnoreCase(name)) throw new ArgumentException("The source is not recognized");

        return Task.FromResult(_importableSource);
    }

    /// <inheritdoc/>
    public ImportOptions Options => ImportOptions.Default;
}
