using DorneBex.Gis.Devices;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Devices.Hemisphere;
using DorneBex.Gis.Ntrip;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using DorneBex.Gis.Properties;

namespace DorneBex.Gis.Ntrip
{
    /// <summary>
    /// Configuration page that starts and stops the NTRIP correction feed and routes incoming
    /// corrections to the data line and/or direct IP output.
    /// </summary>
    public class NtripStartConfig : ReceiverConfiguration, INtripConfiguration
    {
        #region variables and readonly properties
        private readonly NtripController _controller;
        private readonly NtripConfiguration _ntripConfig;
        private readonly ILogger<NtripStartConfig> _logger;
        private readonly NtripUseTlsConfiguration _tlsConfig;
        private readonly NtripProxyServerConfiguration _proxyConfig;
        private readonly RtkProtocolConfiguration _rtkProtocolConfig;
        private readonly DirectIpConfiguration _directIpConfig;
        private EventHandler<RtcmDataAvailableEventArgs>? _rtcmDataLineHandler;
        private EventHandler<RtcmDataAvailableEventArgs>? _rtcmDirectIpHandler;
        #endregion

        #region events

        /// <summary>
        /// Fires when the start button is clicked. 
        /// </summary>
        public event EventHandler<AsyncHandledEventArgs>? PreviewButtonClick;
        #endregion

        #region properties
        public DisplayTextConfigurationParameter EnabledAdvancedOptionsParameter { get; }

        /// <summary>
        /// Gets the start button configuration parameter.
        /// </summary>
        public ButtonConfigurationParameter StartButtonParameter { get; }
        #endregion

        public NtripStartConfig(
            NtripController controller,
            NtripConfiguration ntripConfig,
            NtripUseTlsConfiguration tlsConfig,
            NtripProxyServerConfiguration proxyConfig,
            RtkProtocolConfiguration rtkProtocolConfig,
            DirectIpConfiguration directIpConfig,
            ILogger<NtripStartConfig> logger)
            : base(RECEIVER_MENU)
        {
            // Controller, NTRIP configuration and logger are required; the TLS, proxy, protocol
            // and direct IP configurations are stored without a null check and are dereferenced
            // later.
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
            _ntripConfig = ntripConfig ?? throw new ArgumentNullException(nameof(ntripConfig));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _tlsConfig = tlsConfig;
            _proxyConfig = proxyConfig;
            _rtkProtocolConfig = rtkProtocolConfig;
            _directIpConfig = directIpConfig;

            DisplayName = Resources.NTRIPConnection;

            StartButtonParameter = new ButtonConfigurationParameter(Resources.StartNtripRtk, ButtonConfigurationParameter.New(ToggleNtrip, Resources.Start), true);
            Parameters.Add(StartButtonParameter);

            EnabledAdvancedOptionsParameter = new DisplayTextConfigurationParameter("Advanced");

            // Both events update the button, so its label follows the controller state whether the
            // feed stops from the user or from the stream.
            _controller.Disconnected += OnNtripControllerDisconnected;
            _controller.StateChanged += OnNtripStateChanged;
        }

        #region methods
        
        public override async Task Refresh(IGnssReceiver receiver)
        {
            // TLS and proxy are refreshed first so the summary below reads their current values.
            await _tlsConfig.Refresh(receiver);
            await _proxyConfig.Refresh(receiver);
            
            var tlsEnabled = _tlsConfig.UseTlsSslParameter.IsChecked;
            // A proxy counts as enabled only when credentials are present.
            var proxyEnabled = _proxyConfig.GetProxyCredentials() != null;

            // With neither option active the advanced summary is hidden and its old text is left
            // unchanged.
            if (!tlsEnabled && !proxyEnabled)
            {
                EnabledAdvancedOptionsParameter.IsVisible = false;
                return;
            }
            
            EnabledAdvancedOptionsParameter.IsVisible = true;
            var text = "";
            
            if (tlsEnabled)
            {
                // The trailing space separates the two messages; Trim removes it when only TLS is
                // enabled.
                text += Resources.Configuration_NtripTlsEnabledMessage + " ";
            }

            if (proxyEnabled)
            {
                text += Resources.Configuration_NtripProxyServerEnabledMessage;
            }
            
            EnabledAdvancedOptionsParameter.DisplayText = text.Trim();
        }

        /// <summary>
        /// Performs user interaction with the receiver to initialize a new NTRIP connection.
        /// </summary>
        /// <returns>The task.</returns>
        public async Task ToggleNtrip(IGnssReceiver receiver)
        {
            // Any state other than Disconnected, including Connecting, makes this call a stop
            // instead of a start.
            if (_controller.State != NtripState.Disconnected)
            {
                // Close and reset state
                _controller.Close();

                // Handlers are removed before being cleared so a later start cannot attach a
                // second copy and write each block twice.
                _controller.RtcmDataReceived -= _rtcmDataLineHandler;
                _controller.RtcmDataReceived -= _rtcmDirectIpHandler;
                _rtcmDataLineHandler = null;
                _rtcmDirectIpHandler = null;

                if (_ntripConfig.BackingIConfigService is DirectIpConfiguration)
                {
                    _directIpConfig.Close();
                }

                return;
            }

            #region Set up event handler Data Line
            // RTK Protocol view must be set to data line!
            if (_rtkProtocolConfig.BackingProtocol is DataLine)
            {
                _rtcmDataLineHandler = (_, outEventArgs) =>
                    {
                        _rtkProtocolConfig.Write(outEventArgs.Data);
                    };
                _controller.RtcmDataReceived += _rtcmDataLineHandler;
            }
            #endregion
            #region set up event handler Direct IP

            if (_ntripConfig.BackingIConfigService is DirectIpConfiguration)
            {
                _rtcmDirectIpHandler = (_, outEventArgs) =>
                {
                    _directIpConfig.Write(outEventArgs.Data);
                };

                _controller.RtcmDataReceived += _rtcmDirectIpHandler;
            }
            #endregion
            #region Preview button interaction
            var eventArgs = new AsyncHandledEventArgs();
            PreviewButtonClick?.Invoke(this, eventArgs);

            // The handlers are already attached when the user backs out here, and they stay
            // attached until the next stop.
            var backPressed = await eventArgs.GetMergeDeferralsAsTask();
            if (backPressed)
            {
                return;
            }
            #endregion

            // Only an NtripConfiguration backing service can open a caster connection; any other
            // type is logged and nothing is opened.
            if (_ntripConfig?.BackingIConfigService is not NtripConfiguration service)
            {
                _logger.LogError("Invalid service type: {TYPE}", _ntripConfig?.BackingIConfigService?.GetType());
                return;
            }
            await _controller.OpenAsync(service);
        }
        #endregion

        #region privates
        private void InvalidateButton()
        {
            // Connecting counts as checked, so the button offers Stop while the connection is
            // still being set up.
            StartButtonParameter.IsChecked = _controller.State == NtripState.CorrectionsApplied || _controller.State == NtripState.Connecting;
            StartButtonParameter.Label = StartButtonParameter.IsChecked ? Resources.StopNtripRtk : Resources.StartNtripRtk;
        }

        private void OnNtripControllerDisconnected(object? sender, NtripStreamDisconnectedEventArgs ntripStreamDisconnectedEventArgs)
        {
            InvalidateButton();
        }

        private void OnNtripStateChanged(object? sender, EventArgs e)
        {
            InvalidateButton();
        }
        #endregion

    }
}
