using System;

namespace DorneBex.DataSync.IO.External.NetTopologySuite.IO.ShapeFile.Streams;

/// <summary>
/// A registry of IStreamProvider instances. Typically used by Shapefile components to
/// locate input and output streams.
/// </summary>
public interface IStreamProviderRegistry
{
    /// <summary>
    /// Retrieves a stream provider for the given kind (e.g. <see cref="StreamTypes.Shape"/>,
    /// <see cref="StreamTypes.Index"/>, etc.)
    /// </summary>
    /// <param name="streamType">The stream type. This should typically be one of the constants
    /// exposed by <see cref="StreamTypes"/>.</param>
    /// <returns>An <see cref="IStreamProvider"/> instance registered with the provided stream type.</returns>
    IStreamProvider this[string streamType] { get; }
}
