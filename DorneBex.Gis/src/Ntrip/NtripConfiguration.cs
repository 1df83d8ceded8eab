/*
 * Edits and stores the settings for an NTRIP caster connection: caster address, port, credentials,
 * a send-GGA flag and a mount point chosen from a list. The download button first raises
 * PreviewButtonClick. Unless a handler marks it handled, it fetches the caster's source table with
 * the TLS and proxy settings, polls it against a 20 second limit and fills the mount point list.
 * OnPersistData and OnRefresh both remember the store they were given, so a later download can
 * save a cleared mount point. Save only checks that the caster name turns into a four-byte
 * address. The static validators are also used by DirectIpConfiguration.
 */
using DorneBex.Core.IO;
using DorneBex.Gis.Devices;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DorneBex.Gis.Ntrip
{
    public class NtripConfiguration : ReceiverConfiguration, IPersistableConfiguration, INtripConfiguration
    {
        /// <summary>
        /// The TLS and proxy configurations are kept and read only when a download runs, so their
        /// current values at click time apply.
        /// </summary>
        public NtripConfiguration(NtripUseTlsConfiguration tlsConfiguration, NtripProxyServerConfiguration proxyConfiguration, ISocketProvider socketProvider, ILoggerFactory loggerFactory)
           : base(int.MinValue + 1)
        {
            _tlsConfiguration = tlsConfiguration;
            _proxyConfiguration = proxyConfiguration;
            _socketProvider = socketProvider;
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<NtripConfiguration>();
            
            DisplayName = Resources.NTRIPConfiguration;

            CasterParameter = new StringConfigurationParameter(
                Resources.CasterAddress,
                delegate (string arg) { return string.IsNullOrEmpty(arg) || ValidateCasterAddress(arg); },
                true)
            { 
                InputScope = InputScope.Url
            };

            PortParameter = new StringConfigurationParameter(
                Resources.Port, 
                delegate (string arg) { return string.IsNullOrEmpty(arg) || ValidateIntValue(arg); },
                false)
            { 
                InputScope = InputScope.NumberPad
            };
            
            UsernameParameter = new StringConfigurationParameter(Resources.UsernameCap, null, true) { Value = String.Empty };
            PasswordParameter = new StringConfigurationParameter(Resources.PasswordCap, null, true) { Value = String.Empty, InputScope = InputScope.Password };
            // The GGA box starts checked, which matches OnRefresh treating a missing setting as
            // checked.
            SendGgaParameter = new CheckboxConfigurationParameter(Resources.SendGGAToCaster, false, "ON", "OFF", null) { IsChecked = true };

            DownloadMountPointsButton = new ButtonConfigurationParameter(
                Resources.DownloadMountPoints,
                ButtonConfigurationParameter.New(OnDownloadClicked, Resources.Download)
            );

            // The mount point list starts empty and is filled only by a successful download.
            MountPointParameter = new ComboBoxConfigurationParameter(Resources.MountPoint, new List<String>(), ValidateMountPoint, true);
            
            Parameters.Add(CasterParameter);
            Parameters.Add(PortParameter);
            Parameters.Add(UsernameParameter);
            Parameters.Add(PasswordParameter);
            Parameters.Add(SendGgaParameter);
            Parameters.Add(DownloadMountPointsButton);
            Parameters.Add(MountPointParameter);
        }

        /// <summary>
        /// This is fired when the download button is clicked, before the mount points are downloaded. The sender is the Config object.
        /// A handler can set the "Handled" member to true to prevent the standard download logic from running.
        /// </summary>
        public event EventHandler<AsyncHandledEventArgs> PreviewButtonClick;

        public StringConfigurationParameter CasterParameter { get; }
        
        public const string CasterIpSetting = "ntrip_caster";
        public ButtonConfigurationParameter DownloadMountPointsButton { get; }
        /// <summary>
        /// Recomputed on every read, so it may do a name lookup through the socket provider each
        /// time and can throw.
        /// </summary>
        public byte[] HostAddress => TryGetHostAddress(HostName);

        public string HostName => RemoveUriScheme(CasterParameter.Value?.Trim());

        /// <summary>
        /// Unlike DirectIpConfiguration, this also needs a non-empty mount point that passes
        /// ValidateMountPoint.
        /// </summary>
        public bool IsValid => !String.IsNullOrEmpty(CasterParameter.Value) && CasterParameter.Validate() && !String.IsNullOrEmpty(PortParameter.Value) && PortParameter.Validate() && !string.IsNullOrEmpty(MountPointParameter.Value) && MountPointParameter.Validate();

        public ComboBoxConfigurationParameter MountPointParameter { get; }
        public const int MountPointDownloadTimeoutMs = 20000;
        public const string MountPointSetting = "ntrip_mountpoint";
        public StringConfigurationParameter PasswordParameter { get; }
        
        public const string PasswordSetting = "ntrip_password";
        /// <summary>
        /// int.Parse throws on a null, empty or non-numeric port, which is why OnDownloadClicked
        /// checks for empty first.
        /// </summary>
        public int Port => int.Parse(PortParameter.Value);
        public StringConfigurationParameter PortParameter { get; }
        public const string PortSetting = "ntrip_port";
        public string SelectedMountPoint => MountPointParameter.Value;
        public CheckboxConfigurationParameter SendGgaParameter { get; }
        public const string SendGgaSetting = "ntrip_gga";
        public StringConfigurationParameter UsernameParameter { get; }
        public const string UsernameSetting = "ntrip_username";

        private readonly NtripProxyServerConfiguration _proxyConfiguration;
        private readonly ISocketProvider _socketProvider;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger<NtripConfiguration> _logger;
        private readonly NtripUseTlsConfiguration _tlsConfiguration;
        /// <summary>
        /// Set by OnPersistData and OnRefresh. It stays null until one of them runs, and in that
        /// case a cleared mount point is not saved.
        /// </summary>
        private ISettingStore _lastUsedSettingStore;

        /// <summary>
        /// Runs as the download button's action. Preview handlers run before any validation, so a
        /// handler that sets Handled skips both the input checks and the fetch.
        /// </summary>
        private async Task OnDownloadClicked(IGnssReceiver receiver)
        {
            var eventArgs = new AsyncHandledEventArgs();
            await PreviewButtonClick.InvokeAsync(this, eventArgs);
            if (eventArgs.Handled)
            {
                _logger.LogDebug("Download mount points aborted, the PreviewButtonClick event was handled.");
                return;
            }

            if (string.IsNullOrEmpty(CasterParameter.Value)) throw new InvalidOperationException("Invalid caster address.");
            if (string.IsNullOrEmpty(PortParameter.Value)) throw new InvalidOperationException("Invalid port.");

            _logger.LogInformation("Downloading mount points from {0}:{1}", HostName, Port);

            var stopwatch = Stopwatch.StartNew();
            // The fetch is started once and polled every 250 ms rather than awaited directly, so
            // the elapsed time can be checked. The TimeoutException can come up to about one delay
            // after the 20000 ms limit.
            var downloadTask = NtripSourceTable.Fetch(HostName, Port, _socketProvider, _loggerFactory.CreateLogger<NtripSourceTable>(), _tlsConfiguration.UseTlsSslParameter.IsChecked, _proxyConfiguration.GetProxyCredentials());

            while (!downloadTask.IsCompleted)
            {
                if (stopwatch.ElapsedMilliseconds > MountPointDownloadTimeoutMs)
                {
                    _logger.LogError("Fetch mount points is taking longer than expected");
                    throw new TimeoutException("Timeout downloading mount points");
                }
                await Task.Delay(250);
            }

            // Awaiting the finished task passes on any exception thrown by the fetch.
            var caster = await downloadTask;
            // A null result changes nothing; the list and the selection stay as they were.
            if (caster != null)
            {
                stopwatch.Stop();
                var selectablePoints = new List<String>();
                foreach (NtripStreamDescriptor stream in caster.Streams)
                {
                    selectablePoints.Add(stream.MountPoint);
                }

                // An empty source table leaves the previous selectable items in place.
                if (selectablePoints.Count > 0)
                {
                    _logger.LogInformation("Downloaded {0} mount points from {1} in {2} ms", selectablePoints.Count, HostName, stopwatch.ElapsedMilliseconds);
                    MountPointParameter.UpdateSelectableItems(selectablePoints);
                    // If the current selection is not among the new mount points, it is cleared
                    // and saved right away so a later OnRefresh does not restore the old one.
                    if (caster.Streams.All(stream => stream.MountPoint != SelectedMountPoint))
                    {
                        MountPointParameter.Value = string.Empty;
                        _lastUsedSettingStore?.Save(MountPointSetting, MountPointParameter.Value);
                    }
                }
            }
        }

        /// <summary>
        /// GGA is saved through the bool overload, while the other values are saved as strings.
        /// </summary>
        public void OnPersistData(ISettingStore settingStorage)
        {
            _lastUsedSettingStore = settingStorage;
            settingStorage.Save(CasterIpSetting, CasterParameter.Value);
            settingStorage.Save(PortSetting, PortParameter.Value);
            settingStorage.Save(UsernameSetting, UsernameParameter.Value);
            settingStorage.Save(PasswordSetting, PasswordParameter.Value);
            settingStorage.Save(SendGgaSetting, SendGgaParameter.IsChecked);

            settingStorage.Save(MountPointSetting, SelectedMountPoint);
        }

        public void OnRefresh(ISettingStore settingStore)
        {
            _lastUsedSettingStore = settingStore;
            CasterParameter.Value = settingStore.Get(CasterIpSetting);
            PortParameter.Value = settingStore.Get(PortSetting);
            UsernameParameter.Value = settingStore.Get(UsernameSetting) ?? string.Empty;
            PasswordParameter.Value = settingStore.Get(PasswordSetting) ?? string.Empty;

            var sendGGA = settingStore.Get(SendGgaSetting);
            // A missing setting or the exact string "true" gives checked; the comparison is
            // case-sensitive, and any other value gives unchecked.
            if (sendGGA?.Equals("true") ?? true)
                SendGgaParameter.IsChecked = true;
            else
                SendGgaParameter.IsChecked = false;

            MountPointParameter.Value = settingStore.Get(MountPointSetting);
        }

        /// <summary>
        /// Accepts any value int.TryParse accepts, such as "0" or "-1"; no port range is checked.
        /// </summary>
        public static bool ValidateIntValue(string arg)
        {
            if (!int.TryParse(arg, out int _))
            {
                return false;
            }
            return true;
        }

        public static bool ValidateIPAddress(string arg)
        {
            if (String.IsNullOrWhiteSpace(arg))
            {
                return false;
            }

            if (!arg.Contains("."))
            {
                return false;
            }

            var ipparts = arg.Trim().Split('.');

            if (ipparts.Length != 4)
            {
                return false;
            }

            foreach(var part in ipparts)
            {
                if (!byte.TryParse(part, out _))
                {
                    return false;
                }
            }
            
            return true;
        }

        public static bool ValidateNotEmpty(string arg)
        {
            if (String.IsNullOrEmpty(arg))
            {
                return false;
            }
            
            return true;
        }

        private static string RemoveUriScheme(string uri)
        {
            if (String.IsNullOrWhiteSpace(uri))
            {
                return uri;
            }

            if (uri.StartsWith("http") && uri.Contains("//"))
            {
                return uri.Remove(0, uri.Split('/')[0].Length + 2);
            }

            return uri;
        }

        public override Task Refresh(IGnssReceiver receiver)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// An empty host name is skipped without any check. Lookup failures and results that are
        /// not four bytes are both reported as ConfigurationWarningException, so a name that
        /// resolves only to a 16-byte address is rejected.
        /// </summary>
        public override Task Save(IGnssReceiver receiver)
        {
            if(string.IsNullOrEmpty(HostName))
                return Task.CompletedTask;

            byte[] hostAddress;
            try
            {
                hostAddress = TryGetHostAddress(HostName);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw new ConfigurationWarningException("Caster Address does not resolve to an IP address. This may be due to a poor internet connection or invalid caster address: " + ex.Message,
                    "Invalid Caster Address");
            }

            if (hostAddress == null || hostAddress.Length != 4)
            {
                throw new ConfigurationWarningException("Caster Address does not resolve to an IP address. This may be due to a poor internet connection or invalid caster address.",
                    "Invalid Caster Address");
            }

            return Task.CompletedTask;
        }

        private byte[] TryGetHostAddress(string casterAddress)
        {
            if (casterAddress == null)
            {
                throw new InvalidOperationException("Caster Address must be set to determine IP");
            }

            foreach (var character in casterAddress)
            {
                if (!Char.IsNumber(character) && character != '.')
                {
                    return _socketProvider.GetHostAddress(casterAddress);
                }
            }

            return casterAddress.Split('.').Select(byte.Parse).ToArray();
        }

        public static bool ValidateCasterAddress(string arg)
        {
            if (String.IsNullOrWhiteSpace(arg))
            {
                return false;
            }

            var part = arg.Trim();
            
            if (!part.Contains("."))
            {
                return false;
            }

            var dotIndex = part.IndexOf('.');
            if (dotIndex == 0 || dotIndex == part.Length - 1 || dotIndex == part.Length - 2)
            {
                return false;
            }

            if (part.StartsWith("http") && !part.StartsWith("http://") && !part.StartsWith("https://"))
            {
                return false;
            }

            part = RemoveUriScheme(part);

            if (Regex.IsMatch(part.Replace(".", ""), "^[0-9]*$"))
            {
                if (!Regex.IsMatch(part, @"^((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$"))
                {
                    return false;
                }
            }

            if (!Uri.IsWellFormedUriString(part, UriKind.RelativeOrAbsolute))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Null is rejected only once the list has items, and an empty string always passes;
        /// IsValid supplies the non-empty check.
        /// </summary>
        private bool ValidateMountPoint(string arg)
        {
            if(MountPointParameter.SelectableItems?.Count > 0 && arg == null)
            {
                return false;
            }

            return true;
        }
    }
}
