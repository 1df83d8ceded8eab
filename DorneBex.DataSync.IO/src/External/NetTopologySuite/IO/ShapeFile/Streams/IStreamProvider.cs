using System.IO;

namespace DorneBex.DataSync.IO.External.NetTopologySuite.IO.ShapeFile.Streams;

/// <summary>
/// A provider for instantiating streams and accessing related metadata.
/// </summary>
public interface IStreamProvider
{
    /// <summary>
    /// Indicates whether or not the underlying stream should be treated as read-only.
    /// </summary>
    bool UnderlyingStreamIsReadonly { get; }
    /// <summary>
    /// Opens a stream for reading.
    /// </summary>
    /// <returns>A stream configured for reading.</returns>
    Stream OpenRead();
    /// <summary>
    /// Opens a stream for writing.
    /// </summary>
    /// <param name="truncate">Whether or not any existing content in the stream should be removed.</param>
    /// <returns>A stream configured for writing.</returns>
    Stream OpenWrite(bool truncate);
    /// <summary>
    /// The kind of stream indicating its use.
    /// </summary>
    string Kind { get; }
}
