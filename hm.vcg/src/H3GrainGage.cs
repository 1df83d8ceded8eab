/*
 * Extends the H2 grain gage with a Scio sensor: ScioModule is created and added in the
 * constructor, then connected and checked after settings refresh. At each sub-cycle start with the
 * SCiO sensor type, an EVAC cycle lock is asserted and a handler is hooked to the top gate. When
 * that gate goes from Open to Closing, ExecuteScioScan starts and its task is kept in
 * _scioScanTask. OnDataReceived waits on that task, clears the lock and then calls the base
 * handler. On Windows, device change events whose ID contains SCIO drive a disable, reconnect and
 * re-enable sequence tracked by _scioReconnectionState.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.Scio;
using ELBELIA.Devices.Scio.Api;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.DeviceProperties;
using ELBELIA.Devices.VCG.Emulator.H2;
using ELBELIA.Devices.VCG.Scio;
using DorneBex.Core;
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Threading;
using DorneBex.Core.Timers;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG
{
   public class H3GrainGage : H2GrainGage, IH3GrainGage
   {
      public const string H3GrainGageName = "H3GrainGage";
      /// <summary>
      /// Pause between connection attempts in ValidateSCiOSerialConnection, passed to TryConnect
      /// together with ScioMaxConnectRetries.
      /// </summary>
      private const int ScioConnectRetryInterval = 5 * 1000; // in ms = 5 seconds
      private const int ScioMaxConnectRetries = 4;
      /// <summary>
      /// How long, in ms, ScriptRunner.PreventScriptTimeout stays true after a scan that needed a
      /// retry; the one-shot timer in ExecuteScioScan clears it after 10000 ms.
      /// </summary>
      private const int TimeoutAfterRetry = 10 * 1000; // 10 sec
      private readonly INamedSerialPortProvider _serialPortProvider;

      /// <summary>
      /// Lock this class adds to the cycle: EvacLock from sub-cycle start until the scan ends or
      /// data arrives, None otherwise; each change is pushed with InvalidateCycleLock.
      /// </summary>
      private CycleLock _internalLocks;

      /// <summary>
      /// Progress after a USB removal: AwaitingReconnection is set on removal and Reconnecting
      /// while an added event is handled. Both are cleared together when that handling ends, so a
      /// second removal or added event in between is logged and dropped.
      /// </summary>
      [Flags]
      private enum ScioReconnectionFlags
      {
         None = 0,
         AwaitingReconnection = 1,
         Reconnecting = 2,
      }

      /// <summary>
      /// Object passed as the source of the disabled and enabled events raised for the Scio device;
      /// created on the first matching device change.
      /// </summary>
      private ScioEnableableWrapper _scioEnableable;

      private ScioReconnectionFlags _scioReconnectionState;
      /// <summary>
      /// Set when a reconnect during a scan fails and the user has not chosen Ignore;
      /// OnDataReceived then keeps waiting past each 5 minute timeout instead of throwing.
      /// </summary>
      private bool _scioScanRetrying;
      /// <summary>
      /// Scan started by the top gate handler; OnDataReceived waits on it and then sets it back to
      /// null.
      /// </summary>
      private Task _scioScanTask;
      /// <summary>
      /// Fetched once and cached; its handler is removed and re-added at each sub-cycle start so it
      /// is attached at most once.
      /// </summary>
      private ActuatorCommands _topGate; // The VCG table. Used to trigger the scan.

      /// <inheritdoc />
      public H3GrainGage(string configurationRoot, string deviceRoot, INamedSerialPortProvider serialPortProvider, ITimerProvider timerProvider, IDeviceScriptRunner scriptRunner, ILoggerFactory loggerFactory)
          : base(configurationRoot, deviceRoot, serialPortProvider, timerProvider, scriptRunner, loggerFactory)
      {
         _serialPortProvider = serialPortProvider ?? throw new ArgumentNullException(nameof(serialPortProvider));
         // Advanced setting; when true, ScioEnabled is false, IsSCiOSensorRequired returns false,
         // and OnVCGSubCycleStart sets up no scan.
         DisableScioCommunication = RegisterSetting<bool>(nameof(DisableScioCommunication), "Disable SCiO Communication", "Disable Mirus SCiO integration. This is used when the scio scan and data capture will happen external of Mirus. (Used in Rare conditions).", VCGPropertyGroups.SystemSettings);
         DisableScioCommunication.Advanced = true;

         // Created once here; its ConstituentDataSourceProperties feed both the
         // ConstituentDataSourceProperties override and GetSessionData.
         ScioModule = new ScioModule(this, LoggerFactory);
         AddModuleWithoutEvents(ScioModule);

      }


      public DeviceSetting<bool> DisableScioCommunication { get; }

      /// <summary>
      /// Union keeps the Scio properties first, then base properties not already present by
      /// equality; with no module only the base list is used.
      /// </summary>
      public override IReadOnlyList<DeviceProperty> ConstituentDataSourceProperties => (ScioModule?.ConstituentDataSourceProperties ?? Array.Empty<DeviceProperty>()).Union(base.ConstituentDataSourceProperties).ToList();

      /// <summary>
      /// Reads and writes the same setting that ScioEnabled checks, through SetValue on the
      /// registered setting.
      /// </summary>
      public bool IsScioCommunicationDisabled
      {
         get => DisableScioCommunication.Value;
         set => DisableScioCommunication.SetValue(value);
      }


      public override string Name => H3GrainGageName;

      public ScioModule ScioModule { get; protected set; }

      public override Task RunCalibrationCycle()
      {
         // MoistureDisable is true exactly when the active moisture curve is a Scio curve, and
         // then the base calibration cycle runs.
         Commands.H2ControlCommands.MoistureDisable = Commands.MoistureCurve.IsScio;
         return base.RunCalibrationCycle();
      }

      public IScioApiClient ApiClient => ScioModule?.ApiClient;

      /// <summary>
      /// WhenDeviceChanges ignores every event while this is false.
      /// </summary>
      public bool ScioEnabled => ScioModule != null && !DisableScioCommunication.Value;

      protected override async Task DisableDevice()
      {

         await base.DisableDevice().ConfigureAwait(false);

         // Runs after the base disable; SetupForCollectCore unregisters the same properties when
         // the sensor is not required.
         ScioModule.UnRegisterScioModuleProperties();

      }

      protected override async Task<bool> EnableDevice()
      {
         // Resets the lock field left from any earlier cycle before the base enable runs.
         _internalLocks = CycleLock.None;
         return await base.EnableDevice();
      }

      protected override ICanPort GetCanPort(string portName = null)
      {
         var port = base.GetCanPort(portName);

         // If we are an emulator. Tell it we have a SCiO

         if (port is H2GrainGageEmulator emulator)
         {
            // First() throws InvalidOperationException if the emulator has no
            // EmulatedGatewayModule.
            emulator.Modules.OfType<EmulatedGatewayModule>().First().MoistureSensorType = MoistureSensorType.SCiO;
         }

         return port;
      }

      [SupportedOSPlatform("windows")]
      protected override void DeviceChangeListenerCreated()
      {
         base.DeviceChangeListenerCreated();
         // Paired with the removal in DeviceChangeListenerCleanup so each listener carries one
         // subscription.
         DeviceChangeListener.DeviceChanged += WhenDeviceChanges;
      }

      [SupportedOSPlatform("windows")]
      protected override void DeviceChangeListenerCleanup()
      {
         base.DeviceChangeListenerCleanup();
         DeviceChangeListener.DeviceChanged -= WhenDeviceChanges;

         // While a reconnection is pending the wrapper is kept, so the enabled event raised after
         // reconnecting uses the same source object as the earlier disabled event.
         if (_scioReconnectionState == ScioReconnectionFlags.None)
         {
            _scioEnableable = null;
         }
      }

      [SupportedOSPlatform("windows")]
      private async void WhenDeviceChanges(object sender, DeviceChangedEventArgs e)
      {
         if (!ScioEnabled)
         {
            return; // Nothing to do.
         }

         // Only WMI ManagementObject senders are examined; events from other senders have no
         // effect here.
         if (e.Sender is ManagementObject managementObject)
         {
            await e.HandleAsync(async () =>
            {
               var isScioPnPDevice = false;
               try
               {
                  // A device counts as Scio when its DeviceID contains SCIO in any letter case; if
                  // reading that property throws ManagementException, the WMI object path is
                  // searched instead.
                  if (managementObject["DeviceID"] is string deviceId &&
                      !string.IsNullOrEmpty(deviceId) &&
                      deviceId.ContainsIgnoreCase("SCIO"))
                  {
                     isScioPnPDevice = true;
                  }
               }
               catch (ManagementException)
               {
                  isScioPnPDevice = managementObject.Path.Path.ContainsIgnoreCase("SCIO");
               }

               if (!isScioPnPDevice)
               {
                  return;
               }

               if (_scioEnableable == null)
               {
                  _scioEnableable = new ScioEnableableWrapper(this);
               }

               // The first removal sets AwaitingReconnection and raises a disabled event; further
               // removals before an added event are dropped.
               if (e.DeviceRemoved)
               {
                  if (IsFlagSet(ScioReconnectionFlags.AwaitingReconnection))
                  {
                     Logger.LogDebug("Already attempting reconnect, but received another SCiO device removal event.");
                     return;
                  }

                  _scioReconnectionState |= ScioReconnectionFlags.AwaitingReconnection;
                  await RaiseDeviceDisabled(
                    new DisabledEventArgs(_scioEnableable, Resource.H3GrainGage_ScioUsbUnplugged, true, true)).ConfigureAwait(false);
               }
               else if (e.DeviceAdded)
               {
                  // An added event acts only after a removal and only when no reconnection is
                  // already running; otherwise it is logged and ignored.
                  if (!IsFlagSet(ScioReconnectionFlags.AwaitingReconnection))
                  {
                     Logger.LogDebug("Ignoring SCiO device added event because we are not currently awaiting reconnection.");
                     return;
                  }
                  if (IsFlagSet(ScioReconnectionFlags.Reconnecting))
                  {
                     Logger.LogDebug("Ignoring SCiO device added event because we are already attempting reconnection.");
                     return;
                  }
                  _scioReconnectionState |= ScioReconnectionFlags.Reconnecting;
                  Logger.LogInformation("Attempting SCiO service reconnection.");
                  await RaiseDeviceDisabled(
                    new DisabledEventArgs(_scioEnableable, Resource.H3GrainGage_AttemptingToRestoreScioConnection, true, true)
                    {
                       Recovering = true
                    }).ConfigureAwait(false);

                  // Status is refreshed three times in a row, with no delay, before IsConnected is
                  // read.
                  for (var i = 0; i < 3; i++)
                  {
                     await ScioModule.UpdateStatus();
                  }

                  if (ScioModule.IsConnected)
                  {
                     // On success the enabled event uses the wrapper as source, matching the
                     // earlier disabled events; on failure the disabled event names this device
                     // itself.
                     await RaiseDeviceEnabled(new EnabledEventArgs(_scioEnableable, false));
                  }
                  else
                  {
                     Logger.LogError("SCiO sensor was not connected after reconnect attempt. Forcing disconnection.");
                     await RaiseDeviceDisabled(new DisabledEventArgs(this, Resource.H3GrainGage_ScioConnectionRetryFailed, true, false))
                        .ConfigureAwait(false);
                  }
                  _scioReconnectionState = ScioReconnectionFlags.None;
               }

            }).ConfigureAwait(false);
         }

         bool IsFlagSet(ScioReconnectionFlags flag) => (_scioReconnectionState & flag) != 0;
      }

      protected override string GetDisplayName()
      {
         return "H3 GrainGage";
      }

      protected override async Task OnDataReceived(GrainGageDataType type, int observer)
      {

         // If there is a scio scan in motion then we need to delay capture until the scan is completed.

         if (_scioScanTask != null)
         {
            // Wait blocks the calling thread in 5 minute steps. A timeout throws unless a
            // reconnect during the scan has set _scioScanRetrying, and a faulted scan makes Wait
            // throw AggregateException.
            try
            {
               // Wait is a blocking call. We set a block limit of 5 minutes.

               while (_scioScanTask != null && !_scioScanTask.Wait(5 * 60 * 1000)) // Wait 5 mins
               {
                  if (!_scioScanRetrying)
                  {
                     throw new ScioDeviceException("Timeout occurred awaiting SCiO scan data. Waited 5 mins and not retrying.");
                  }
               }
            }
            finally
            {
               // The finally clears the lock and the task even when waiting throws, so the next
               // sub-cycle starts unlocked; only in that throwing case is the base handler
               // skipped.
               Logger.LogDebug("On Data Received Clearing Evac Cycle Lock.");
               _internalLocks = CycleLock.None;
               _scioScanTask = null;
               await InvalidateCycleLock(_internalLocks);
            }
         }



         await base.OnDataReceived(type, observer);
      }

      protected override Task OnRefreshSettingsComplete()
      {
         // Connecting is skipped when the sensor isn't required; IsSCiOSensorRequired itself
         // throws DeviceEnableException for unsupported gage types.
         if (IsSCiOSensorRequired())
         {
            return ConnectScioModule();
         }

         return Task.CompletedTask;
      }

      protected override async ValueTask OnVCGSubCycleStart(VCGCycleEventArgs args)
      {
         await base.OnVCGSubCycleStart(args).ConfigureAwait(false);

         // All five must hold: moisture enabled, communication not disabled, a cycle started,
         // sensor type SCiO and a module present.
         if (Moisture.IsEnabled && !DisableScioCommunication.Value && Commands.H2StateInfo.IsCycleStarted && Commands.SystemInfo.MoistureSensorType == MoistureSensorType.SCiO
            && ScioModule != null)
         {

            var isScio = Commands.SystemInfo.MoistureSensorType == MoistureSensorType.SCiO;

            if (isScio)
            {
               //See if the top gate closes: This is our trigger to scan
               if (_topGate == null)
               {
                  _topGate = Commands.ActuatorCommands.Get(ActuatorRole.TopGate);
               }
               // Removing before adding keeps exactly one subscription even if the previous
               // sub-cycle's handler never fired.
               _topGate.VcgActuatorStateChanged -= TopGateOnVcgActuatorStateChanged;
               _topGate.VcgActuatorStateChanged += TopGateOnVcgActuatorStateChanged;

               Logger.LogDebug("Asserting EVAC lock while executing SCiO scan");
               // Held until ExecuteScioScan finishes its loop or OnDataReceived clears it.
               _internalLocks = CycleLock.EvacLock;
               await InvalidateCycleLock(_internalLocks).ConfigureAwait(false);
            }
         }
      }

      protected override async Task SetupForCollectCore()
      {
         await base.SetupForCollectCore();

         if (!IsSCiOSensorRequired())
         {
            ScioModule.UnRegisterScioModuleProperties();
         }
      }

      protected override Task StartCollection(CollectionMode collectionMode)
      {
         // With a SCiO sensor, Moisture is averaged by the aggregator; otherwise it is taken out
         // of aggregation.
         var isScio = Commands.SystemInfo.MoistureSensorType == MoistureSensorType.SCiO;

         if (isScio)
         {
            GrainMeasurementAggregator.AddAggregatedProperty(Moisture, AggregationMode.Average);
         }
         else
         {
            GrainMeasurementAggregator.RemoveAggregatedProperty(Moisture);
         }

         // E.g. Moisture enabled with a SCiO sensor gives MoistureDisable true; Moisture enabled
         // with another sensor gives false.
         Commands.H2ControlCommands.MoistureDisable = !Moisture.IsEnabled || isScio;

         return base.StartCollection(collectionMode);
      }

      protected override Task StopCollectionCore()
      {
         var isScio = Commands.SystemInfo.MoistureSensorType == MoistureSensorType.SCiO;

         // Detaches the scan trigger so a gate closing after collection stops does not start a
         // scan.
         if (isScio && _topGate != null)
         {
            _topGate.VcgActuatorStateChanged -= TopGateOnVcgActuatorStateChanged;
         }

         return base.StopCollectionCore();
      }

      private async Task ConnectScioModule()
      {
         if (ScioModule != null)
         {
            Logger.LogWarning("SCiO module existed previously");
         }

         Logger.LogInformation("Registering SCiO device module.");

         // If an AggregateException arrives, its InnerException is thrown instead; with no inner
         // exception the aggregate is rethrown as is.
         try
         {
            await ValidateSCiOSerialConnection();
         }
         catch (AggregateException ex)
         {
            if (ex.InnerException != null)
            {
               throw ex.InnerException;
            }

            throw;
         }
      }

      private async Task DisconnectScio()
      {
         var foo = ScioModule;

         if (foo == null)
         {
            Logger.LogDebug("SCiO module is already disconnected");
            return;
         }

         Logger.LogInformation("Removing SCiO device module.");
         RemoveModule(foo);

         await foo.DisposeAsync();
      }

      private async Task ExecuteScioScan()
      {
         System.Threading.Timer timer = null;
         bool retryDuration;
         var retried = false;

         // A successful scan ends the loop; a ScioScanResultException raises a warning and ends it
         // without retry; any other exception goes to HandleUnexpectedScanFailure, whose result
         // decides whether to scan again.
         do
         {
            retryDuration = true;

            try
            {
               Logger.LogDebug("Executing Scio Scan: cycle:{0} subcycle:{1}", CurrentCycle, CurrentSubCycle);

               await ScioModule.Scan(CurrentCycle, CurrentSubCycle);

               // Success also clears _scioScanRetrying, so OnDataReceived's wait treats its next
               // timeout as an error.
               _scioScanRetrying = retryDuration = false;
            }
            catch (ScioScanResultException ex)
            {
               RaiseWarningOccurred(
                   new WarningEventArgs(ex.Message, Resource.ScioScan_SCiO_Scan_Error) { Severity = Severity.Warning });

               retryDuration = false;
            }
            catch (Exception)
            {
               retryDuration = await HandleUnexpectedScanFailure();
            }

            if (retryDuration)
            {
               retried = true;
            }

         }
         while (retryDuration);

         // After any retry, script timeouts are suspended; the timer fires once after
         // TimeoutAfterRetry (period Infinite), clears the flag and disposes itself.
         if (retried)
         {
            Logger.LogWarning("Asserting PreventScriptTimeout to give evac time to complete after SCIO retry");

            ScriptRunner.PreventScriptTimeout = true;

            timer = null;

            timer = new System.Threading.Timer((o) =>
            {
               Logger.LogInformation("Removing PreventScriptTimeout");
               ScriptRunner.PreventScriptTimeout = false;
               timer?.Dispose();
            }, null, TimeoutAfterRetry, System.Threading.Timeout.Infinite);
         }

         // Reached once the loop ends, whether the scan succeeded, gave a result warning, or the
         // user chose Ignore.
         Logger.LogDebug("Removing EVAC lock after completing SCiO scan");
         _internalLocks = CycleLock.None;

         await InvalidateCycleLock(_internalLocks);
      }

      private async Task<bool> HandleUnexpectedScanFailure()
      {
         var retryDuration = true;
         // A response with ScioIsConnected false opens the user prompt below; a connected response
         // skips it.
         var (response, error) = await ScioModule.TryRetryConnect(5, 600 * 1);

         if (response?.ScioIsConnected == false)
         {
            // Retry failed.
            _scioScanRetrying = true;

            if (error != null)
            {
               Logger.LogError("Reconnect to SCiO sensor failed");
            }
            else
            {
               Logger.LogError("Reconnect to SCiO sensor failed, but no error information is available");
            }

            var errorMessage = Resource.Unable_to_perform_scan_Scio_Sensor_Scan_Failed + Environment.NewLine
                    + response.ErrorMessage + Environment.NewLine + Environment.NewLine
                    + Resource.Retrying_will_attempt_to_connect_and_scan_again_before_grain_is_evacuated + Environment.NewLine + Environment.NewLine
                    + Resource.Retry_With_Reset_ShouldOnlyBeUsedIfRetryingHasNotWorkedThisPowerCyclesTheSensorAndThenRetriesTheScan + Environment.NewLine + Environment.NewLine
                    + Resource.Ignoring_will_allow_GrainGage_to_continue__grain_will_be_evacuated_and_all_data_except_NIR_data_will_be_captured;

            // The abort button is labeled Retry and the retry button Retry with reset. ex.Retry
            // and ex.Ignore are read right after RaiseErrorOccurred returns, so the choice must be
            // set by then; any other choice leaves retryDuration true and ExecuteScioScan scans
            // again.
            var ex = new ErrorEventArgs(errorMessage, error)
            {
               CanAbort = true,
               AbortText = Resource.Retry,
               RetryText = Resource.Retry_with_reset,
            };

            RaiseErrorOccurred(ex);

            if (ex.Retry)
            {
               Logger.LogDebug("SCIO User prompted to Reset and retry.");

               await ScioModule.ResetDevice();
               // Each reset leads to a fresh reconnect and, on failure, a new prompt; the
               // recursion ends when the sensor reconnects or the user picks anything other than
               // Retry with reset.
               retryDuration = await HandleUnexpectedScanFailure(); // Try to reconnect again.
            }
            else if (ex.Ignore)
            {
               retryDuration = _scioScanRetrying = false;
            }
         }

         // After a successful reconnect the active crop is checked before the scan is repeated.
         if (response?.ScioIsConnected ?? false)
         {
            await ScioModule.ValidateActiveCrop();
         }

         return retryDuration;
      }

      private bool IsSCiOSensorRequired()
      {
         // Both tests must be true: communication not disabled, and either sensor type SCiO or the
         // device not enabled. E.g. a device that is not enabled, with sensor type None, still
         // passes the second test.
         var tests = new bool[]
         {
            !DisableScioCommunication.Value,
            Commands.SystemInfo.MoistureSensorType == MoistureSensorType.SCiO || !IsEnabled,
         };

         var shouldConnect = tests.All(s => s);

         if (!shouldConnect)
         {
            Logger.LogWarning("SCiO module is disabled. Detected sensor type: {0}", Commands.SystemInfo.MoistureSensorType);

            // The no-sensor warning is raised only when the sensor type is None and the disable
            // setting is off.
            if (Commands.SystemInfo.MoistureSensorType == MoistureSensorType.None && !DisableScioCommunication.Value)
            {
               RaiseWarningOccurred(new WarningEventArgs("No Moisture sensor detected.")
               {
                  Severity = Severity.Warning,
               });
            }

            return false;
         }

         // After the tests pass, the gage type must be Single, Triple, Twin or Classic; the four
         // listed types throw DeviceEnableException, and any other value throws
         // ArgumentOutOfRangeException.
         switch (GrainGageType)
         {
            case GrainGageType.Unknown:
            case GrainGageType.Stationary:
            case GrainGageType.ELWS:
            case GrainGageType.Generic:
               Logger.LogError("GrainGage type cannot be {0} when connecting as an H3", GrainGageType);
               throw new DeviceEnableException($"GrainGage type '{GrainGageType}' is not supported for H3 GrainGage. Change type or connect as H2 Graingage.");
            case GrainGageType.Single:
            case GrainGageType.Triple:
            case GrainGageType.Twin:
            case GrainGageType.Classic:
               return true;
            default:
               throw new ArgumentOutOfRangeException(nameof(GrainGageType), GrainGageType, "Unexpected GrainGage Type");
         }
      }

      private void TopGateOnVcgActuatorStateChanged(object sender, ValueChangedEventArgs<VCGActuatorState> e)
      {
         // Because the H3, will perform SCiO scans while trying to close the gates, there is a high probabilty of an error, and retries.

         Logger.LogDebug("TopGate state:{0},Last:{1}, SubCycleStarted:{2}", e.NewValue, e.OldValue, Commands.H2StateInfo.IsSubCycleStarted);

         // Only the Open to Closing transition during a started sub-cycle starts a scan; the
         // handler then detaches itself, so one scan runs per sub-cycle until OnVCGSubCycleStart
         // attaches it again.
         if (e.NewValue == VCGActuatorState.Closing && e.OldValue == VCGActuatorState.Open &&
             Commands.H2StateInfo.IsSubCycleStarted) // We need opened the gates to get back to them being closed
         {
            // Stored, not awaited, so the event returns at once; OnDataReceived waits for it.
            _scioScanTask = ExecuteScioScan();

            if (_topGate == null)
            {
               _topGate = Commands.ActuatorCommands.Get(ActuatorRole.TopGate);
            }
            _topGate.VcgActuatorStateChanged -= TopGateOnVcgActuatorStateChanged;
         }
      }

      private async Task ValidateSCiOSerialConnection()
      {
         try
         {
            // The sensor is reset before connecting. The DeviceEnableException for a failed
            // connect is caught by the general handler below and wrapped again with the module's
            // ErrorMessage.
            await ScioModule.ResetDevice();

            if (!await ScioModule.TryConnect(ScioMaxConnectRetries, ScioConnectRetryInterval))
            {
               throw new DeviceEnableException(Resource.ScioModule_SensorNotConnectedMessage);
            }

            Logger.LogDebug("Pre-fetching SCiO models");
            await ScioModule.UpdateModelInfo();
            await ScioModule.UpdateStatus();
         }
         catch (ScioLicenseExpiredException ex)
         {
            Logger.LogError(ex, "Failed to connect to the SCiO sensor. SCiO license expired on {0}", ex.ExpirationDate);
            // The expiry date is formatted with the short date pattern d into the resource
            // message.
            throw new DeviceEnableException(string.Format(Resource.ScioModule_FailedToConnect_LicenseExpiredOn_0_, $"{ex.ExpirationDate:d}"), ex);
         }
         catch (Exception ex)
         {
            Logger.LogError(ex, "Failed to determine if SCiO is connected");
            throw new DeviceEnableException($"{Resource.ScioModule_FailedToDetermineIfScioSensorConnected}{Environment.NewLine}{ScioModule.ErrorMessage}{Environment.NewLine}{Resource.ScioModule_MakeSureScioServiceIsRunningMessage}", ex);
         }
      }


      public override IReadOnlyDictionary<string, object> GetSessionData()
      {

         // Copied into a mutable dictionary; Scio properties are added only under names the base
         // data lacks, and a null value is stored as DBNull.Value.
         var data = base.GetSessionData().ToDictionary(x => x.Key, x => x.Value);

         try
         {
            // Add SCiO constituent data source properties if available
            if (ScioModule?.ConstituentDataSourceProperties != null)
            {
               foreach (var property in ScioModule.ConstituentDataSourceProperties)
               {
                  if (property != null && !string.IsNullOrEmpty(property.Name))
                  {
                     try
                     {
                        if (!data.ContainsKey(property.Name))
                        {
                           data[property.Name] = property.Value ?? DBNull.Value;
                        }
                     }
                     catch (Exception ex)
                     {
                        // A property whose Value getter throws is logged and stored as
                        // DBNull.Value, so one failing property doesn't stop the rest.
                        Logger.LogWarning(ex, "Failed to retrieve SCiO property '{ScioProperty}'", property.Name);

                        if (!data.ContainsKey(property.Name))
                           data[property.Name] = DBNull.Value;
                     }
                  }
               }
            }

            // Add general SCiO status information
            if (ScioModule != null)
            {
               // These keys overwrite base entries with the same name, unlike the property loop
               // above. Any exception in this block is logged, and the data gathered so far is
               // still returned.
               data["ScioEnabled"] = ScioEnabled;
               data["IsScioCommunicationDisabled"] = IsScioCommunicationDisabled;
               data["ScioIsConnected"] = ScioModule.IsConnected;
               data["ScioCodeVersion"] = ScioModule.CodeVersion;
               data["ScioActiveCrop"] = ScioModule.ActiveCrop;
               data["ScioDeviceId"] = ScioModule.DeviceId;
               data["ScioDataSyncEnabled"] = ScioModule.ScioDataSyncEnabled;
               data["ScioFirmwareVersion"] = ScioModule.ScioFirmwareVersion;
               data["ScioTemperature"] = ScioModule.Temperature;
               data["ScioLastDataSync"] = ScioModule.ScioLastDataSync;
            }
         }
         catch (Exception ex)
         {
            Logger.LogError(ex, "Error occurred while collecting H3-specific session data");
         }

         return data;

      }
   }
}
