using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Pipelines;
using System.Threading;
using System.Threading.Tasks;
using DotNext.Diagnostics;
using ELBELIA.Devices.CAN;
using DorneBex.Core;
using DorneBex.Core.IO.Ports;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices
{
	/// <summary>
	/// The serialized CAN packet parser.
	/// </summary>
	public sealed partial class SerializedCanPacketParser : ISerialDataReceiver, IAsyncDisposable
	{
		/// <summary>
		/// Maximum number of buffers remain in pipe before drop.
		/// </summary>
		private const int MaxBuffers = 0x800;

		/// <summary>
		/// Maximum number of unflushed bytes before backpressure is triggered in ReceiveData.
		/// Data exceeding this threshold skips the pipe and uses a fallback copy.
		/// </summary>
		private const long MaxUnflushedBytesBeforeBackpressure = 64 * 1024;

		/// <summary>
		/// The cancellation token source.
		/// </summary>
		private readonly CancellationTokenSource _cancellationTokenSource;

		/// <summary>
		/// A reference to the CAN frame handler.
		/// </summary>
		private readonly ICanFrameHandler _canFrameHandler;

		/// <summary>
		/// Lightweight channel for triggering pipe flush signals.
		/// </summary>
		private readonly ValueDataChannel<System.Reactive.Unit> _flushChannel;

		/// <summary>
		/// A reference to a logging utility.
		/// </summary>
		private readonly ILogger<SerializedCanPacketParser> _logger;

		/// <summary>
		/// Lightweight instrumentation for packet parsing.
		/// </summary>
		private readonly SerializedCanPacketParserMetrics _metrics;

		/// <summary>
		/// Used to parse packets.
		/// </summary>
		private readonly Pipe _pipeline;

		/// <summary>
		/// Task that reads packets from the pipeline.
		/// </summary>
		private readonly Task _reader;

		/// <summary>
		/// The data writer.
		/// </summary>
		private readonly ValueDataChannel<CanPortDataBuffer> _writer;

		/// <summary>
		/// Disposal flag.
		/// </summary>
		private int _disposed;

		/// <summary>
		/// Serializes calls on the pipe writer.
		/// </summary>
		private readonly object _writeLock = new();

		/// <summary>
		/// Number of fallback buffers not yet written into the pipe.
		/// </summary>
		private int _pendingFallback;

		/// <summary>
		/// Construct a new instance.
		/// </summary>
		/// <param name="canFrameHandler">
		/// The CAN frame handler.
		/// </param>
		/// <param name="logger">
		/// A reference to a logging utility.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="canFrameHandler"/> is null.
		/// </exception>
		public SerializedCanPacketParser(ICanFrameHandler canFrameHandler, ILogger<SerializedCanPacketParser> logger)
		{
			// The logger is stored without a check, and the reader continuation uses this
			// parameter directly rather than the field.
			this._logger = logger;
			this._canFrameHandler = canFrameHandler ?? throw new ArgumentNullException(nameof(canFrameHandler));
			// Without a synchronization context, pipe continuations run on the thread pool and not
			// on a UI thread.
			this._pipeline = new(new PipeOptions(useSynchronizationContext: false));
			this._cancellationTokenSource = new();
			this._metrics = new SerializedCanPacketParserMetrics();
			// The parse loop starts right away, before the channels below exist, and it only
			// touches the pipe reader.
			this._reader = Task.Run(() => this.ReadRawData(this._pipeline.Reader, this._cancellationTokenSource.Token),
			                        this._cancellationTokenSource.Token)
			                   .ContinueWith(
				                   t =>
				                   {
					                   // Only faults are logged. A run that ends normally or is
					                   // canceled passes silently.
					                   if (t.Exception is not null)
						                   Log.ParserError(logger, t.Exception);
				                   },
				                   CancellationToken.None,
				                   TaskContinuationOptions.None,
				                   TaskScheduler.Default);
			// Up to 0x800 fallback buffers are queued, and the oldest are dropped and disposed so
			// pooled memory goes back to the pool.
			this._writer = DataChannel.CreateBoundedWithDropOldest<CanPortDataBuffer>(MaxBuffers,
				                           ForwardRawInput,
				                           error => this._logger.LogError(error, "Failed to handle packet data"),
				                           true,
				                           buffer =>
				                           {
					                           buffer.Dispose();
					                           Interlocked.Decrement(ref this._pendingFallback);
				                           });
			// Capacity 1 with drop-oldest merges bursts of flush requests into at most one pending
			// flush.
			this._flushChannel = DataChannel.CreateBoundedWithDropOldest<System.Reactive.Unit>(1, FlushPipe);
		}

		/// <summary>
		/// Gets the time the last data came in.
		/// </summary>
		public DateTimeOffset LastReceiveTime { get; private set; }

		/// <summary>
		/// This will be called when the object is being disposal.
		/// </summary>
		/// <returns>
		/// A <see cref="Task"/> representing the result of the asynchronous operation.
		/// </returns>
		public async ValueTask DisposeAsync()
		{
			// Only the first call goes on, so repeated or concurrent disposal is a no-op.
			if (Interlocked.Exchange(ref this._disposed, 1) != 0)
				return;
			// Canceling first stops the parse loop and any pending channel work.
			this._cancellationTokenSource.Cancel();
			try
			{
				await this._writer.DisposeAsync();
			}
			catch (Exception ex)
			{
				Log.ChannelDisposeFailed(this._logger, ex);
			}

			try
			{
				await this._flushChannel.DisposeAsync();
			}
			catch (Exception ex)
			{
				Log.ChannelDisposeFailed(this._logger, ex);
			}
			// Completing the writer lets a reader that is still running see IsCompleted and leave
			// its loop.
			await this._pipeline.Writer.CompleteAsync();
			try
			{
				// The wait on the reader is capped at 2 seconds so disposal cannot hang on a stuck
				// parse loop.
				await this._reader.WithTimeout(TimeSpan.FromSeconds(2));
			}
			catch (Exception ex)
			{
				Log.ParserDisposeFailed(this._logger, ex);
			}
			finally
			{
				// The token source is disposed only after the reader has stopped or timed out, so
				// the loop never sees a disposed token.
				this._cancellationTokenSource.Dispose();
			}
		}

		/// <inheritdoc />
		public void ReceiveData(Span<byte> data)
		{
			// This time is recorded even when the data is later dropped.
			this.LastReceiveTime = DateTimeOffset.UtcNow;

			// Fast path: backpressure is check. 
			var writer = this._pipeline.Writer;
			// Once more than 64 KiB is unflushed, or the count cannot be read, the bytes take the
			// queued copy path instead of the pipe.
			lock (this._writeLock)
			{
				if (writer is not null && writer.CanGetUnflushedBytes && 
				    writer.UnflushedBytes <= MaxUnflushedBytesBeforeBackpressure &&
				    Volatile.Read(ref this._pendingFallback) == 0)
				{
					try
					{
						// The data is copied synchronously into the pipe's own memory, so the caller's
						// span may be reused after this returns.
						writer.Write(data);
						this._metrics.ReceiveFastPath();
						// The flush is requested and not awaited, so this call never blocks on the
						// parser.
						this._flushChannel.TryWrite(default);
					}
					catch (Exception ex)
					{
						Log.PipeWriteError(this._logger, ex);
					}

					return;
				}

				Interlocked.Increment(ref this._pendingFallback);
			}

			// Fallback: byte account has high bytes
			var buffer = CanPortDataBuffer.Create(data);
			if (!this._writer.TryWrite(buffer))
			{
				Interlocked.Decrement(ref this._pendingFallback);
				// A buffer the channel refused is never owned by the channel, so it must be
				// returned to the pool here.
				buffer.Dispose();
				this._metrics.ReceiveFallbackDropped();
				Log.DataDroppedDueToBackpressure(this._logger);
			}
			else
			{
				this._metrics.ReceiveFallbackEnqueued(data.Length);
			}
		}

		/// <summary>
		/// Flushes the pipe writer, triggering the parse loop.
		/// </summary>
		private async ValueTask FlushPipe(System.Reactive.Unit unit, CancellationToken token)
		{
			if (token.IsCancellationRequested)
				return;

			// Why: Skip ineffective flush if there is no data cached.
			var writer = this._pipeline.Writer;
			// When nothing is pending, the flush is skipped so the reader is not woken with no new
			// data.
			if (writer is not null && writer.CanGetUnflushedBytes && writer.UnflushedBytes <= 0)
				return;

			try
			{
				ValueTask<FlushResult> flush;
				lock (this._writeLock)
				{
					flush = writer.FlushAsync(token);
				}

				await flush;
			}
			catch (OperationCanceledException)
			{
				// Expected during shutdown.
			}
			catch (Exception ex)
			{
				Log.FlushFailed(this._logger, ex);
			}
		}

		/// <summary>
		/// Forwards raw input buffer into the pipe writer.
		/// </summary>
		/// <param name="buffer">The buffer containing raw data.</param>
		/// <param name="token">Cancellation token.</param>
		private async ValueTask ForwardRawInput(CanPortDataBuffer buffer, CancellationToken token)
		{
			try
			{
				var writer = this._pipeline.Writer;
				// WriteAsync copies and flushes in one step, so these bytes need no separate flush
				// request.
				ValueTask<FlushResult> write;
				lock (this._writeLock)
				{
					write = writer.WriteAsync(buffer.Data, token);
				}

				await write.ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				// Canceled.
			}
			catch (Exception ex)
			{
				Log.FallbackWriteFailed(this._logger, ex);
			}
			finally
			{
				// Whatever the outcome, this method owns the buffer and returns it to the pool.
				buffer.Dispose();
				Interlocked.Decrement(ref this._pendingFallback);
			}
		}

		/// <summary>
		/// Raw data reader.
		/// </summary>
		/// <param name="reader">The pipe reader.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		private async Task ReadRawData(PipeReader reader, CancellationToken cancellationToken)
		{
			try
			{
				// A canceled read is caught inside the loop, and the loop then ends on the next
				// check of the token.
				while (!cancellationToken.IsCancellationRequested)
				{
					try
					{
						var result = await reader.ReadAsync(cancellationToken)
						                         .ConfigureAwait(false);
						var buffer = result.Buffer;
						// On a completed pipe, ParseBuffer also consumes trailing bytes that have
						// no delimiter.
						var position = ParseBuffer(in buffer, result.IsCompleted, 
						                           this._canFrameHandler, 
						                           this._logger, 
						                           cancellationToken,
						                           this._metrics);
						// Bytes before the returned position are released, and the rest are
						// offered again on the next read.
						reader.AdvanceTo(position);
						if (result.IsCompleted)
							break;
					}
					catch (OperationCanceledException)
					{
						// Canceled.
					}
				}
				// The reader is always completed so the writer side can finish.
				await reader.CompleteAsync();
			}
			catch (OperationCanceledException)
			{
				await reader.CompleteAsync();
			}
			catch (Exception ex)
			{
				Log.CanRawDataTaskFailed(this._logger, ex);
				// The reader is completed with the exception so the writer side sees the failure.
				await reader.CompleteAsync(ex);
			}
		}

		/// <summary>
		/// Parses the buffer.
		/// </summary>
		/// <param name="sequence">The sequence.</param>
		/// <param name="isComplete">Flag indicating whether it is completed.</param>
		/// <param name="canFrameHandler">The CAN frame handler.</param>
		/// <param name="logger">The logger.</param>
		/// <param name="token">The cancellation token.</param>
		/// <param name="metrics">Instrumentation metrics.</param>
		/// <returns>The sequence position.</returns>
		internal static SequencePosition ParseBuffer(in ReadOnlySequence<byte> sequence,
		                                             bool isComplete,
		                                             ICanFrameHandler canFrameHandler,
		                                             ILogger<SerializedCanPacketParser> logger,
		                                             CancellationToken token,
		                                             SerializedCanPacketParserMetrics metrics)
		{
			// Packets start and end with 0x1E, and 0x1B is the escape byte. A packet of fewer than
			// 18 bytes, counting both delimiters, is dropped.
			var timestamp = new Timestamp();
			var totalBytes = sequence.Length;
			var reader = new SequenceReader<byte>(sequence);
			// Room for a full packet plus its closing delimiter.
			using var writer = MemoryPool<byte>.Shared.Rent(512 + 1);
			var span = writer.Memory.Span;
			var index = 0;
			var waitingForEnd = false;
			var insideEscapeSequence = false;
			while (!reader.End && !token.IsCancellationRequested)
			{
				// The read stops at either 0x1E or 0x1B, whichever comes first, and the delimiter
				// itself is not included in current.
				if (reader.TryReadTo(out ReadOnlySpan<byte> current, 0x1E, 0x1B, advancePastDelimiter: true))
				{
					foreach (var b in current)
					{
						// A packet that reaches 512 bytes is still handed on as a frame, although
						// the metrics count it as discarded.
						if (index >= 512)
						{
							Log.PacketFullWarning(logger);
							metrics.OversizedPacket();
							metrics.PacketDiscarded();
							canFrameHandler.ReceiveCanFrame(CanFrame.Create(span.Slice(0, index)));
							index = 0;
							insideEscapeSequence = false;
							continue;
						}

						switch (b)
						{
							case 0x1b:
								// The escape byte is kept in the packet, and two escape bytes in a
								// row cancel each other.
								if (insideEscapeSequence)
								{
									span[index++] = b;
									insideEscapeSequence = false;
								}
								else
								{
									span[index++] = b;
									insideEscapeSequence = true;
								}

								continue;
							case 0x1e:
								if (insideEscapeSequence)
								{
									span[index++] = b;
									insideEscapeSequence = false;
									continue;
								}

								// An unescaped 0x1E falls through to the normal handling below.
								break;
						}

						// Any byte other than 0x1B or 0x1E right after an escape is invalid, so
						// the bytes gathered so far are thrown away.
						if (insideEscapeSequence)
						{
							Log.InvalidEscapeSequence(logger, BitConverter.ToString(span.Slice(0, index).ToArray()));
							metrics.InvalidEscapeSequence();
							metrics.PacketDiscarded();
							index = 0;
							insideEscapeSequence = false;
						}
						else
						{
							span[index++] = b;
						}
					}

					// This delimiter closes the open packet. A delimiter with no open packet
					// starts a new one instead.
					if (waitingForEnd)
					{
						var discard = false;
						span[index++] = 0x1E;

						// For example, 16 data bytes plus two 0x1E delimiters reach the 18-byte
						// minimum.
						if (index < 18)
						{
							// Treat it as a trash byte
							if (index <= 1)
							{
								index = 0;
								span[index++] = 0x1E;
							}
							else
							{
								Log.DiscardIncompletePacket(logger, BitConverter.ToString(span.Slice(0, index).ToArray()));
								metrics.IncompletePacket();
								metrics.PacketDiscarded();
								discard = true;
							}
						}
						else
						{
							canFrameHandler.ReceiveCanFrame(CanFrame.Create(span.Slice(0, index)));
							metrics.PacketReceived();
							metrics.RecordPacketSize(index);
							discard = true;
						}

						if (discard)
						{
							waitingForEnd = false;
							index = 0;
						}
					}
					else if (index > 0)
					{
						Log.DiscardIncompletePacket(logger, BitConverter.ToString(span.Slice(0, index).ToArray()));
						metrics.IncompletePacket();
						metrics.PacketDiscarded();
						index = 0;
					}
					else
					{
						span[index++] = 0x1E;
						waitingForEnd = true;
					}
				}
				else
				{
					// Bytes with no delimiter stay unconsumed until more data arrives, unless the
					// pipe has completed.
					if (!isComplete)
						break;
					reader.Advance(reader.Remaining);
				}
			}

			metrics.BytesProcessed(totalBytes - reader.Remaining);

			// A partial packet is rewound so it is parsed again with the next read. Bytes dropped
			// earlier in the same packet are not rewound.
			if (index > 0)
			{
				reader.Rewind(index);
			}

			metrics.RecordParseDuration(timestamp.Elapsed.TotalMilliseconds);
			return reader.Position;
		}

		/// <summary>
		/// Manages logging calls.
		/// </summary>
		private static partial class Log
		{
			/// <summary>
			/// Logs an exception that occurred during parsing.
			/// </summary>
			/// <param name="logger">The logger.</param>
			/// <param name="ex">The exception.</param>
			[LoggerMessage(
				EventId = 604809380,
				Level = LogLevel.Error,
				Message = "An error occurred while parsing serialized CAN packets"
			)]
			public static partial void ParserError(ILogger<SerializedCanPacketParser> logger, Exception ex);

			/// <summary>
			/// Logs a packet containing invalid escape sequences.
			/// </summary>
			/// <param name="logger">The logger.</param>
			/// <param name="packet">The packet.</param>
			[LoggerMessage(
				EventId = 569833954,
				Level = LogLevel.Warning,
				Message = "Discarding packet ({Packet}) with invalid escape sequence"
			)]
			public static partial void InvalidEscapeSequence(ILogger<SerializedCanPacketParser> logger, string packet);

			/// <summary>
			/// Logs a discarded packet.
			/// </summary>
			/// <param name="logger">The logger.</param>
			/// <param name="packet">The packet.</param>
			[LoggerMessage(
				EventId = 1730509973,
				Level = LogLevel.Warning,
				Message = "Discarding incomplete packet ({Packet})"
			)]
			public static partial void DiscardIncompletePacket(ILogger<SerializedCanPacketParser> logger, string packet);

			/// <summary>
			/// Logs when the raw data task fails.
			/// </summary>
			/// <param name="logger">The logger.</param>
			/// <param name="ex">The exception.</param>
			[LoggerMessage(
				EventId = 817883899,
				Level = LogLevel.Error,
				Message = "CAN raw data task failed"
			)]
			public static partial void CanRawDataTaskFailed(ILogger<SerializedCanPacketParser> logger, Exception ex);

			/// <summary>
			/// Logs that the channel failed to dispose.
			/// </summary>
			/// <param name="logger">The logger.</param>
			/// <param name="ex">The exception.</param>
			[LoggerMessage(
				EventId = 2109367916,
				Level = LogLevel.Error,
				Message = "CAN data handler channel failed to dispose"
			)]
			public static partial void ChannelDisposeFailed(ILogger<SerializedCanPacketParser> logger, Exception ex);

			/// <summary>
			/// Logs that the parser failed to dispose.
			/// </summary>
			/// <param name="logger">The logger.</param>
			/// <param name="ex">The exception.</param>
			[LoggerMessage(
				EventId = 1182616834,
				Level = LogLevel.Error,
				Message = "CAN parser failed to dispose"
			)]
			public static partial void ParserDisposeFailed(ILogger<SerializedCanPacketParser> logger, Exception ex);
			
			/// <summary>
			/// Logs a warning about more data than expected.
			/// </summary>
			/// <param name="logger">The logger.</param>
			[LoggerMessage(
				EventId = 1736256220,
				Level = LogLevel.Warning,
				Message = "The packet is full but more data seems to be available"
			)]
			public static partial void PacketFullWarning(ILogger<SerializedCanPacketParser> logger);

			/// <summary>
			/// Logs that a fallback-enqueued buffer could not be written into the pipe.
			/// </summary>
			/// <param name="logger">The logger.</param>
			/// <param name="ex">The exception.</param>
			[LoggerMessage(
				EventId = 113804847,
				Level = LogLevel.Warning,
				Message = "Failed to write fallback-enqueued buffer into pipe"
			)]
			public static partial void FallbackWriteFailed(ILogger<SerializedCanPacketParser> logger, Exception ex);

			/// <summary>
			/// Logs that the pipe writer flush failed.
			/// </summary>
			/// <param name="logger">The logger.</param>
			/// <param name="ex">The exception.</param>
			[LoggerMessage(
				EventId = 634536364,
				Level = LogLevel.Warning,
				Message = "Failed to flush the packet parser pipe"
			)]
			public static partial void FlushFailed(ILogger<SerializedCanPacketParser> logger, Exception ex);

			/// <summary>
			/// Logs that data was dropped due to backpressure exceeding the buffer channel limit.
			/// </summary>
			/// <param name="logger">The logger.</param>
			[LoggerMessage(
				EventId = 1220464700,
				Level = LogLevel.Warning,
				Message = "Packet data dropped due to backpressure"
			)]
			public static partial void DataDroppedDueToBackpressure(ILogger<SerializedCanPacketParser> logger);

			/// <summary>
			/// Logs pipe write error.
			/// </summary>
			/// <param name="logger">The logger.</param>
			/// <param name="ex">The exception.</param>
			[LoggerMessage(
				EventId = 1308878618,
				Level = LogLevel.Warning,
				Message = "Writing packet data to the pipe failed"
			)]
			public static partial void PipeWriteError(ILogger<SerializedCanPacketParser> logger, Exception ex);
		}

		/// <summary>
		/// Represents a slice of incoming data backed by a pooled buffer.
		/// </summary>
		private sealed class CanPortDataBuffer : IDisposable
		{
			/// <summary>
			/// A rented buffer may be larger than requested, so the real length is kept separately.
			/// </summary>
			private readonly IMemoryOwner<byte> _buffer;

			private readonly int _dataLength;

			private CanPortDataBuffer(IMemoryOwner<byte> buffer, int dataLength)
			{
				this._buffer = buffer;
				this._dataLength = dataLength;
			}

			/// <summary>
			/// Gets the valid data slice.
			/// </summary>
			public ReadOnlyMemory<byte> Data => this._buffer.Memory.Slice(0, this._dataLength);

			/// <summary>
			/// Returns the rented buffer back to the pool.
			/// </summary>
			public void Dispose() => this._buffer.Dispose();

			/// <summary>
			/// Allocates a buffer from the shared pool and copies the supplied data into it.
			/// </summary>
			/// <param name="data">The data to buffer.</param>
			public static CanPortDataBuffer Create(ReadOnlySpan<byte> data)
			{
				// The pool can hand back more memory than data.Length, and Data slices it back
				// down.
				var owner = MemoryPool<byte>.Shared.Rent(data.Length);
				data.CopyTo(owner.Memory.Span);
				return new CanPortDataBuffer(owner, data.Length);
			}
		}
	}
}
