/*
 * Builds and tears down the H2 grain gage plugin. CreatePlugin resolves services from the
 * container, creates and loads one device, and hooks its enabling, enabled, disabled and
 * settings-saved events. It then attaches calibration and CSV loggers and builds the settings,
 * diagnostics, quad-screen and harvest-setup providers around that same device. RegisterServices
 * hands the device and those providers to the host, so it depends on CreatePlugin having run
 * first. The event handlers keep the shared title bar postfix in step with the gage type and
 * emulator state, and turn on CAN logging when a can.log file exists. DestroyPlugin unhooks the
 * handlers and disposes the device along with most providers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ELBELIA.Alta;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.HSeriesGG.ChamberCalibration;
using ELBELIA.Devices.VCG;
using ELBELIA.Plugins;
using DorneBex.Mvvm;
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;

namespace ELBELIA.Devices.HSeriesGG
{
    public class H2GrainGageDeviceCreator: IPluginCreator, IPluginServiceConfigurer
    {
        /// <summary>
        /// Set while a delayed title-bar refresh is pending and cleared at the end of that task, so
        /// repeated enable and save events inside the delay window produce one refresh instead of
        /// several.
        /// </summary>
        private bool _invalidating;

        public H2CustomDiagnosticsProvider DiagnosticsProvider { get; private set; }
        public H2HarvestSetup HarvestSetup { get; private set; }

        public H2QuadScreenProvider QuadScreenProvider { get; private set; }
        public H2SettingsProvider SettingsProvider { get; private set; }

        public IViewFactory ViewFactory { get; private set; }
        public IViewModelLocator ViewModelLocator { get; private set; }

        protected PluginConfiguration Configuration { get; set; }
        protected H2GrainGage H2Device { get; set; }
        /// <summary>
        /// Backing cache for ConfigurationData, built on first read and reused afterwards.
        /// </summary>
        protected ImmutableDictionary<string, object> InternalConfigurationData { get; set; }
        protected ILogger Logger { get; set; }
        protected ILoggerFactory LoggerFactory { get; set; }
        protected ITimerProvider TimerProvider { get; private set; }

        /// <summary>
        /// The order of assignments matters: CreateDevice reads the Configuration, LoggerFactory
        /// and TimerProvider properties rather than its parameters, so all three must be set before
        /// it is awaited.
        /// </summary>
        public async Task<IEnableable> CreatePlugin(PluginConfiguration configuration, IServiceProvider serviceProvider)
        {
            Configuration = configuration;

            LoggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
            Logger = LoggerFactory.CreateLogger<H2GrainGageDeviceCreator>();

            ViewFactory = serviceProvider.GetRequiredService<IViewFactory>();
            ViewModelLocator = serviceProvider.GetRequiredService<IViewModelLocator>();

            var applicationSettingsProvider = serviceProvider.GetRequiredService<IApplicationSettingsProvider>();

            var dispatcher = serviceProvider.GetRequiredService<IAsyncDispatcher>();
            var mapFileAccess = serviceProvider.GetRequiredService<IMapStorageAccess>();

            var plotDataPersistenceService = serviceProvider.GetRequiredService<IPlotDataPersistenceNotifier>();
            TimerProvider = serviceProvider.GetRequiredService<ITimerProvider>();

            H2Device = await CreateDevice(configuration, serviceProvider);

            H2Device.DeviceImage = FindImage();

            H2Device.FieldLocationProvider = new WindowsFieldLocationProvider(
                                                                              serviceProvider.GetRequiredService<INavigatorActivator>(),
                                                                              serviceProvider.GetRequiredService<IMapProjectManager>()
                                                                             );
            // The handlers are attached only after Load returns, so events raised during Load do
            // not reach this creator.
            H2Device.Load();
            H2Device.Enabling += WhenDeviceIsEnabling;
            H2Device.Enabled += OnDeviceEnabled;
            H2Device.Disabled += OnDeviceDisabled;

            H2Device.SettingsSaved += OnSettingsSaved;

            // The chamber calibrator shares this plugin's dispatcher and logger factory and
            // receives the device it calibrates.
            H2Device.MoistureCurveConfigurable.Calibrator = new H2ChamberCalibration(
                                                                                    H2Device,
                                                                                    serviceProvider,
                                                                                    configuration,
                                                                                    dispatcher,
                                                                                    LoggerFactory);

            H2Device.DiagnosticLogger = new DiagnosticLogger("H2-Diagnostics.csv");
            H2Device.CalibrationLogger = new DiagnosticLogger("H2-Calibration.csv");

            // CreateSettingsProvider reads H2Device, so it has to run after the device has been
            // assigned.
            SettingsProvider = CreateSettingsProvider(configuration, serviceProvider);

            DiagnosticsProvider = new H2CustomDiagnosticsProvider(H2Device,
                                                                  applicationSettingsProvider,
                                                                  ViewFactory,
                                                                  ViewModelLocator,
                                                                  LoggerFactory);

            QuadScreenProvider = new H2QuadScreenProvider(H2Device,
                                                          mapFileAccess,
                                                          plotDataPersistenceService,
                                                          applicationSettingsProvider,
                                                          dispatcher,
                                                          LoggerFactory);

            HarvestSetup = new H2HarvestSetup(H2Device, serviceProvider, LoggerFactory.CreateLogger<H2HarvestSetup>());

            // The device is returned as IEnableable; when the host enables it,
            // WhenDeviceIsEnabling and then OnDeviceEnabled run.
            return H2Device;
        }

        /// <summary>
        /// Returns at once when no device exists, and H2Device is set to null at the end, so a
        /// second call does nothing.
        /// </summary>
        public Task DestroyPlugin()
        {
            if (H2Device == null)
            {
                return Task.CompletedTask;
            }

            DiagnosticsProvider = null;

            QuadScreenProvider?.Dispose();
            QuadScreenProvider = null;

            HarvestSetup?.Dispose();

            SettingsProvider?.Dispose();

            // Handlers are removed before Dispose so that no callback runs against a device this
            // creator is dropping.
            H2Device.Enabling -= WhenDeviceIsEnabling;
            H2Device.Enabled -= OnDeviceEnabled;
            H2Device.SettingsSaved -= OnSettingsSaved;
            H2Device.Disabled -= OnDeviceDisabled;

            H2Device.Dispose();
            H2Device = null;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each instance is cast to the service interface it is registered under; before
        /// CreatePlugin runs, every value passed here is null.
        /// </summary>
        public void RegisterServices(IPluginServiceRegistrar serviceRegistrar)
        {
            serviceRegistrar.RegisterService((ISessionDataProvider)H2Device);
            serviceRegistrar.RegisterService((IDiagnosticsProvider)DiagnosticsProvider);
            serviceRegistrar.RegisterService((ISettingPanelProvider)SettingsProvider);
            serviceRegistrar.RegisterService((IQuadViewProvider)QuadScreenProvider);
            serviceRegistrar.RegisterService((IHarvestSetup)HarvestSetup);
        }

        /// <summary>
        /// Marks the plugin as belonging to the grain gage subgroup under the "subgroup" key;
        /// subclasses may override this to add entries.
        /// </summary>
        public virtual ImmutableDictionary<string, object> ConfigurationData =>
            InternalConfigurationData ??= ImmutableDictionary.CreateRange(
                new[]
                {
                    new KeyValuePair<string, object>(
                                                     "subgroup",
                                                     ReservedPluginSubGroups.GrainGage
                                                    ),
                }
               );

        public virtual void ConfigureServices(
            PluginConfiguration pluginConfiguration,
            IServiceCollection serviceCollection
        )
        {
            HSeriesGGPluginCompositionRoot.Compose(serviceCollection);
            serviceCollection.AddViewRegisterer<HMHSeriesGGPluginViewRegisterer>();
        }

        /// <summary>
        /// The roots come from the Configuration property that CreatePlugin sets, not from the
        /// configuration parameter, and each device gets its own new script runner.
        /// </summary>
        protected virtual Task<H2GrainGage> CreateDevice(PluginConfiguration configuration, IServiceProvider serviceProvider)
        {
            var device = new H2GrainGage(Configuration.ConfigurationRoot,
                                         Configuration.PluginRoot,
                                         serviceProvider.GetRequiredService<INamedSerialPortProvider>(),
                                         TimerProvider,
                                         serviceProvider.GetRequiredService<IScriptingService>()
                                                        .CreateScriptRunner(),
                                         LoggerFactory
                                        );
            return Task.FromResult(device);
        }

        protected virtual H2SettingsProvider CreateSettingsProvider(PluginConfiguration configuration, IServiceProvider serviceProvider)
        {
            return new H2SettingsProvider(H2Device, serviceProvider, configuration, serviceProvider.GetRequiredService<IAsyncDispatcher>(), LoggerFactory);
        }

        /// <summary>
        /// Image key given to the device; subclasses override it to show a different picture.
        /// </summary>
        protected virtual string FindImage()
        {
            return "GrainGage";
        }

        protected virtual void OnDeviceEnabled(object sender, EnabledEventArgs e)
        {
            InvalidateGrainGageTypeForTitlebar();
        }

        /// <summary>
        /// Schedules one background update of the title bar postfix. For example, an enable
        /// followed by a settings save 100 ms later makes the second call return early, and the
        /// single task then reads whichever gage type is current after its delay.
        /// </summary>
        private void InvalidateGrainGageTypeForTitlebar()
        {
            if (_invalidating)
            {
                return;
            }

            _invalidating = true;
            Task.Run(async () =>
                     {
                         // Calls made during these 200 ms are dropped by the _invalidating guard,
                         // so they share this one read of the gage type.
                         await Task.Delay(200);
                         var type = H2Device.Commands.SystemSettings.GrainGageType.DisplayValue;

                         // This only logs the change; it happens when an existing postfix does not
                         // already mention the current type.
                         if (TitleBarMessage.TitleBarPostfix != null)
                         {
                             if (!TitleBarMessage.TitleBarPostfix.Contains(type))
                             {
                                 Logger.LogDebug(
                                                 "Changing title bar post fix from {TitleBarPostFix} to {GrainGage}",
                                                 TitleBarMessage.TitleBarPostfix,
                                                 type
                                                );
                             }
                         }

                         // A gage type of "X" gives " - X"; in emulator mode, the resource text is
                         // appended directly after the type.
                         if (!H2Device.EnableEmulator)
                         {
                             TitleBarMessage.TitleBarPostfix = $" - {type}";
                         }
                         else
                         {
                             TitleBarMessage.TitleBarPostfix = $" - {type}{Resource.H2GrainGageDeviceCreator_InvalidateGrainGageTypeForTitlebar___Emulated_Mode_}";
                         }

                         // If the device was disabled before the task ran, the postfix just
                         // written is cleared again, so a disabled gage leaves no title suffix.
                         if (!H2Device.IsEnabled)
                         {
                             TitleBarMessage.TitleBarPostfix = null;
                         }

                         _invalidating = false;
                     })
                .SafeFireAndForget(Logger);
        }

        /// <summary>
        /// Clears the postfix only when it contains this gage's type, so a postfix set for
        /// something else is left untouched.
        /// </summary>
        private void OnDeviceDisabled(object sender, DisabledEventArgs e)
        {
            var type = H2Device.Commands.SystemSettings.GrainGageType.DisplayValue;
            if (TitleBarMessage.TitleBarPostfix != null)
            {
                if (TitleBarMessage.TitleBarPostfix.Contains(type))
                {
                    TitleBarMessage.TitleBarPostfix = null;
                }
            }
        }

        private void OnSettingsSaved(object sender, EventArgs e)
        {
            InvalidateGrainGageTypeForTitlebar();
        }

        #region Event Handlers
        /// <summary>
        /// A can.log file in the configuration root switches on CAN logging when the device is
        /// enabling; nothing here switches it off again.
        /// </summary>
        private void WhenDeviceIsEnabling(object sender, AsyncCancelEventArgs e)
        {
            if (Configuration != null)
            {
                string CANLoggingFile = Path.Combine(Configuration.ConfigurationRoot, "can.log");
                bool exists = File.Exists(CANLoggingFile);
                if (exists)
                {
                    // This is a static setting on SerialCanPort, so it applies to every user of
                    // that type, not only this device.
                    SerialCanPort.CANLoggingEnabled = true;
                }
            }
        }
        #endregion

    }
}
