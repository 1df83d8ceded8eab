/*
 * Builds the NTRIP connection page for a receiver: one start/stop button that opens or closes a
 * connection through the controller passed in, and a text line that says whether TLS or a proxy is
 * on. Refresh reloads the TLS and proxy pages before it reads their values. A button press that is
 * not a stop raises PreviewButtonClick, then uses the selected RTK protocol to choose between the
 * Direct IP settings and the caster settings, and calls the controller's Connect. The controller's
 * Disconnected and StateChanged events feed back into the button's checked state and label, so the
 * button follows the connection and not its own clicks.
 */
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
    public class NtripStartConfig : ReceiverConfiguration, INtripConfiguration
    {
        #region variables and readonly properties
        /// <summary>
        /// Its State decides whether a click connects or disconnects, and its events keep the
        /// button in step with the connection.
        /// </summary>
        private readonly NtripController _controller;
        private readonly NtripConfiguration _ntripConfig;
        private readonly ILogger<NtripStartConfig> _logger;
        private readonly NtripUseTlsConfiguration _tlsConfig;
        private readonly NtripProxyServerConfiguration _proxyConfig;
        private readonly RtkProtocolConfiguration _rtkProtocolConfig;
        private readonly DirectIpConfiguration _directIpConfig;
        #endregion

        #region events

        /// <summary>
        /// Fires when the start button is clicked. 
        /// </summary>
        public event EventHandler<AsyncHandledEventArgs>? PreviewButtonClick;
        #endregion

        #region properties
        /// <summary>
        /// Text line that is visible only while TLS or a proxy is on; Refresh sets both its
        /// visibility and its text.
        /// </summary>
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
            : base((int)NtripConfigurationKeys.NtripStartKey)
        {
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
            _ntripConfig = ntripConfig ?? throw new ArgumentNullException(nameof(ntripConfig));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _tlsConfig = tlsConfig;
            _proxyConfig = proxyConfig;
            _rtkProtocolConfig = rtkProtocolConfig;
            _directIpConfig = directIpConfig;

            DisplayName = Resources.NTRIPConnection;

            // The button's action is ToggleNtrip, so the same button both starts and stops;
            // InvalidateButton swaps its label later.
            StartButtonParameter = new ButtonConfigurationParameter(Resources.StartNtripRtk, ButtonConfigurationParameter.New(ToggleNtrip, Resources.Start), true);
            Parameters.Add(StartButtonParameter);

            EnabledAdvancedOptionsParameter = new DisplayTextConfigurationParameter("Advanced");

            // These handlers only recompute the button, so it reflects connections started or
            // ended anywhere through this controller.
            _controller.Disconnected += OnNtripControllerDisconnected;
            _controller.StateChanged += OnNtripStateChanged;
        }

        #region methods
        
        /// <summary>
        /// The two dependent pages are refreshed first because their checkbox and credentials are
        /// read right after.
        /// </summary>
        public override async Task Refresh(IGnssReceiver receiver)
        {
            await _tlsConfig.Refresh(receiver);
            await _proxyConfig.Refresh(receiver);
            
            var tlsEnabled = _tlsConfig.UseTlsSslParameter.IsChecked;
            // The proxy counts as enabled whenever credentials come back non-null.
            var proxyEnabled = _proxyConfig.GetProxyCredentials() != null;

            // With neither option on, the line is hidden and its old text is left as it was.
            if (!tlsEnabled && !proxyEnabled)
            {
                EnabledAdvancedOptionsParameter.IsVisible = false;
                return;
            }
            
            EnabledAdvancedOptionsParameter.IsVisible = true;
            // Example: with both options on, the text is the TLS message, a space, then the proxy
            // message; with TLS alone, the trailing space is removed by the Trim at the end.
            var text = "";
            
            if (tlsEnabled)
            {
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
            // Any state other than Disconnected, including Connecting, counts as running, so a
            // click then stops the connection instead of starting a second one.
            if (_controller.State != NtripState.Disconnected)
            {
                // Close and reset state
                _controller.Disconnect();
                return;
            }

            // The controller itself writes the corrections it receives to the receiver's data
            // provider, for NTRIP and Direct IP alike.
            #region Preview button interaction
            var eventArgs = new AsyncHandledEventArgs();
            // Subscribers may set Handled to cancel the start; Handled is read after this awaited
            // call returns.
            await PreviewButtonClick.InvokeAsync(this, eventArgs);

            var backPressed = eventArgs.Handled;
            if (backPressed)
            {
                return;
            }
            #endregion

            // Both advanced options are read at click time, so changes made since the last Refresh
            // still apply.
            var useTlsSsl = _tlsConfig.UseTlsSslParameter.IsChecked;
            var proxyCredentials = _proxyConfig.GetProxyCredentials();

            // The RTK protocol selection decides between a Direct IP stream and a caster mount
            // point.
            if (_rtkProtocolConfig.Parameter.SelectedRtkProtocol is RtkProtocol.DirectIp)
            {
                // int.Parse throws on a non-numeric port, and ToggleNtrip ends with that
                // exception. Direct IP sends no mount point, no authentication and no GGA.
                await _controller.Connect(_directIpConfig.HostNameParameter.Value, int.Parse(_directIpConfig.PortParameter.Value),
                    string.Empty, NTripAuthenticationType.None, null, false, useTlsSsl, proxyCredentials, useDirectIp: true);
                return;
            }

            // Basic is chosen when either field has non-blank text; for example, a username with
            // an empty password still gives Basic.
            var authenticationType = string.IsNullOrWhiteSpace(_ntripConfig.UsernameParameter.Value) && string.IsNullOrWhiteSpace(_ntripConfig.PasswordParameter.Value)
                ? NTripAuthenticationType.None
                : NTripAuthenticationType.Basic;
            // Null fields become empty strings, so the credential object can always be built.
            var credentials = new System.Net.NetworkCredential(_ntripConfig.UsernameParameter.Value ?? string.Empty, _ntripConfig.PasswordParameter.Value ?? string.Empty);
            // The caster path takes host, port and mount point from the NTRIP page, and sends GGA
            // only when that checkbox is ticked.
            await _controller.Connect(_ntripConfig.HostName, _ntripConfig.Port, _ntripConfig.SelectedMountPoint, authenticationType,
                credentials, _ntripConfig.SendGgaParameter.IsChecked, useTlsSsl, proxyCredentials, useDirectIp: false);
        }
        #endregion

        #region privates
        private void InvalidateButton()
        {
            // The button is checked for CorrectionsApplied or Connecting; every other state shows
            // the start label.
            StartButtonParameter.IsChecked = _controller.State == NtripState.CorrectionsApplied || _controller.State == NtripState.Connecting;
            StartButtonParameter.Label = StartButtonParameter.IsChecked ? Resources.StopNtripRtk : Resources.StartNtripRtk;
        }

        /// <summary>
        /// Both controller events lead to the same recompute; the event data is not used.
        /// </summary>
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
