/*
 * Passes NTRIP correction data to RtcmDataAvailable subscribers, either unchanged or after
 * stripping HTTP chunked transfer encoding. In chunked mode the constructor starts a background
 * loop that reads from a Pipe. ProcessNtripData writes incoming bytes into that pipe, and the loop
 * hands each buffered sequence to ParseRtcmFromChunks. That method removes the size lines and
 * trailing CRLFs and raises the event with the payload bytes. _nextBlockSize carries a parsed
 * chunk size across reads, so chunk data that arrives after its size line is still matched.
 * Dispose completes the writer and cancels the loop.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Pipelines;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;

namespace DorneBex.Gis.Ntrip
{
    /// <summary>
    /// A helper class to process NTRIP packets and strip off the necessary NTRIP headers.
    /// </summary>
    internal class NtripStreamParser : IDisposable
    {
        /// <summary>
        /// Once more than this many unparsed bytes are waiting without completing a chunk or a size
        /// line, they are dropped so the pipe cannot grow without limit.
        /// </summary>
        private const int MaxBufferSize = 16384;
        private readonly ILogger<NtripStreamParser> _logger;
        private readonly Pipe _pipe;
        private readonly CancellationTokenSource _pipeCancellationTokenSource;
        private readonly bool _useChunkedEncoding;
        /// <summary>
        /// Size of the chunk whose size line has been read but whose data has not yet been
        /// consumed. It is null while a size line is awaited, and only the background parsing loop
        /// touches it.
        /// </summary>
        private int? _nextBlockSize;

        public event EventHandler<RtcmDataAvailableEventArgs> RtcmDataAvailable;

        public NtripStreamParser(bool useChunkedEncoding, ILogger<NtripStreamParser> logger)
        {
            _useChunkedEncoding = useChunkedEncoding;
            _logger = logger;

            if (_useChunkedEncoding)
            {
                _pipeCancellationTokenSource = new CancellationTokenSource();
                // Turning off the synchronization context keeps pipe continuations off the
                // caller's context.
                _pipe = new Pipe(new PipeOptions(useSynchronizationContext: false));
                Task.Run(() => ProcessChunkedNtripDataFromPipe(_pipe.Reader, _pipeCancellationTokenSource.Token),
                        _pipeCancellationTokenSource.Token)
                    .ContinueWith(t =>
                        {
                            // Dispose of the CancellationTokenSource when the task completes
                            _pipeCancellationTokenSource.Dispose();

                            if (t.Exception != null)
                            {
                                logger.LogError(t.Exception, "An error occurred during chunked NTRIP processing");
                            }
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.None,
                        TaskScheduler.Default)
                    .SafeFireAndForget();
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Completing the writer makes the pending ReadAsync return with IsCompleted, so the
            // loop parses what is left and exits. In non-chunked mode both fields are null and
            // Dispose does nothing.
            _pipe?.Writer.Complete();

            try
            {
                // The continuation may already have disposed the token source after the loop
                // ended, so ObjectDisposedException is ignored here.
                _pipeCancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            { }
        }
        
        /// <summary>
        /// In non-chunked mode the event fires synchronously on the caller's thread. In chunked
        /// mode it fires later, from the background loop.
        /// </summary>
        public async Task ProcessNtripData(byte[] data)
        {
            if (_useChunkedEncoding)
            {
                await _pipe.Writer.WriteAsync(data);
            }
            else
            {
                RtcmDataAvailable?.Invoke(this, new RtcmDataAvailableEventArgs(data));
            }
        }
        
        private async Task ProcessChunkedNtripDataFromPipe(PipeReader reader, CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    ReadResult result = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                    ReadOnlySequence<byte> buffer = result.Buffer;

                    // Parsing stops at consumed. Passing buffer.End as examined makes the next
                    // ReadAsync wait for new bytes instead of returning the same incomplete data
                    // again.
                    SequencePosition consumed = ParseRtcmFromChunks(in buffer, result.IsCompleted, cancellationToken);
                    reader.AdvanceTo(consumed, buffer.End);

                    if (result.IsCompleted)
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            { }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occurred during chunked NTRIP processing");
                await reader.CompleteAsync(e).ConfigureAwait(false);
            }
            finally
            {
                await reader.CompleteAsync().ConfigureAwait(false);
            }
        }

        private SequencePosition ParseRtcmFromChunks(in ReadOnlySequence<byte> sequence, bool isComplete, CancellationToken cancellationToken)
        {
            SequenceReader<byte> reader = new SequenceReader<byte>(sequence);

            // Collects the payload of every complete chunk in this buffer, so the event fires once
            // per call. Handlers can receive an empty array when no chunk completed.
            List<byte> rtcmDataToAdd = new List<byte>();

            while (!reader.End && !cancellationToken.IsCancellationRequested)
            {
                //check if we have a chunk size
                if (!_nextBlockSize.HasValue && 
                    reader.TryReadTo(out ReadOnlySpan<byte> chunkLineData, new byte[] { 13, 10 }, advancePastDelimiter: true))
                {
                    //if yes, we still need to validate that we have a complete chunk size line
                    int chunkExtensionEqualSign = chunkLineData.IndexOf((byte)';'); 
                    // A chunk extension after ';' is cut off, so "1A;name=val" becomes "1A". Index
                    // 0 is excluded, so a line that starts with ';' is left as is.
                    if (chunkExtensionEqualSign > 0)
                    {
                        //if we have a chunk size, we need to remove the chunk extension
                        chunkLineData = chunkLineData[..chunkExtensionEqualSign];
                    }

                    // The size is parsed as hex, so "1A" gives 26. If parsing fails,
                    // _nextBlockSize stays null and the line is lost, because the reader has
                    // already moved past it.
                    byte[] chunkSizeBytes = chunkLineData.ToArray();
                    // convert chunksize as textual hex to numeric value
                    if (int.TryParse(Encoding.UTF8.GetString(chunkSizeBytes), NumberStyles.AllowHexSpecifier,
                            CultureInfo.InvariantCulture, out var receivingChunkSize))
                    {
                        _nextBlockSize = receivingChunkSize;
                    }
                }
                else if (_nextBlockSize.HasValue)
                {
                    // The +2 covers the CRLF after the chunk data, so a size of 26 needs 28 bytes.
                    // The Slice below then drops that CRLF.
                    if (reader.TryReadExact(_nextBlockSize.Value + 2, out var rtcmData))
                    {
                        ReadOnlySequence<byte> rtcmSequence = rtcmData.Slice(0, _nextBlockSize.Value);
                        rtcmDataToAdd.EnsureCapacity(rtcmDataToAdd.Count + _nextBlockSize.Value);

                        // Copy RTCM data from the sequence to the byte list
                        foreach (ReadOnlyMemory<byte> memory in rtcmSequence)
                        {
                            ReadOnlySpan<byte> span = memory.Span;
                            foreach (byte b in span)
                            {
                                rtcmDataToAdd.Add(b);
                            }
                        }

                        // Clearing the size makes the next iteration look for a size line again.
                        _nextBlockSize = null;
                    }
                    else
                    {
                        // TryReadExact failed, so fewer than size+2 bytes remain. Going past the
                        // limit therefore means a chunk larger than the limit, and its bytes and
                        // size are both discarded.
                        if (reader.Remaining > MaxBufferSize)
                        {
                            _logger.LogWarning("Maximum buffer reached for NTRIP chunk parsing");
                            reader.Advance(reader.Remaining);
                            _nextBlockSize = null;
                        }
                        else if (isComplete)
                        {
                            // At the end of the stream, a partial chunk can never complete, so its
                            // bytes are skipped.
                            reader.Advance(reader.Remaining);
                        }
                        else
                        {
                            // Breaking leaves the partial chunk unread. Its position is returned,
                            // so AdvanceTo keeps these bytes for the next read.
                            break;
                        }
                    }
                }
                else
                {
                    // Reached when no CRLF-terminated size line is present yet.
                    if (reader.Remaining > MaxBufferSize)
                    {
                        _logger.LogWarning("Maximum buffer reached for NTRIP chunk parsing");
                        reader.Advance(reader.Remaining);
                    }
                    else if (isComplete)
                    {
                        reader.Advance(reader.Remaining);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            
            //push read data
            RtcmDataAvailable?.Invoke(this, new RtcmDataAvailableEventArgs(rtcmDataToAdd.ToArray()));
            // This position lies just past the last fully handled size line or chunk, and the
            // caller uses it as the consumed position.
            return reader.Position;
        }
    }
}
