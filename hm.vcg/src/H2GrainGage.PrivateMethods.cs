/*
 * Private helpers of the grain gage device class that issue cycles, bring the controller to the
 * operational state, manage moisture curve files, fan data out to attachments and collect session
 * data. A cycle request goes through RequestCycleWaitIfFlushing. While a flush runs, it parks at
 * most one request behind a one-shot PlotCompleted handler, guarded by _hasQueuedCycle. Otherwise
 * it calls CycleImmediate, which queues plot scripts per observer in Strip mode or sends a CAN
 * cycle request in Plot mode. Initialize waits for the Operational heartbeat and turns a timeout
 * into a DeviceEnableException unless errors are being ignored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DotNext.Threading;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.Properties;

namespace ELBELIA.Devices.VCG;

public partial class H2GrainGage
{
    /// <summary>
    /// Static and settable, so one minimum firmware requirement is shared by every instance.
    /// </summary>
    public static FirmwareVersionRequirement FirmwareVersionRequirement { get; set; } =
        FirmwareVersionRequirement.ForMinimumVersion(new FirmwareVersion(new Version(7, 58, 5)));

    /// <summary>
    /// Only Strip and Plot are handled; any other mode just refreshes the collection halt and
    /// returns.
    /// </summary>
    private async Task CycleImmediate(CollectionMode collectionMode)
    {
        // Runs before the switch, so it happens even when the Plot branch later skips its request.
        CciModule.InvalidateCollectionHalt();
        switch (collectionMode)
        {
            case CollectionMode.Strip:
                var queuedScriptExecutions = new List<QueuedScriptExecution>();
                // Observers are numbered from 1, so with TotalObservers = 3 scripts are queued for
                // observers 1, 2 and 3, and a count of zero queues nothing.
                for (var i = 1; i <= TotalObservers; i++)
                {
                    // A failed queue is only logged, and the loop goes on with the remaining
                    // observers.
                    var (success, execution) = QueueScript(CycleScriptType.Plot, i);
                    if (success)
                    {
                        queuedScriptExecutions.Add(execution);
                        Log.QueuedPlotScriptForObserver(Logger, i);
                    }
                    else
                    {
                        Log.FailedToQueuePlotScriptForObserver(Logger, i);
                    }
                }

                // Awaits only the executions that were actually queued, so failed observers do not
                // hold up completion.
                await QueuedScriptExecution.WhenAll(queuedScriptExecutions.ToArray()).ConfigureAwait(false);

                break;

            case CollectionMode.Plot:
                // flush command can be sent every whenever, but cycle commands are issued over
                // the same System CAN message channel as the FLUSH, meaning they will both happen
                // at the same time and the primary node will discard the cycle request if a flush
                // is already pending.
                if (!Commands.H2StateInfo.FlushPending)
                {
                    // Send failures are logged and swallowed, so the Plot branch never surfaces an
                    // exception to its caller.
                    try
                    {
                        await Commands.H2ControlCommands.Send(Rpdo1Command.Commands.CycleRequest)
                            .ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        Log.FailedToRequestCycle(Logger, e);
                    }
                }
                else
                {
                    // The request is dropped here, not retried; deferral while flushing happens
                    // earlier in RequestCycleWaitIfFlushing.
                    Log.FlushWasAlreadyPendingPreviously(Logger);
                }

                break;
        }
    }

    /// <summary>
    /// Settings are saved only when the flag was set, so repeated enables cost nothing once it is
    /// cleared; it is called from WhenEnabled.
    /// </summary>
    private async Task EnsureHaltOnTareWarningIsDisabled()
    {
        if (HaltOnTareWarning)
        {
            HaltOnTareWarning = false;
            await SaveSettings().ConfigureAwait(false);
            Log.ObsoleteHaltOnTareWarning(Logger);
        }
    }

    private Synchronizer GetSynchronizer(int observer, GrainGageDataType grainGageDataType)
    {
        // Each observer lazily gets its own three gates, and later calls for that observer reuse
        // the cached tuple.
        var cached = _synchronizers.GetOrAdd(observer, static _ => (new Synchronizer(), new Synchronizer(), new Synchronizer()));

        // The tuple order is SubCycle, Cycle, Plot, so Cycle maps to Item2, not Item1; keep this
        // mapping when changing the factory.
        return grainGageDataType switch
        {
            GrainGageDataType.Cycle => cached.Item2,
            GrainGageDataType.SubCycle => cached.Item1,
            GrainGageDataType.Plot => cached.Item3,
            _ => throw new ArgumentOutOfRangeException(nameof(grainGageDataType))
        };
    }

    private async Task Initialize()
    {
        if (!SkipInitialization)
        {
            await InitializeVCG().ConfigureAwait(false);
        }
        else
        {
            Log.SkippingInitialization(Logger);
        }

        // Cleared whether or not initialization ran, so heartbeat timeouts are reported again from
        // here on.
        Commands.Heartbeat.SuppressHeartbeatTimeout = false;

        // An already operational node skips all error handling.
        if (Commands.Heartbeat.NodeState == NodeState.Operational)
        {
            Log.NodeStateOperationalReturning(Logger);
            return;
        }

        Log.CallingHandleInitializationErrors(Logger);
        var errorMessage = await HandleInitializationErrors().ConfigureAwait(false);

        // The IgnoreErrors sentinel ends initialization at once, without waiting for the
        // operational state.
        if (errorMessage == IgnoreErrors)
        {
            return;
        }

        // When initialization is skipped, the short-circuit means AwaitNext is never called and
        // the method ends without error; otherwise it waits up to the 2500 timeout argument.
        if (!SkipInitialization && (!await Commands.Heartbeat.AwaitNext(NodeState.Operational, 2500).ConfigureAwait(false)))
        {
            // Errors are gathered again after the failed wait, because the first result may
            // predate the timeout.
            errorMessage = await HandleInitializationErrors().ConfigureAwait(false);

            if (errorMessage == IgnoreErrors)
            {
                Log.SuppressingInitializationErrorsBecauseTheyAreBeingIgnored(Logger);
                return;
            }

            var message = Resources.H2GrainGage_Initialize_Firmware_was_not_in_the_operational_state_in_the_expected_time_;

            // A null result means no specific error was found, so a generic hint is appended
            // instead, without a line break.
            if (errorMessage != null)
            {
                message += Environment.NewLine + errorMessage;
            }
            else
            {
                message +=
                    Resources.H2GrainGage_Initialize__Ensure_that_the_GrainGage_initialization_script_is_correct_and_firmware_is_up_to_date_;
            }

            Log.VcgWasNotOperationalInExpectedTime(Logger);

            if (!SkipInitialization)
            {
                // The composed message, the timeout text plus the detail or the hint, becomes the
                // enable failure.
                throw new DeviceEnableException(message);
            }
        }
    }

    private void MigrateLegacyGrainGageMoistureCurves()
    {
        // Each known type maps to its own folder beside ConfigurationRoot; any other type yields
        // an empty path and the method returns early.
        var oldCurveLocation = GrainGageType switch
        {
            GrainGageType.Classic => Path.Combine(ConfigurationRoot, @"..\\H2Classic", MoistureCurveFolderName),
            GrainGageType.Single => Path.Combine(ConfigurationRoot, @"..\\SingleH2", MoistureCurveFolderName),
            GrainGageType.Twin => Path.Combine(ConfigurationRoot, @"..\\TwinH2", MoistureCurveFolderName),
            GrainGageType.Triple => Path.Combine(ConfigurationRoot, @"..\\TripleH2", MoistureCurveFolderName),
            _ => string.Empty
        };

        if (string.IsNullOrEmpty(oldCurveLocation) || !Directory.Exists(oldCurveLocation))
        {
            Log.NoLegacyCurvesFolderExists(Logger, oldCurveLocation);
            return;
        }

        // Lists only the top-level files and drops any whose name ends in DefaultH2.xml, in any
        // letter case.
        var curvesToMigrate =
            Directory.GetFiles(oldCurveLocation).Where(@file => !file.EndsWith("DefaultH2.xml", StringComparison.OrdinalIgnoreCase))
                .ToList();
        var curvesToMigrateCount = curvesToMigrate.Count;

        if (curvesToMigrateCount <= 0)
        {
            Log.FoundNoCurvesForMigration(Logger, oldCurveLocation);
            return;
        }

        Log.RequestingUserActionToMigrateCurves(Logger);
        // The prompt maps Retry to Yes (migrate) and Ignore to No, and abort is not offered.
        var warningArgs = new ErrorEventArgs(string.Format(
                Resources.H2GrainGage_MigrateLegacyGrainGageMoistureCurves_We_found_preexisting_curves__Would_you_like_to_migrate__0__curves_from_the_previous_version__You_will_need_to_perfrom_a_Test_Weight_calibration_before_these_curves_can_be_used__Curves_will_be_archived_either_way_,
                curvesToMigrateCount))
        {
            IsWarning = true,
            CanAbort = false,
            CanRetry = true,
            IgnoreText = ELBELIA.Devices.Properties.Resource.No,
            RetryText = ELBELIA.Devices.Properties.Resource.Yes,
            Caption =
                Resources.H2GrainGage_MigrateLegacyGrainGageMoistureCurves_Migrate_Previous_Curves
        };
        RaiseErrorOccurred(warningArgs);
        // Retry is read after RaiseErrorOccurred returns, so the answer must be set by a
        // synchronous handler.
        var selected = warningArgs.Retry;

        if (selected)
        {
            Log.UserSelectedToMigrateCurves(Logger);
        }
        else
        {
            Log.UserSelectedToDiscardPreviousCurves(Logger);
        }

        // Every listed curve is backed up and deleted whatever the answer; only a Yes also copies
        // it into the Curves folder.
        foreach (var curve in curvesToMigrate)
        {
            var curveName = Path.GetFileNameWithoutExtension(curve);
            var grainGageTypePattern = $"-{GrainGageType}.xml";
            var curveFolder = Path.GetDirectoryName(curve);
            var destinationFolder = Path.Combine(SettingsRoot, @"..\Curves");

            if (curveFolder is not null)
            {
                if (selected)
                {
                    // For example, Wheat.xml on a Twin gage is copied as Wheat-Twin.xml into
                    // SettingsRoot\..\Curves.
                    var destination = Path.Combine(destinationFolder, curveName + grainGageTypePattern);
                    Log.MigratingCurveFound(Logger, curve, destination);
                    // File.Copy without overwrite throws if the target exists, which stops the
                    // loop at that curve and leaves later curves in place.
                    File.Copy(curve, destination);
                }

                var backupPath = Path.Combine(curveFolder, "backup");
                var dest = Path.Combine(backupPath, Path.GetFileName(curve));
                Log.BackingUpCurve(Logger, curve, dest);
                // Created per curve; CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(backupPath);
                File.Copy(curve, dest);
                Log.RemovingOldCurve(Logger, curve);
                // Reached only after the backup copy succeeded, so a curve is not deleted without
                // a copy in backup.
                File.Delete(curve);
            }
        }
    }


    private async Task NotifyAttachmentsDataReceived(GrainGageCycleData data)
    {
        // Ordinary DataReceived subscribers are notified first, even when there are no
        // attachments.
        RaiseDataReceived(data);
        var grainGageAttachments = AttachedDevices.OfType<IGrainGageAttachment>().ToList();

        if (grainGageAttachments.Count <= 0)
        {
            return;
        }

        Log.NotifyingAttachmentsDataReceived(Logger, data.DataType);
        // The handle starts unsignaled and is set only after every attachment has been handled or
        // a failure was caught.
        var handle = CreateExternalWaitHandle(false);

        try
        {
            var timer = Stopwatch.StartNew();

            try
            {
                // The awaited Task.Run keeps attachments strictly one after another while running
                // them off the caller's context.
                await Task.Run(async () =>
                {
                    // This event SHOULD be fired in as close to sequential order as we are able to
                    // achieve so that the cache contents are ordered in a meaningful way. Firing
                    // fire and forget, while "not blocking" other operations, doesn't significantly
                    // improve the results and causes other meltdowns.
                    foreach (var grainGageAttachment in grainGageAttachments)
                    {
                        // An exception from one attachment skips the remaining ones and is turned
                        // into a warning below.
                        await grainGageAttachment.OnDataRetrieved(data).ConfigureAwait(false);
                    }
                }).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.NotifyAttachmentsDataReceivedError(Logger, e);
                this.RaiseWarningOccurred(new WarningEventArgs(e.Message));
            }

            // Timing is logged for both successful and failed notification.
            Log.ItTookMsToNotifyAttachments(Logger, timer.ElapsedMilliseconds, data.DataType);

            // Skips Set when the handle has already been closed.
            if (!handle.SafeWaitHandle.IsClosed)
            {
                handle.Set();
            }
        }
        catch (Exception e)
        {
            // Catches failures outside the attachment loop, such as from logging or setting the
            // handle, so none escape this method.
            Log.NotifyAttachmentsDataReceivedFinalError(Logger, e);
        }
    }

    private void OnEvacConfirm(object? sender, Tpdo1Command.ConfirmEventArgs e)
    {
        // This event is handled so the HMCANModule does not attempt to process the message
        e.Handled = true;
    }

    private void OnLockAssertionChanged(object sender, CycleLock e)
    {
        // The handler returns at once; any failure in InvalidateCycleLock goes to
        // SafeFireAndForget with the logger rather than to the event raiser.
        Task.Run(() => InvalidateCycleLock()).SafeFireAndForget(Logger);
    }

    private void OnModuleWarningOccurred(object sender, WarningEventArgs e)
    {
        RaiseWarningOccurred(e);
    }

    private void OnMoistureSensorTypeValueReceived(object sender, DevicePropertyValueReceivedEventArgs e)
    {
        // Assumes the received value is a MoistureSensorType; the null-forgiving cast will not
        // guard against a null or other type.
        UpdatePropertyRegistrationsBasedOnMoistureSensorType((MoistureSensorType)e.Value!);
    }

    /// <summary>
    /// Weight, Moisture and TestWeight are data sources. EmMoisture depends on Moisture, and
    /// CycleTime on Weight.
    /// </summary>
    private void RegisterProperties()
    {
        RegisterProperty(Weight).AsDataSource();

        RegisterProperty(Moisture).AsDataSource();

        RegisterProperty(EmMoisture).AsDependency(Moisture);

        RegisterProperty(TestWeight).AsDataSource();

        // CycleTime is created here, limited to 0 through int.MaxValue and shown in milliseconds.
        CycleTime = RegisterProperty(CreateProperty<int>(nameof(CycleTime),
            new DevicePropertyMetadata(ELBELIA.Devices.Properties.Resource.CycleTime),
            new DevicePropertyValueMetadata(new NumericPropertyValueValidator(0, int.MaxValue),
                new NumericValueFormatter(), new DevicePropertyUnits(DorneBex.Core.Units.Unit.Milliseconds))));

        CycleTime.AsDependency(Weight);
    }

    private Task RequestCycleWaitIfFlushing(CollectionMode collectionMode)
    {
        if (Commands.H2StateInfo.Flushing)
        {
            // At most one deferred cycle exists; more requests during the same flush are dropped
            // until WhenFlushCompletesAfterQueue clears the flag.
            if (_hasQueuedCycle)
            {
                Log.CountdownExpiredAndCycleAlreadyQueued(Logger);
                return Task.CompletedTask;
            }

            _hasQueuedCycle = true;

            RaiseWarningOccurred(new WarningEventArgs(Resources
                .H2GrainGage_RequestCycleWaitIfFlushing_Cycle_Requested_while_flush_was_still_in_progress__Lengthen_count_down_timer_or_reduce_ground_speed_));
            // One-shot subscription; the handler detaches itself on its first call.
            PlotCompleted += WhenFlushCompletesAfterQueue;

            return Task.CompletedTask;
        }

        // A pending but not yet running flush still reaches CycleImmediate, whose Plot branch
        // checks FlushPending itself.
        return CycleImmediate(collectionMode);
    }

    private void RunOnPreviewCommandFailed(object sender, ErrorEventArgs e)
    {
        OnPreviewCommandFailed?.Invoke(sender, e);
    }

    private static readonly TimeSpan CompletionWaitTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan DataWaitTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PlotCompleteWaitTimeout = TimeSpan.FromSeconds(5);

    private async Task SetGrainGageType(GrainGageType type)
    {
        Log.ConfiguringGrainGageAs(Logger, type);
        // The value is set first and then stored, so the stored value is the one just written.
        await Commands.SystemSettings.GrainGageType.SetValueAsync(type).ConfigureAwait(false);
        await Commands.SystemSettings.GrainGageType.StorePropertyValue().ConfigureAwait(false);
    }

    private void UpdatePropertyRegistrationsBasedOnMoistureSensorType(MoistureSensorType moistureSensorType)
    {
        // The same sensor type is pushed to all four components so their moisture properties
        // agree.
        DiagnosticModule.InvalidateMoistureDiagnostics(moistureSensorType);
        Commands.MoistureSensor.InvalidateMoistureProperties(moistureSensorType);
        Commands.EM2Version.InvalidateMoistureProperties(moistureSensorType);
        Commands.MoistureCurve.InvalidateMoistureProperties(moistureSensorType);
    }

    /// <summary>
    /// Default .xml and .m2m curves are copied only where no file of that name exists, so user
    /// copies are never overwritten.
    /// </summary>
    private void ValidateDefaultMoistureCurves(string moistureCurvesPath, string defaultsPath)
    {
        if (!Directory.Exists(moistureCurvesPath))
        {
            Directory.CreateDirectory(moistureCurvesPath);
        }

        if (!Directory.Exists(defaultsPath))
        {
            Directory.CreateDirectory(defaultsPath);
        }

        var defaultCurves =
            Directory.GetFiles(defaultsPath, "*.xml").Concat(Directory.GetFiles(defaultsPath, "*.m2m")).ToList();

        foreach (var curve in defaultCurves)
        {
            if (curve != null)
            {
                var destFile = Path.Combine(moistureCurvesPath, Path.GetFileName(curve));

                if (!File.Exists(destFile))
                {
                    File.Copy(curve, destFile);

                    if (File.Exists(destFile))
                    {
                        var info = new FileInfo(destFile);
                        // The copied file keeps the source attributes, so a read-only default
                        // would stay read-only without clearing the flag.
                        info.Attributes &= ~FileAttributes.ReadOnly;
                    }
                }
            }
        }
    }

    private void WarnIfObsoleteHaltEnabled()
    {
        // Only warns each time it runs; the setting itself is left unchanged.
        if (HaltOnLimitSwitchTimeout)
        {
            RaiseWarningOccurred(new WarningEventArgs(Resources
                .H2GrainGage_WarnIfObsoleteHaltEnabled_Halt_on_Limit_Switch_Warning_functionality_is_obsolete__but_it_has_been_enabled__If_you_would_like_to_disable_this_permanently__contact_AllaLix_support_,
                Resources.H2GrainGage_WarnIfObsoleteHaltEnabled_Obsolete__Halt_on_Limit_Switch_Warning,
                WarningCodes.LimitSwitchTimeout));
        }
    }

    private void WhenCciHaltsCollection(object sender, CollectionHaltedEventArgs e)
    {
        IsCollectionHalted = e.IsHalted;
        CollectionHaltedMessage = e.Message;
    }

    private async void WhenEnabled(object sender, EnabledEventArgs e)
    {
        // HandleAsync wraps the work, so this async void handler does not pass exceptions back to
        // the raiser directly.
        await e.HandleAsync(async () =>
        {
            await EnsureHaltOnTareWarningIsDisabled().ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    private void WhenFlushCompletesAfterQueue(object? sender, EventArgs e)
    {
        // Detaches first, so the queued cycle is issued once even if PlotCompleted fires again.
        PlotCompleted -= WhenFlushCompletesAfterQueue;
        _hasQueuedCycle = false;
        // Uses CollectionMode as it is when the flush completes, not the mode of the original
        // request.
        Task.Run(() => CycleImmediate(CollectionMode)).SafeFireAndForget(Logger);
    }

    private void WhenTareCheckCompletes(object sender, EventArgs e)
    {
        OnTareCheckComplete();
    }

    /// <summary>
    /// Builds one flat dictionary in which a later key overwrites an earlier one of the same name.
    /// Any exception stops collection, and the entries gathered so far are returned.
    /// </summary>
    public virtual IReadOnlyDictionary<string, object> GetSessionData()
    {
        var dataDictionary = new Dictionary<string, object>();

        try
        {
            if (MoistureCurveConfigurable.ActiveCurve != null)
            {
                dataDictionary["ActiveCurve"] = MoistureCurveConfigurable.ActiveCurve.Name;
                dataDictionary["CalibrationTemperature"] = MoistureCurveConfigurable.ActiveCurve.CalibrationTemperature;
                dataDictionary["TemperatureCoefficient"] = MoistureCurveConfigurable.ActiveCurve.TemperatureCoefficient;
                dataDictionary["EffectiveCupVolume"] = MoistureCurveConfigurable.ActiveCurve.EffectiveCupVolume;
                dataDictionary["ChamberInsertsCount"] = MoistureCurveConfigurable.ActiveCurve.ChamberInsertsCount;
                dataDictionary["M2GrainModel"] = MoistureCurveConfigurable.ActiveCurve.M2GrainModel;
                dataDictionary["M2Offset"] = MoistureCurveConfigurable.ActiveCurve.M2Offset;

                var moisturePoints = MoistureCurveConfigurable?.ActiveCurve?.MoisturePoints;

                if (moisturePoints != null && moisturePoints.Any())
                {
                    // Points are joined without separators, so (18.5, 2.1) and (22, 2.4) give
                    // "[18.5,2.1][22,2.4]", formatted with the current culture.
                    var result =
                        string.Join(string.Empty, moisturePoints.Select(p => $"[{p.Moisture},{p.Voltage}]"));

                    dataDictionary["ActiveCurve_Points"] = result;
                }
            }
            else
            {
                // A marker string stands in for the name when no curve is active, and no other
                // curve keys are added.
                dataDictionary["ActiveCurve"] = "Moisture Curve Disabled";
            }

            foreach (var actuator in Actuators)
            {
                if (actuator is IVCGActuator vcgActuator)
                {
                    // Only VCG actuators of a real type contribute three timing keys each, named
                    // after the actuator.
                    if (vcgActuator.ActuatorType != ActuatorType.None)
                    {
                        dataDictionary[vcgActuator.Name + " OST"] = vcgActuator.OpenStateTime;
                        dataDictionary[vcgActuator.Name + " OTT"] = vcgActuator.OpenTransitionTime;
                        dataDictionary[vcgActuator.Name + " CTT"] = vcgActuator.CloseTransitionTime;
                    }
                }
            }

            // Actuator categories and groups are excluded, and a null Settings yields an empty
            // list.
            var settings =
                (Settings?.Where(settingCategory => settingCategory.CategoryName != "Actuator")
                    .SelectMany(settingCategory => settingCategory.PropertyGroups)
                    .Where(group => group.GroupName != "Actuator")
                    .SelectMany(group => group.Properties) ?? Enumerable.Empty<IDeviceSetting>()).ToList();

            foreach (var setting in settings)
            {
                // Values are converted to display units and have no unit suffix, unlike the Info
                // entries below.
                dataDictionary[setting.Name] = DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(setting);
            }

            dataDictionary["DisplayUnits"] = DevicePropertyFormatter.DisplayUnits.ToString();

            var info = Info?.SelectMany(infoCategory => infoCategory.PropertyGroups)
                           .SelectMany(group => group.Properties) ??
                       Enumerable.Empty<IDeviceProperty>();

            foreach (var item in info)
            {
                // Info values get a space and the short display-unit name, such as "12.5 lb".
                dataDictionary[item.Name] =
                    DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(item) + " " +
                    DevicePropertyFormatter.ConvertToDisplayUnitsShort(item.DevicePropertyUnits);
            }
        }
        catch (Exception ex)
        {
            Log.ErrorOccurredWhileCollectingH3SpecificSessionData(Logger, ex);
        }

        return dataDictionary;
    }

    private sealed partial class Synchronizer
    {
        /// <summary>
        /// Signals completion on _gate; the data gate is set separately by NotifyDataReceived.
        /// </summary>
        public void NotifyComplete() => _gate.Set();

        public void NotifyDataReceived() => _dataGate.Set();

        public void Reset()
        {
            // Clears both gates together, so waits on either one block until the next
            // notification.
            _gate.Reset();
            _dataGate.Reset();
        }

        public async ValueTask<bool> WaitForCompletion(TimeSpan timeout)
        {
            // The timeout is applied by a token source that cancels after the given span and is
            // disposed once the token-based wait returns.
            using var tokenSource = new CancellationTokenSource(timeout);
            return await WaitForCompletion(tokenSource.Token).ConfigureAwait(false);
        }
    }
}
