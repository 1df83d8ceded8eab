using DorneBex.Gis.Positioning;
using System;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices;

/// <summary>
/// A geolocation session with ongoing position capture that can be disposed of <br /> to automatically shut down the capture.
/// </summary>
public interface IGeoLocationSession : IDisposable
{
	/// <summary>
	/// The change notifications for captured positions, using the .NET <see cref="System.IObservable{T}"/> interface.
	/// </summary>
	/// <seealso href="https://docs.microsoft.com/en-us/dotnet/api/system.iobservable-1?view=net-6.0"/>
	IObservable<GnssPosition> PositionCaptured { get; }
}

/// <summary>
/// Starts sessions; dispose the returned session to stop its capture.
/// </summary>
public interface IGeoLocationSessionProvider
{
	/// <summary>
	/// Session intended for point capture.
	/// </summary>
	Task<IGeoLocationSession> StartCaptureSession();

	/// <summary>
	/// Session intended for navigation.
	/// </summary>
	Task<IGeoLocationSession> StartNavigationSession();
}
