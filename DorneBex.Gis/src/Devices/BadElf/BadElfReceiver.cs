/*
 * Detects and configures a Bad Elf receiver on top of the NMEA receiver base. Detection starts by
 * checking the device hint: on a match it sends the $PBEJS session command, and otherwise it
 * signals a response at once so detection ends without waiting for data. Detection succeeds only
 * when both the hint matched and the base class's NMEA detection succeeded, and the first success
 * registers receiver configurations with the NTRIP controller. The active correction source is
 * derived from the current fix quality, and each fix-quality change is re-raised as
 * ActiveCorrectionSourceChanged.
 */
using DorneBex;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Positioning;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.BadElf;

/// <summary>
/// A Bad Elf GNSS receiver, detected via the device hint confirmed by NMEA data,
/// and configured with the $PBEJS session command.
/// </summary>
[Injectable( InjectAs.Transient )]
public class BadElfReceiver : NmeaGnssReceiver, ICorrectedReceiver
{
	private readonly IAppIdentity _appIdentity;
	/// <summary>
	/// Keeps NtripController registration to once per instance, even if detection succeeds again
	/// later.
	/// </summary>
	private bool _configurationsRegistered;
	/// <summary>
	/// Written in OnDetectionStart and read in OnDetectionCompleted, so each detection run
	/// overwrites the previous run's result.
	/// </summary>
	private bool _hintMatchesBadElf;

	/// <inheritdoc/>
	public BadElfReceiver(
		ILoggerFactory loggerFactory,
		IAppIdentity appIdentity,
		ISocketProvider socketProvider) : base( loggerFactory, null, socketProvider )
	{
		_appIdentity = appIdentity ?? throw new ArgumentNullException(nameof( appIdentity ));
		// The active correction source is computed from FixQuality, so a fix-quality change is the
		// only signal that it may have changed.
		GnssFixQualityChanged += OnGnssFixQualityChanged;
	}

	/// <inheritdoc/>
	protected BadElfReceiver(
		ILoggerFactory loggerFactory,
		IAppIdentity appIdentity,
		INmeaProcessor nmeaProcessor,
		ISocketProvider socketProvider
		) : base( loggerFactory, nmeaProcessor, socketProvider )
	{
		_appIdentity = appIdentity ?? throw new ArgumentNullException(nameof( appIdentity ));
		GnssFixQualityChanged += OnGnssFixQualityChanged;
	}

	/// <inheritdoc/>
	public override string ReceiverName => _receiverName;

	#region ICorrectedReceiver

	/// <inheritdoc/>
	public CorrectionSourceType ActiveCorrectionSource => GetActiveCorrectionSource();

	/// <inheritdoc/>
	public CorrectionOption PreferredCorrection => CorrectionOption.Unknown;

	/// <inheritdoc/>
	public CorrectionSourceType RequestedCorrectionSource => CorrectionSourceType.ALL;

	/// <inheritdoc/>
	public event EventHandler? ActiveCorrectionSourceChanged;

	/// <inheritdoc/>
	public event EventHandler? PreferredCorrectionChanged;

	/// <inheritdoc/>
	public event EventHandler? RequestedCorrectionSourceChanged;

	/// <summary>
	/// DGPS is reported as SBAS, both RTK and RTK float as RTCM3, and any other fix quality as
	/// None.
	/// </summary>
	CorrectionSourceType GetActiveCorrectionSource()
		=> FixQuality switch
		{
			FixQuality.DGPS => CorrectionSourceType.SBAS,
			FixQuality.RTK or FixQuality.RTKFloat => CorrectionSourceType.RTCM3,
			_ => CorrectionSourceType.None,
		};

	void OnGnssFixQualityChanged( object? sender, GnssFixQualityChangedEventArgs e )
		=> ActiveCorrectionSourceChanged?.Invoke( this, EventArgs.Empty );

	void RaisePreferredCorrectionChanged()
		=> PreferredCorrectionChanged?.Invoke( this, EventArgs.Empty );

	void RaiseRequestedCorrectionSourceChanged()
		=> RequestedCorrectionSourceChanged?.Invoke( this, EventArgs.Empty );

	#endregion

	string _receiverName = "BadElf";

	/// <inheritdoc/>
	protected override async Task OnDetectionStart( IGnssDataProvider dataProvider )
	{
		// Check non-NMEA hint for Bad Elf branding.
		// If hint doesn't match Bad Elf, skip detection entirely.
		_hintMatchesBadElf = ReceiverDetectionHelper.IsBadElfGnss( DetectionHint );

		if (_hintMatchesBadElf)
		{
			Logger.LogInformation(
				"Device hint \"{Hint}\" matches Bad Elf. Sending $PBEJS and confirming with NMEA data...",
				DetectionHint
				);
			// Awaited inside detection start, so the command is sent before this method returns; a
			// three-second timeout is set in SendPbejsCommand.
			await SendPbejsCommand().ConfigureAwait( false );
		}
		else
		{
			Logger.LogDebug(
				"No Bad Elf hint match for \"{Hint}\". Skipping Bad Elf detection.",
				DetectionHint
				);
			// Signal detection complete immediately so parent can report failure quickly.
			SignalDetectionResponseReceived();
		}
	}

	/// <inheritdoc/>
	protected override async Task<bool> OnDetectionCompleted()
	{
		// NMEA detection (from base class) is the source of truth.
		// Only succeed if BOTH hint matches AND NMEA detection succeeded.
		bool detected = _hintMatchesBadElf && DetectionSuccessful;

		// `&&` makes a missing hint match fail detection even when the NMEA data looked valid.
		Logger.LogTrace(
			"OnDetectionCompleted: HintMatch={HintMatch}, DetectionSuccessful={DetectionSuccessful}, detected={Detected}",
			_hintMatchesBadElf,
			DetectionSuccessful,
			detected
			);

		// Registration happens only after a confirmed detection, never on hint match alone.
		if (detected && !_configurationsRegistered)
		{
			RegisterConfigurations();
		}

		return detected;
	}

	/// <inheritdoc/>
	protected override void OnDataProviderChanged( IGnssDataProvider? previous, IGnssDataProvider? value )
	{
		base.OnDataProviderChanged( previous, value );
		// Keeps the NTRIP controller on the same provider as the receiver, including passing null
		// when the provider is cleared.
		NtripController.UpdateDataProvider( value );
	}

	/// <inheritdoc/>
	protected override bool OnPreviewDataReceived( GnssDataReceivedEventArgs e )
	{
		Logger.LogDebug( "{ReceiverName} data received ({Length} bytes)", _receiverName, e.Data.Length );
		// Outside detection this returns false without calling the base; `&&` skips base
		// processing in that case.
		return IsDetecting && base.OnPreviewDataReceived( e );
	}

	void RegisterConfigurations()
	{
		NtripController.RegisterReceiverConfigurations( this );
		// Set only after the call returns, so if registration throws, the next successful
		// detection tries again.
		_configurationsRegistered = true;
	}

	/// <summary>
	/// Sends the $PBEJS session configuration command.
	/// </summary>
	async Task SendPbejsCommand()
	{
		Logger.LogDebug( "Sending $PBEJS session config to {ReceiverName}...", _receiverName );

		var pbejsCommand = new BadElfPbejsCommand(
			LoggerFactory,
			_appIdentity.AppName,
			_appIdentity.AppBundleId,
			_appIdentity.AppVersion
			);
		// Three seconds for the $PBEJS command.
		pbejsCommand.Timeout = TimeSpan.FromSeconds( 3 );

		await SendCommand( pbejsCommand ).ConfigureAwait( false );
		Logger.LogInformation( "{ReceiverName} $PBEJS session config sent.", _receiverName );
	}
}
