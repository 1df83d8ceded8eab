namespace ELBELIA.Devices
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using IronPython.Runtime;

    using ELBELIA.Devices;
    using ELBELIA.Devices.Actuators;
    using ELBELIA.Devices.Commands;
    using ELBELIA.Devices.Scripting;
    using ELBELIA.Devices.VCG;
    using ELBELIA.Devices.VCG.Commands;

    /// <summary>
    /// Provides command handling for the H2 control module scripting interface.
    /// </summary>
    public static class H2PythonControlModule
    {
        public const int DefaultTimeout = 15000;
        private static readonly ManualResetEvent _canContinue = new ManualResetEvent(false);

        /// <summary>
        /// Script control methods for a VCG device.
        /// </summary>
        // ReSharper disable once InconsistentNaming
        public class H2Control
        {
            public H2Control(VCGDevice device, IScriptLogger logger)
            {
                this.Device = device ?? throw new ArgumentNullException("device");
                this.Logger = logger ?? throw new ArgumentNullException("logger");

                // Subscribing keeps this instance reachable from the device until Device_Disabled
                // removes the handler.
                this.Device.Disabled += this.Device_Disabled;
            }

            #region Direct Tare Control Methods (Using RPDO1)

            /// <summary>
            /// script tare weight wrapper for rpdo1.
            /// </summary>
            /// <param name="timeout">timeout in ms.</param>
            public void tare_weight(int timeout = DefaultTimeout)
            {
                this.Logger.Info("script tare weight");
                // Each tare and check method sends one RPDO1 command and blocks until the send
                // completes. The timeout argument is not used here.
                ScriptAsyncHelper.ToSynchronous(() => this.Device.VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.TareWeight));
            }

            /// <summary>
            /// script tare test weight wrapper for rpdo1.
            /// </summary>
            /// <param name="timeout">timeout in ms.</param>
            public void tare_test_weight(int timeout = DefaultTimeout)
            {
                this.Logger.Info("script tare test weight");
                ScriptAsyncHelper.ToSynchronous(() => this.Device.VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.TareTestWeight));
            }

            /// <summary>
            /// script tare level wrapper for rpdo1.
            /// </summary>
            /// <param name="timeout">timeout in ms.</param>
            public void tare_level(int timeout = DefaultTimeout)
            {
                this.Logger.Info("script tare level");
                ScriptAsyncHelper.ToSynchronous(() => this.Device.VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.TareLevelDetect));
            }

            /// <summary>
            /// script tare moisture wrapper for rpdo1.
            /// </summary>
            /// <param name="timeout">timeout in ms.</param>
            public void tare_moisture(int timeout = DefaultTimeout)
            {
                this.Logger.Info("script tare moisture");
                ScriptAsyncHelper.ToSynchronous(() => this.Device.VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.TareMoisture));
            }

            /// <summary>
            /// script tare all wrapper for rpdo1.
            /// </summary>
            /// <param name="timeout">timeout in ms.</param>
            public void tare_all(int timeout = DefaultTimeout)
            {
                this.Logger.Info("script tare all");
                ScriptAsyncHelper.ToSynchronous(() => this.Device.VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.TareAll));
            }

            /// <summary>
            /// script tare check all wrapper for rpdo1.
            /// </summary>
            /// <param name="timeout">timeout in ms.</param>
            public void tare_check_all(int timeout = DefaultTimeout)
            {
                this.Logger.Info("script tare check all");
                ScriptAsyncHelper.ToSynchronous(() => this.Device.VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.CheckTareAll));
            }

            /// <summary>
            /// script tare check weight wrapper for rpdo1.
            /// </summary>
            /// <param name="timeout">timeout in ms.</param>
            public void check_weight(int timeout = 5000)
            {
                this.Logger.Info("script tare check weight");
                ScriptAsyncHelper.ToSynchronous(() => this.Device.VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.CheckTareWeight));
            }

            /// <summary>
            /// script tare check test weight wrapper for rpdo1.
            /// </summary>
            /// <param name="timeout">timeout in ms.</param>
            public void check_test_weight(int timeout = 5000)
            {
                this.Logger.Info("script tare check test weight");
                ScriptAsyncHelper.ToSynchronous(() => this.Device.VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.CheckTareTestweight));
            }

            /// <summary>
            /// script tare check weight and moisture wrapper for rpdo1.
            /// </summary>
            /// <param name="timeout">timeout in ms.</param>
            public void check_weight_and_moisture(int timeout = 5000)
            {
                this.Logger.Info("script tare check test weight");
                ScriptAsyncHelper.ToSynchronous(() => this.Device.VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.CheckTareWeightMoisture));
            }

            /// <summary>
            /// script tare check weight and moisture and level wrapper for rpdo1.
            /// </summary>
            /// <param name="timeout">timeout in ms.</param>
            public void check_weight_and_moisture_and_leveldetect(int timeout = 5000)
            {
                this.Logger.Info("script tare check test weight");
                ScriptAsyncHelper.ToSynchronous(() => this.Device.VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.CheckTareWeightMoistureLevel));
            }

            /// <summary>
            /// script tare moisture wrapper for rpdo1.
            /// </summary>
            /// <param name="timeout">timeout in ms.</param>
            public void check_moisture(int timeout = 5000)
            {
                this.Logger.Info("script tare check moisture");
                ScriptAsyncHelper.ToSynchronous(() => this.Device.VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.CheckTareMoisture));
            }

            #endregion

            #region General Methods

            /// <summary>
            /// Only these five flag combinations send a command. Any other combination, including
            /// all false, returns without sending anything.
            /// </summary>
            public void check_tare(bool check_weight_tare = true, bool check_moisture_tare = true,
                bool check_test_weight_tare = true, int timeout = 5000)
            {
                if (check_weight_tare && check_moisture_tare && check_test_weight_tare)
                {
                    this.tare_check_all(timeout);
                }
                else if (check_weight_tare && check_moisture_tare && !check_test_weight_tare)
                {
                    this.check_weight_and_moisture(timeout);
                }
                else if (check_weight_tare && !check_moisture_tare && !check_test_weight_tare)
                {
                    this.check_weight(timeout);
                }
                else if (!check_weight_tare && check_moisture_tare && !check_test_weight_tare)
                {
                    this.check_moisture(timeout);
                }
                else if (!check_weight_tare && !check_moisture_tare && check_test_weight_tare)
                {
                    this.check_test_weight(timeout);
                }
            }

            public void tare(int tare_option = TARE_ALL, int timeout = 10000)
            {
                // An unrecognised tare option sends nothing.
                switch (tare_option)
                {
                    case TARE_ALL:
                        this.tare_all(timeout);
                        break;
                    case TARE_WEIGHT:
                        this.tare_weight(timeout);
                        break;
                    case TARE_MOISTURE:
                        this.tare_moisture(timeout);
                        break;
                    case TARE_LEVEL_DETECTS:
                        this.tare_level(timeout);
                        break;
                    case TARE_TEST_WEIGHT:
                        this.tare_test_weight(timeout);
                        break;
                    default:
                        break;
                }
            }

            #endregion

            #region Cycle and Plot Processing

            /// <summary>
            /// script wrapper for wait cycle complete.
            /// </summary>
            /// <param name="timeout">timeout in ms.</param>
            public void wait_cycle_complete(int timeout = 15000)
            {
                var adjustedTimeout = timeout;
                // If this is a standard grain gage and there is only one cycle do not adjust the timeout.
                if (this.Device is H2GrainGage h2TripleGage)
                {
                    // If the timeout specified is the default script timeout and the gage uses multiple cycles (2 or 4) we should use the maximum
                    // timeout duration as the limit we wait for a cycle to complete so we don't raise implicit timeouts.
                    if (adjustedTimeout <= DefaultTimeout && h2TripleGage.MaxSubCycleCount > 1)
                    {
                        // Scales the wait by the number of sub-cycles. For example, the 15000 ms
                        // default with MaxSubCycleCount 4 gives 60000 ms. This only applies when
                        // the caller passed the default or less.
                        adjustedTimeout = adjustedTimeout * h2TripleGage.MaxSubCycleCount;

                        // A long evacuation delay replaces the scaled value. For example, with an
                        // EvacuationDelay of 70000 the 60000 becomes 70000.
                        if (h2TripleGage.Commands.WeightSensor.EvacuationDelay.Value >= adjustedTimeout)
                        {
                            adjustedTimeout = h2TripleGage.Commands.WeightSensor.EvacuationDelay.Value;
                        }

                        // Adds a fixed 5000 ms margin. An attached grain gage accessory then adds
                        // another 60000 ms, so the example becomes 70000 + 5000 + 60000 = 135000
                        // ms.
                        adjustedTimeout += 5000;

                        if (Device.AttachedDevices.OfType<IGrainGageAttachment>().Any())
                        {
                            adjustedTimeout += 60000;
                        }
                    }
                }

                // Any halt or asserted lock makes the wait unbounded. -1 is passed to
                // AwaitCycleComplete and logged as an infinite timeout.
                if (IsLocked() || IsLockAsserted())
                {
                    Logger.Debug("Indefinite cycle timeout since lock is present");
                    adjustedTimeout = -1;
                }

                while (true)
                {
                    if (adjustedTimeout == -1)
                    {
                        Logger.InfoFormatted(@"Waiting for cycle completion with infinite timeout");
                    }
                    else
                    {
                        Logger.InfoFormatted(@"Waiting for cycle completion with {0} ms timeout", adjustedTimeout);
                    }

                    // wait for StartCycleTask to complete or timeout after timeout seconds
                    try
                    {
                        // Returns true on completion. A false result or a TimeoutException both
                        // fall through to the retry check below.
                        if (ScriptAsyncHelper.ToSynchronous(() => this.Device.VcgCommands.H2StateInfo.AwaitCycleComplete(adjustedTimeout)))
                        {
                            break;
                        }
                    }
                    catch (TimeoutException)
                    {
                    }

                    // Keeps waiting only while the device is halted or the script runner prevents
                    // script timeouts. Otherwise RaiseScriptTimeout throws a ScriptException, so
                    // the return after it is never reached.
                    if (!(IsLocked() || Device.ScriptRunner.PreventScriptTimeout))
                    {
                        RaiseScriptTimeout(
                            VCG.Properties.Resources.H2Control_wait_cycle_complete_Script_timed_out_while_waiting_for_cycle_data_);
                        return;
                    }

                    Logger.Info("Waiting longer for cycle to complete since locks are present");
                }
            }

            /// <summary>
            /// script wrapper for wait subsample complete.
            /// </summary>
            /// <param name="timeout">timeout in ms.</param>
            public void wait_subsample_complete(int timeout = DefaultTimeout)
            {
                // A halted evacuation or cycle, or any asserted lock, makes the sub-sample wait
                // unbounded (-1).
                if (Device.VcgCommands.H2StateInfo.EvacHalted || Device.VcgCommands.H2StateInfo.CycleHalted || IsLockAsserted())
                {
                    Logger.Debug("Indefinite sub-sample timeout since lock is present");
                    timeout = -1;
                }

                while (true)
                {
                    if (timeout == -1)
                    {
                        Logger.InfoFormatted(@"Waiting for plot completion with infinite timeout");
                    }
                    else
                    {
                        Logger.InfoFormatted(@"Waiting for plot completion with {0} ms timeout", timeout);
                    }

                    // wait for StartCycleTask to complete or timeout after timeout seconds
                    try
                    {
                        if (ScriptAsyncHelper.ToSynchronous(() => Device.VcgCommands.H2StateInfo.AwaitSubCycleComplete(timeout)))
                        {
                            break;
                        }
                    }
                    catch (TimeoutException)
                    {
                    }

                    // Only a halt (IsLocked) keeps the loop going after a timeout. An asserted
                    // lock without a halt still ends in a ScriptException.
                    if (!this.IsLocked())
                    {
                        RaiseScriptTimeout(VCG.Properties.Resources.H2Control_wait_subsample_complete_Script_timed_out_while_waiting_for_subsample_completion_);
                        return;
                    }

                    Logger.Info("Waiting longer for sub-sample to complete since locks are present");
                }
            }

            /// <summary>
            /// script wrapper for get plot data.
            /// </summary>
            /// <param name="lockEvac">if true lock evacuation gates.</param>
            /// <param name="timeout">timeout in ms.</param>
            public void get_plot_data(bool lockEvac = true, int timeout = 15000)
            {
                // lock evac gates
                if (lockEvac)
                {
                    ScriptAsyncHelper.ToSynchronous(() => this.Device.VcgCommands.H2ControlCommands.Lock(CycleLock.EvacLock));
                }

                var sw = Stopwatch.StartNew();

                this.Logger.InfoFormatted("requesting cycle start via script with evac lock {0} timeout: {1}", lockEvac, timeout);

                // register to monitor cycle start
                this.Device.VcgCommands.H2StateInfo.VCGCycleStart += this.H2StateInfo_OnVCGCycleStart;
                try
                {
                    // request cycle
                    ScriptAsyncHelper.ToSynchronous(() => this.Device.VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.CycleRequest));

                    // wait for the event to complete
                    if (!_canContinue.WaitOne(timeout))
                    {
                        RaiseScriptTimeout(VCG.Properties.Resources.H2Control_wait_cycle_complete_Script_timed_out_while_waiting_for_cycle_data_);
                    }
                    // _canContinue is a manual-reset event shared by every H2Control instance, so
                    // it stays signalled until reset. Without this reset the next get_plot_data or
                    // process_calibration_sample call would return straight away.
                    _canContinue.Reset();

                    this.Logger.InfoFormatted("script cycle request completed in {0} ms", sw.ElapsedMilliseconds);
                }
                finally
                {
                    // Unsubscribes even when sending fails, so a later cycle start does not set
                    // _canContinue for a caller that is no longer waiting.
                    this.Device.VcgCommands.H2StateInfo.VCGCycleStart -= this.H2StateInfo_OnVCGCycleStart;
                }
            }

            /// <summary>
            /// script wrapper for completing plot data, removing the evacuation lock if present.
            /// </summary>
            /// <param name="timeout">timeout in ms.</param>
            public void complete_plot_data_and_tare_check(int timeout = DefaultTimeout)
            {
                // Releases the evacuation lock first. While any lock is asserted,
                // wait_plot_complete waits with no limit.
                if (IsLockAsserted())
                {
                    Logger.Info("requesting removal of cycle evac lock via script.");
                    ScriptAsyncHelper.ToSynchronous(() => this.Device.VcgCommands.H2ControlCommands.Unlock(CycleLock.EvacLock));
                }

                // Plot completion is only awaited in Plot collection mode. Other modes go straight
                // to the external-process wait.
                if (Device.CollectionMode == CollectionMode.Plot)
                {
                    wait_plot_complete(false, timeout);
                }

                AwaitExternalProcesses(timeout);
            }

            /// <summary>
            /// script wrapper for process calibration sample.
            /// </summary>
            /// <param name="knownMoisture">The known moisture.</param>
            /// <param name="knownTestWeight">The known test weight.</param>
            /// <param name="timeout">The timeout.</param>
            public void process_calibration_sample(double knownMoisture = -1, double knownTestWeight = -1, int timeout = 15000)
            {
                // Only IH2GrainGage devices expose Calibration commands. Other devices get a
                // ScriptException before anything is subscribed.
                var device = Device as IH2GrainGage;
                if (device == null)
                {
                    throw new ScriptException("Current graingage type cannot process a calibration sample");
                }

                var sw = Stopwatch.StartNew();

                Logger.InfoFormatted("requesting process calibration sample via script with timeout: {0}", timeout);

                // register to monitor cycle start
                device.Commands.Calibration.CalibrationStateChanged += Calibration_CalibrationStateChanged;
                try
                {
                    // convert moisture and test weight to known values if not prescribed
                    double? convertedKnownMoisture = knownMoisture < 0 ? null : knownMoisture;
                    double? convertedKnownTestWeight = knownTestWeight < 0 ? null : knownTestWeight;

                    ScriptAsyncHelper.ToSynchronous(() => device.Commands.Calibration.ProcessSample(convertedKnownMoisture, convertedKnownTestWeight));

                    // wait for the event to complete
                    if (!_canContinue.WaitOne(timeout))
                    {
                        RaiseScriptTimeout("Script timed out while waiting for the calibration sample to be processed.");
                    }
                    // Resets the shared manual-reset event so the next waiter does not pass
                    // through on this signal.
                    _canContinue.Reset();

                    Logger.InfoFormatted("script cycle request completed in {0} ms", sw.ElapsedMilliseconds);
                }
                finally
                {
                    // Detached in finally so later calibration state changes do not signal an
                    // unrelated wait.
                    device.Commands.Calibration.CalibrationStateChanged -= Calibration_CalibrationStateChanged;
                }
            }

            /// <summary>
            /// script wrapper for wait plot data.
            /// </summary>
            /// <param name="observer">observer to wait for the data.</param>
            public void wait_plot_data(int observer = 1)
            {
                Logger.Debug("Awaiting plot data received via script.");

                // The current plot and VCG cycle are read when the wait starts, so the wait is for
                // data belonging to the plot in progress at that moment.
                ScriptAsyncHelper.ToSynchronous(() => Device.AwaitDataReceived(GrainGageDataType.Plot,
                    Device.CurrentPlot, observer, Device.CurrentPlot, Device.CurrentVCGCycle));
            }

            /// <summary>
            /// script wrapper for wait plot complete.
            /// </summary>
            /// <param name="isRight">if true waits for a 'right side' plot rather than main plot</param>
            /// <param name="timeout">timeout in ms.</param>
            public void wait_plot_complete(bool isRight = false, int timeout = 15000)
            {
                var adjustedTimeout = timeout;
                // If this is a standard grain gage and there is only one cycle do not adjust the timeout.
                if (this.Device is H2GrainGage h2TripleGage)
                {
                    // If the timeout specified is the default script timeout and the gage uses multiple cycles (2 or 4) we should use the maximum
                    // timeout duration as the limit we wait for a cycle to complete so we don't raise implicit timeouts.
                    if (adjustedTimeout <= DefaultTimeout)
                    {
                        // If this is a triple gage which has more than two cycles we should attempt to wait longer for the cycle to complete.
                        if (h2TripleGage.MaxSubCycleCount > 1)
                        {
                            adjustedTimeout = adjustedTimeout * h2TripleGage.MaxSubCycleCount;
                        }
                    }

                    // Unlike the sub-cycle scaling, this check runs for any timeout. For example,
                    // an EvacuationDelay of 40000 against 30000 gives 40000 + 3000 = 43000 ms.
                    if (h2TripleGage.Commands.WeightSensor.EvacuationDelay.Value >= adjustedTimeout)
                    {
                        adjustedTimeout = h2TripleGage.Commands.WeightSensor.EvacuationDelay.Value + 3000;
                    }
                }

                // Lock denotes we're waiting for a user to remove a LCD
                if (IsLocked() || IsLockAsserted())
                {
                    Logger.Info("Indefinite plot timeout since lock is present");
                    adjustedTimeout = -1;
                }

                while (true)
                {
                    if (adjustedTimeout == -1)
                    {
                        Logger.InfoFormatted(@"Waiting for plot completion with infinite timeout");
                    }
                    else
                    {
                        Logger.InfoFormatted(@"Waiting for plot completion with {0} ms timeout", adjustedTimeout);
                    }

                    // wait for StartCycleTask to complete or timeout after timeout seconds
                    try
                    {
                        if (ScriptAsyncHelper.ToSynchronous(
                            () => Device.VcgCommands.H2StateInfo.AwaitPlotCompletion(adjustedTimeout, isRight)))
                        {
                            Logger.Debug("Finished awaiting script plot complete");
                            break;
                        }
                    }
                    catch (TimeoutException)
                    {
                    }

                    // Always allow an infinite timeout if we are in flush since we can not anticipate hopper configuration and weigh bucket capacity
                    // to determine if a flush will be required.
                    if (!IsLocked() && !Device.VcgCommands.H2StateInfo.FlushPending && !Device.VcgCommands.H2StateInfo.Flushing)
                    {
                        RaiseScriptTimeout(
                            VCG.Properties.Resources.H2Control_wait_plot_complete_Script_timed_out_while_waiting_for_plot_completion_);
                        return;
                    }

                    Logger.Info("Waiting longer for locks to be removed or flush to complete so plot can finish");
                }
            }

            /// <summary>
            /// script wrapper for wait cycle data.
            /// </summary>
            /// <param name="observer">first observer for the data.</param>
            public void wait_cycle_data(int observer = 1)
            {
                this.Logger.DebugFormatted("Awaiting cycle data received via script. currentCycle {0}", this.Device.CurrentCycle);

                // The cycle number is captured at call time, so data that arrives for a later
                // cycle belongs to a different wait.
                ScriptAsyncHelper.ToSynchronous(() => this.Device.AwaitDataReceived(GrainGageDataType.Cycle,
                    this.Device.CurrentCycle, observer, this.Device.CurrentPlot, this.Device.CurrentVCGCycle));
            }

            #endregion

            #region Individual Actuator and Device Action Script Methods

            public ELBELIA.Devices.Commands.CommandHandlerWaitResult enter_glean(int timeout = DefaultTimeout)
            {
                this.Logger.Info("entering glean from script");
                // Only triple gages drive the gates and hoppers. Every other gage just has the
                // gateway mode switched.
                if (Device.GrainGageType == GrainGageType.Triple && 
                    Device is H2GrainGage h2Triple)
                {
                    // Isolation is read here without a null check, so a triple gage is expected to
                    // always have an Isolation actuator object, even one of type None.
                    bool hasDynamicIsolation = h2Triple.Actuators.Isolation.ActuatorType != ActuatorType.None;
                    var action = new[]
                    {
                        (Func<Task>)(() => h2Triple.Actuators.TopGate?.Open() ?? Task.CompletedTask),
                        (Func<Task>)(() => h2Triple.Actuators.BottomGate?.Open() ?? Task.CompletedTask),
                        (Func<Task>)(() => h2Triple.Actuators.Evacuation?.Open() ?? Task.CompletedTask),
                        (Func<Task>)(() => h2Triple.Actuators.LeftHopper?.Open() ?? Task.CompletedTask),
                        (Func<Task>)(() => h2Triple.Actuators.RightHopper?.Open() ?? Task.CompletedTask),
                        (Func<Task>)(() => h2Triple.Actuators.Right2Hopper?.Open() ?? Task.CompletedTask),
                        (Func<Task>)(() => h2Triple.Actuators.Separator?.Close() ?? Task.CompletedTask)
                    };
                    if (hasDynamicIsolation)
                    {
                        // The isolation actuator is appended last, and only when it has a real
                        // actuator type.
                        action = action.Concat(new[] { (Func<Task>)(() => h2Triple.Actuators.Isolation?.Open() ?? Task.CompletedTask) }).ToArray();
                    }

                    try
                    {
                        ScriptAsyncHelper.ToSynchronous(action);
                    }
                    catch
                    {
                        // If any actuator command fails, the method returns before the gateway
                        // mode is changed, so the gateway never enters glean with gates half set.
                        return CommandHandlerWaitResult.Abort;
                    }
                }

                try
                {
                    // The gateway switches to glean only after all actuator commands have
                    // completed.
                    ScriptAsyncHelper.ToSynchronous(() => Device.VcgCommands.H2ControlCommands.Send(GatewayCollectionMode.Glean));

                    return CommandHandlerWaitResult.Success;
                }
                catch
                {
                    return CommandHandlerWaitResult.Abort;
                }
            }

            public ELBELIA.Devices.Commands.CommandHandlerWaitResult exit_glean(int timeout = DefaultTimeout)
            {
                this.Logger.Info("exiting glean from script");
                if (Device.GrainGageType == GrainGageType.Triple && 
                    Device is H2GrainGage h2Triple)
                {
                    // Mirrors enter_glean. Each actuator is driven to the opposite state, and the
                    // separator is opened instead of closed.
                    var hasDynamicIsolation = h2Triple.Actuators.Isolation.ActuatorType != ActuatorType.None;
                    var action = new[]
                    {
                        (Func<Task>)(() => h2Triple.Actuators.TopGate?.Close() ?? Task.CompletedTask),
                        (Func<Task>)(() => h2Triple.Actuators.BottomGate?.Close() ?? Task.CompletedTask),
                        (Func<Task>)(() => h2Triple.Actuators.Evacuation?.Close() ?? Task.CompletedTask),
                        (Func<Task>)(() => h2Triple.Actuators.LeftHopper?.Close() ?? Task.CompletedTask),
                        (Func<Task>)(() => h2Triple.Actuators.RightHopper?.Close() ?? Task.CompletedTask),
                        (Func<Task>)(() => h2Triple.Actuators.Right2Hopper?.Close() ?? Task.CompletedTask),
                        (Func<Task>)(() => h2Triple.Actuators.Separator?.Open() ?? Task.CompletedTask),
                    };
                    if (hasDynamicIsolation)
                    {
                        action = action.Concat(new[] { (Func<Task>)(() => h2Triple.Actuators.Isolation?.Close() ?? Task.CompletedTask) }).ToArray();
                    }

                    try
                    {
                        ScriptAsyncHelper.ToSynchronous(action);
                    }
                    catch
                    {
                        return CommandHandlerWaitResult.Abort;
                    }
                }

                try
                {
                    // Returns the gateway to the mode matching the device's collection mode.
                    // Anything other than Plot goes back to Strip.
                    if (Device.CollectionMode == CollectionMode.Plot)
                    {
                        ScriptAsyncHelper.ToSynchronous(() => Device.VcgCommands.H2ControlCommands.Send(GatewayCollectionMode.Plot));
                    }
                    else
                    {
                        ScriptAsyncHelper.ToSynchronous(() => Device.VcgCommands.H2ControlCommands.Send(GatewayCollectionMode.Strip));
                    }

                    return CommandHandlerWaitResult.Success;
                }
                catch
                {
                    return CommandHandlerWaitResult.Abort;
                }
            }
            /// <summary>
            /// script wrapper for close.
            /// </summary>
            /// <param name="actuator">actuator to be closed.</param>
            /// <param name="timeout">timeout in ms.</param>
            public void close(ActuatorCommands actuator, int timeout = DefaultTimeout)
            {
                Logger.InfoFormatted("Closing {0}.", actuator.Name);
                ScriptAsyncHelper.ToSynchronous(actuator.Close);
                AwaitExternalProcesses(timeout);
            }

            /// <summary>
            /// script wrapper for open.
            /// </summary>
            /// <param name="actuator">actuator to be opened.</param>
            /// <param name="open_state_time">time to stay in open state.</param>
            /// <param name="timeout">timeout in ms.</param>
            public void open(ActuatorCommands actuator, int open_state_time = -1, int timeout = DefaultTimeout)
            {
                Logger.InfoFormatted("Opening {0}.", actuator.Name);
                ScriptAsyncHelper.ToSynchronous(actuator.Open);

                // either wait for the specified time or on the actuator
                if (open_state_time == -1)
                {
                    wait_for_open_state(actuator);
                }
                else if (open_state_time > 0)
                {
                    Thread.Sleep(open_state_time);
                }

                AwaitExternalProcesses(timeout);
            }

            /// <summary>
            /// script wrapper for cycle.
            /// </summary>
            /// <param name="actuator">actuator to be cycled.</param>
            /// <param name="timeout">timeout in ms.</param>
            public void cycle(ActuatorCommands actuator, int timeout = DefaultTimeout)
            {
                Logger.InfoFormatted("Cycling {0}.", actuator.Name);
                ScriptAsyncHelper.ToSynchronous(actuator.Cycle);
                AwaitExternalProcesses(timeout);
            }

            /// <summary>
            /// script wrapper for a cycle request.
            /// </summary>
            /// <param name="block">if true waits for the cycle (and plot) to complete.</param>
            /// <param name="isRight">if true requests a 'right side' cycle.</param>
            /// <param name="timeout">timeout in ms.</param>
            public void cycle(bool block = false, bool isRight = false, int timeout = DefaultTimeout)
            {
                if (this.Device is H2GrainGage h2Gage)
                {
                    if (h2Gage.MaxSubCycleCount > 2)
                    {
                        // Multiplication happens first. For example, MaxSubCycleCount 4 gives
                        // 15000 * 4 - 1 = 59999 ms. A gage with 2 or fewer sub-cycles keeps the
                        // caller's timeout.
                        timeout = DefaultTimeout * h2Gage.MaxSubCycleCount - 1;
                    }

                    if (this.Device.HaltOnTareWarning || h2Gage.HaltOnLimitSwitchTimeout)
                    {
                        // When the gage may halt on warnings, the timeout is at least doubled with
                        // a floor of 30000 ms. For example, 59999 becomes 119998, and 15000
                        // becomes 30000.
                        timeout = Math.Max(timeout * 2, 30000);
                    }

                    if (h2Gage.Commands.WeightSensor.EvacuationDelay.Value >= timeout)
                    {
                        // Adds the whole evacuation delay when it is at least the current timeout.
                        // For example, 15000 with an EvacuationDelay of 20000 gives 35000 ms.
                        timeout += h2Gage.Commands.WeightSensor.EvacuationDelay.Value;
                    }
                }

                var sw = Stopwatch.StartNew();

                this.Logger.InfoFormatted("cycle requested via script with timeout {0}", timeout);

                // Set before the request is sent so the cycle request is issued for the requested
                // side.
                this.Device.VcgCommands.H2ControlCommands.CycleRight = isRight;
                ScriptAsyncHelper.ToSynchronous(() => this.Device.VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.CycleRequest));

                if (block)
                {
                    // Because timeouts above DefaultTimeout are not rescaled there, the value
                    // computed here is used as given, apart from a switch to infinite while
                    // locked.
                    wait_cycle_complete(timeout);

                    if (this.Device.CollectionMode == CollectionMode.Plot)
                    {
                        wait_plot_complete(isRight, timeout);
                    }

                    this.Logger.InfoFormatted("script cycle request completed in {0} ms", sw.ElapsedMilliseconds);
                }

                AwaitExternalProcesses(timeout);
            }

            /// <summary>
            /// script wrapper for close or cycle multiple actuators in a single command.
            /// </summary>
            /// <param name="actuations">list of actuator and action pairs.</param>
            public void multiple(System.Collections.Generic.IList<PythonTuple> actuations,
                int timeout = DefaultTimeout)
            {
                var actions = new System.Collections.Generic.List<Func<Task>>();
                foreach (PythonTuple actuation in actuations)
                {
                    // Each tuple is (actuator, action code). Its first element must be an
                    // ActuatorCommands and its second an int, or the casts throw.
                    var localActuator = (ActuatorCommands)actuation[0];

                    /*
                    open                = 0 
                    close               = 1
                    cycle               = 2
                    */
                    switch ((int)actuation[1])
                    {
                        case 0:
                            actions.Add(() =>
                            {
                                Logger.InfoFormatted("Opening {0}.", localActuator.Name);
                                return localActuator.Open();
                            });
                            break;
                        case 1:
                            actions.Add(() =>
                            {
                                Logger.InfoFormatted("Closing {0}.", localActuator.Name);
                                return localActuator.Close();
                            });
                            break;
                        case 2:
                            actions.Add(() =>
                            {
                                Logger.InfoFormatted("Cycling {0}.", localActuator.Name);
                                return localActuator.Cycle();
                            });
                            break;

                    }
                }
                // All collected commands are started together by ScriptAsyncHelper, then the
                // external-process wait runs once for the whole batch.
                ExecuteMultiple(actions, timeout);
            }


            /// <summary>
            /// script wrapper for open multiple actuators in a single command.
            /// </summary>
            /// <param name="actuators">list of actuators.</param>
            /// <param name="timeout">timeout in ms.</param>
            public void open_multiple(System.Collections.Generic.IList<ActuatorCommands> actuators, int timeout = DefaultTimeout)
            {
                // Selection is lazy. The Func delegates are created only when ExecuteMultiple
                // enumerates them, and each one logs just before driving its actuator.
                var actions = actuators.Select<ActuatorCommands, Func<Task>>(localActuator => () =>
                {
                    Logger.InfoFormatted("Opening {0}.", localActuator.Name);
                    return localActuator.Open();
                });
                ExecuteMultiple(actions, timeout);
            }

            /// <summary>
            /// script wrapper for close multiple actuators in a single command.
            /// </summary>
            /// <param name="actuators">list of actuators.</param>
            /// <param name="timeout">timeout in ms.</param>
            public void close_multiple(System.Collections.Generic.IList<ActuatorCommands> actuators, int timeout = DefaultTimeout)
            {
                var actions = actuators.Select<ActuatorCommands, Func<Task>>(localActuator => () =>
                {
                    Logger.InfoFormatted("Closing {0}.", localActuator.Name);
                    return localActuator.Close();
                });
                ExecuteMultiple(actions, timeout);
            }

            /// <summary>
            /// script wrapper for cycle multiple actuators in a single command.
            /// </summary>
            /// <param name="actuators">list of actuators.</param>
            /// <param name="timeout">timeout in ms.</param>
            public void cycle_multiple(System.Collections.Generic.IList<ActuatorCommands> actuators, int timeout = DefaultTimeout)
            {
                var actions = actuators.Select<ActuatorCommands, Func<Task>>(localActuator => () =>
                {
                    Logger.InfoFormatted("Cycling {0}.", localActuator.Name);
                    return localActuator.Cycle();
                });
                // Cycling waits with -1, which WaitOne treats as no limit, instead of the timeout
                // argument.
                ExecuteMultiple(actions, -1);
            }

            /// <summary>
            /// script wrapper for wait for opened state time.
            /// </summary>
            /// <param name="actuator">actuator to be opened.</param>
            public void wait_for_open_state(ActuatorCommands actuator)
            {
                // An OpenStateTime of zero or less means no dwell.
                if (actuator.OpenStateTime > 0)
                {
                    Thread.Sleep(actuator.OpenStateTime);
                }
            }

            /// <summary>
            /// script wrapper for initialize.
            /// </summary>
            /// <param name="timeout">timeout in ms.</param>
            public bool initialize(int timeout = DefaultTimeout)
            {
                Logger.Info("initializing VCG via script");

                try
                {
                    // A failure to send Initialize is reported as a warning and returns false
                    // without waiting for completion.
                    ScriptAsyncHelper.ToSynchronous(() => Device.VcgCommands.H2ControlCommands.Initialize());
                }
                catch
                {
                    Logger.Warn("Initialize command was not successful");
                    Device.NotifyWarningOccurred(new WarningEventArgs(VCG.Properties.Resources.H2Control_initialize_Timeout_waiting_for_initialization_to_complete));
                    return false;
                }
                // A send that succeeded can still time out while awaiting completion. That also
                // raises a warning, and the false result goes back to the script.
                var result = ScriptAsyncHelper.ToSynchronous(() => Device.VcgCommands.H2StateInfo.AwaitInitializeCompletion(timeout));
                if (!result)
                {
                    Logger.Warn("Timeout waiting for vcg initialization to complete");
                    Device.NotifyWarningOccurred(new WarningEventArgs(VCG.Properties.Resources.H2Control_initialize_Timeout_waiting_for_initialization_to_complete));
                }
                return result;
            }

            #endregion

            protected VCGDevice Device { get; }

            #region Private/Protected Methods

            protected IScriptLogger Logger { get; }

            public static H2Control Get(VCGDevice device, IScriptLogger logger)
            {
                logger.Debug("Retrieving VCG control module");
                // Caches one instance for all later calls. After the first call the device and
                // logger arguments are ignored until Device_Disabled clears the cache.
                return _control ?? (_control = new H2Control(device, logger));
            }

            public static H2Control Get(VCGDevice device, IScriptLogger logger, string typeName)
            {
                logger.DebugFormatted("Retrieving VCG control module {0}", typeName);

                // One instance per type name for the life of the process. Device_Disabled does not
                // remove entries from this dictionary.
                if (!_controlModules.ContainsKey(typeName))
                {
                    _controlModules.Add(typeName, new H2Control(device, logger));
                }
                
                return _controlModules[typeName];
            }

            private static H2Control _control;
            private static readonly System.Collections.Generic.Dictionary<string, H2Control> _controlModules = new System.Collections.Generic.Dictionary<string, H2Control>();

            /// <summary>
            /// Logs the error message and raises a script exception.
            /// </summary>
            /// <param name="errorMessage">The error message.</param>
            public void RaiseScriptTimeout(string errorMessage)
            {
                this.Logger.Error(errorMessage);
                // Always throws, so callers that follow this call with return never reach it.
                throw new ScriptException(errorMessage);
            }

            private void Device_Disabled(object sender, DisabledEventArgs e)
            {
                // Detaches so a disabled device does not keep this instance alive. Clearing
                // _control makes the next Get build an instance for the current device.
                this.Device.Disabled -= this.Device_Disabled;
                _control = null;
            }

            private void ExecuteMultiple(System.Collections.Generic.IEnumerable<Func<Task>> commands, int timeout)
            {
                // execute the set of commands
                ScriptAsyncHelper.ToSynchronous(commands);

                // wait for timeout
                AwaitExternalProcesses(timeout);
            }

            /// <summary>
            /// Elapses the time allotted for data processing to finish. This will only raise a warning if the plugin does not
            /// finish within the time allotted (15s)
            /// </summary>
            /// <param name="timeout">
            /// The timeout.
            /// </param>
            protected void AwaitExternalProcesses(int timeout = H2PythonControlModule.DefaultTimeout)
            {
                // With no attached processing handle the null-conditional yields null, which is
                // not equal to false, so there is no wait and no warning. A timeout of -1 waits
                // without limit.
                if (Device.AttachedDataProcessingHandle?.WaitOne(timeout) == false)
                {
                    this.Logger.Error("Timeout awaiting external process to complete.");
                    Device.NotifyWarningOccurred(
                        new WarningEventArgs(VCG.Properties.Resources.H2Control_AwaitExternalProcesses_Timeout_awaiting_data_to_be_processed_before_advancing_the_script));
                }
            }

            private void H2StateInfo_OnVCGCycleStart(object sender, VCGCycleEventArgs e)
            {
                // Only start events trigger the data wait. End events are ignored.
                if (e.IsStart)
                {
                    // The data wait runs off the event thread so the state notification is not
                    // blocked. _canContinue is set after cycle data arrives, which releases
                    // get_plot_data.
                    Task.Run(() =>
                    {
                        // wait for data received
                        wait_cycle_data();

                        // set the event vaiting allowing our thread to continue
                        _canContinue.Set();
                    }).SafeFireAndForget();
                }
            }

            private void Calibration_CalibrationStateChanged(object sender, DorneBex.Core.ValueChangedEventArgs<CalibrationCommands.State> e)
            {
                // Any state change other than EmptyCalibrationComplete releases the waiting
                // process_calibration_sample call.
                if (e.NewValue != CalibrationCommands.State.EmptyCalibrationComplete)
                {
                    _canContinue.Set();
                }
            }

            /// <summary>
            /// Lock requests made through control commands or the CCI module. A missing CCI module
            /// counts as not locked.
            /// </summary>
            private bool IsLockAsserted()
            {
                return Device.VcgCommands.H2ControlCommands.LockCycleEvac ||
                       Device.VcgCommands.H2ControlCommands.LockCycleStart ||
                       Device.VcgCommands.H2ControlCommands.LockPlotStart ||
                       (Device.CciModule?.LockCycleStart ?? false) ||
                       (Device.CciModule?.LockWeighBucket ?? false) ||
                       Device.VcgCommands.H2ControlCommands.LockCycleEvac;
            }

            /// <summary>
            /// Halts reported by the gage state, as distinct from lock requests made through
            /// commands.
            /// </summary>
            private bool IsLocked()
            {
                return Device.VcgCommands.H2StateInfo.EvacHalted ||
                       Device.VcgCommands.H2StateInfo.CycleHalted ||
                       Device.VcgCommands.H2StateInfo.LimitSwitchHalted ||
                       Device.VcgCommands.H2StateInfo.PlotHalted;
            }

            #endregion
        }

        #region Public Enumerations

        public const int TARE_ALL = 1;
        public const int TARE_WEIGHT = 2;
        public const int TARE_MOISTURE = 3;
        public const int TARE_LEVEL_DETECTS = 4;
        public const int TARE_TEST_WEIGHT = 6;

        public const int OPEN = 0;
        public const int CLOSE = 1;
        public const int CYCLE = 2;

        /// <summary>
        /// True when any actuator module reports address 65.
        /// </summary>
        public static bool has_actautor_module_2(VCGDevice device) => device.ActuatorModules.Any(a => a.Address == 65);

        public static void validate_actuator_module_2(VCGDevice device)
        {
            if (!has_actautor_module_2(device))
            {
                // Throws InvalidGrainGageException when no actuator module is at that address.
                throw new InvalidGrainGageException(ELBELIA.Devices.Properties.Resource.SecondActuatorRequiredInvalidGrainGageErrorMessage);
            }
        }
        #endregion
    }
}
