using System;
using System.Linq;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Nmea;
using DorneBex.Gis.Positioning;

namespace DorneBex.Gis.Devices;


/// <summary>
/// A receiver that reports differential correction state in addition to position.
/// </summary>
public interface ICorrectedReceiver : IGnssDevice, IGnssPositionProcessor
{
	#region Properties

	/// <summary>
	/// The source of differential correction actually in use on GNSS receiver system.
	/// </summary>
	CorrectionSourceType ActiveCorrectionSource { get; }

	/// <summary>
	/// The device's preferred source of differential correction.
	/// </summary>
	CorrectionOption PreferredCorrection { get; }

	/// <summary>
	/// The source of differential correction requested by the device.
	/// This may differ from the device's preferred correction if the
	/// preferred correction is not available and the device offers a
	/// fallback correction source.
	/// </summary>
	CorrectionSourceType RequestedCorrectionSource { get; }

	#endregion

	#region Events

	/// <summary>
	/// Raised when ActiveCorrectionSource changes.
	/// </summary>
	event EventHandler? ActiveCorrectionSourceChanged;

	/// <summary>
	/// Raised when PreferredCorrection changes.
	/// </summary>
	event EventHandler? PreferredCorrectionChanged;

	/// <summary>
	/// Raised when RequestedCorrectionSource changes.
	/// </summary>
	event EventHandler? RequestedCorrectionSourceChanged;

	#endregion
}
