/*
 * Carries one chunk of received GNSS bytes from a pooled buffer to event handlers, and counts
 * references so that the buffer is released only after every holder has finished. Create makes the
 * owning instance and Borrow makes extra instances over the same InnerArgs. Each instance holds
 * one dependent reference, and the buffer is disposed once the owning instance and all borrowed
 * ones have been disposed.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Text;

namespace DorneBex.Gis.Devices
{
	public class GnssDataReceivedEventArgs : EventArgs, IDisposable
	{
		readonly IDisposable _borrowedDisposable;
		readonly InnerArgs _innerArgs;
		/// <summary>
		/// True only for the instance made by Create; disposing that instance also releases the
		/// primary reference.
		/// </summary>
		readonly bool _ownsArgs;
		private string? _nmea = null;

		#region Constructor

		GnssDataReceivedEventArgs(InnerArgs innerArgs, bool ownsArgs = false)
		{
			_innerArgs = innerArgs ?? throw new ArgumentNullException(nameof(innerArgs));
			_borrowedDisposable = _innerArgs.GetDisposable();
			_ownsArgs = ownsArgs;
		}

		#endregion

		public string? AsciiData
		{
			get
			{
				// The text is decoded once and then cached; empty data gives null.
				if (_nmea != null)
				{
					return _nmea;
				}
				if (!(Data.IsEmpty))
				{
					if (Data.Length > 0)
					{
						_nmea = Encoding.UTF8.GetString(Data.ToArray(), 0, Data.Length);
						return _nmea;
					}
				}
				return null;
			}
		}

		public Memory<byte> Data => _innerArgs.Data;

		/// <summary>
		/// Worked back from elapsed time: with a 50 ms offset and args created 200 ms ago, this
		/// gives now minus 250 ms. Borrowed instances share the stopwatch, so they report the same
		/// time.
		/// </summary>
		public DateTime ReceiveTime => DateTime.UtcNow.Subtract(ReceiveTimeElapsed);

		public TimeSpan ReceiveTimeElapsed => _innerArgs.ReceiveTimeElapsed;

		public void Dispose()
		{
			_borrowedDisposable.Dispose();
			if (_ownsArgs)
			{
				_innerArgs.Dispose();
			}
		}

		/// <summary>
		/// Create the specified data, length and receiveTimeOffset.
		/// </summary>
		/// <param name="memory">Memory.</param>
		/// <param name="length">Length.</param>
		/// <param name="receiveTimeOffset">Receive time offset.</param>
		public static GnssDataReceivedEventArgs Create(IMemoryOwner<byte> memory, int length, TimeSpan? receiveTimeOffset = null)
		{
			var innerArgs = new InnerArgs(memory, length, receiveTimeOffset);
			return new GnssDataReceivedEventArgs(innerArgs, true);
		}

		/// <summary>
		/// The caller must dispose the borrowed instance, or the buffer is never released.
		/// </summary>
		public GnssDataReceivedEventArgs Borrow()
		{
			return new GnssDataReceivedEventArgs(_innerArgs, false);
		}

		sealed class InnerArgs : IDisposable
		{
			readonly RefCountDisposable _disposable;
			readonly Memory<byte> _data;
			readonly Stopwatch _receiveStopwatch = Stopwatch.StartNew();
			readonly TimeSpan? _receiveTimeOffset;
			bool _disposed = false;

			public InnerArgs(IMemoryOwner<byte> data, int length, TimeSpan? receiveTimeOffset = null)
			{
				_data = data.Memory.Slice(0, length);
				_receiveTimeOffset = receiveTimeOffset;
				// The buffer is released only after the primary reference and every dependent
				// reference have been disposed; after that, reading Data or borrowing throws
				// ObjectDisposedException.
				_disposable = new RefCountDisposable(Disposable.Create(() =>
				{
					_disposed = true;
					data.Dispose();
				}));
			}

			public Memory<byte> Data
			{
				get
				{
					ThrowIfDisposed();
					return _data;
				}
			}

			public TimeSpan ReceiveTimeElapsed
			{
				get
				{
					if (_receiveTimeOffset.HasValue)
					{
						return _receiveStopwatch.Elapsed.Add(_receiveTimeOffset.Value);
					}
					return _receiveStopwatch.Elapsed;
				}
			}

			public void Dispose()
			{
				_disposable?.Dispose();
			}

			public IDisposable GetDisposable()
			{
				ThrowIfDisposed();
				return _disposable.GetDisposable();
			}

			void ThrowIfDisposed()
			{
				if (_disposed)
				{
					throw new ObjectDisposedException(nameof(GnssDataReceivedEventArgs), "The data has been disposed");
				}
			}
		}
	}
}
