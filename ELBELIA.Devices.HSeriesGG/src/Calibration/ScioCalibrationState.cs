/*
 * Models a guided self-test of the H3's SCiO module as a chain of calibration states. Each state
 * holds a prompt message, a CanTransition flag and, when given a search string, a video path, and
 * its Transition builds the next state from the same H3 and logger factory. Only Step4ReferenceCap
 * touches the device: it runs a self-test scan, turns the outcome into a next-state or failure
 * transition, and then resets and reconnects the sensor whatever the outcome.
 * Step7ReconnectAirlines ends the chain by refusing to transition and returning null.
 */
using ELBELIA.Alta.Calibration;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Properties;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices.HSeriesGG.Calibration
{
    /// <summary>
    /// Shared base for every state in the chain; subclasses only choose the flag, the message
    /// resource and the video search string.
    /// </summary>
    public abstract class ScioCalibrationState : CalibrationState
    {
        protected ScioCalibrationState(bool canTransition, string message, string videoSearchString, IH3GrainGage h3, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            CanTransition = canTransition;
            Message = message;
            // H3 must be assigned before the video lookup below, because FindResourceFile is
            // passed H3.
            H3 = h3 ?? throw new ArgumentNullException(nameof(h3));
            // A null or blank search string leaves VideoPath unset, as StartScioSelfTest does by
            // passing null.
            if(!string.IsNullOrWhiteSpace(videoSearchString))
            {
                VideoPath = DeviceResources.FindResourceFile(H3, videoSearchString);
            }
        }

        protected IH3GrainGage H3 { get; }
    }

    /// <summary>
    /// Entry state: shows the begin message without a video and advances to Step1RemoveAirlines
    /// with no device work.
    /// </summary>
    public class StartScioSelfTest : ScioCalibrationState
    {
        public StartScioSelfTest(IH3GrainGage h3, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : base(true, Resources.SCiOSelfTest_BeginCalibrationMessage, null, h3, loggerFactory)
        { }

        public override System.Threading.Tasks.Task<ICalibrationStateTransition> Transition(System.Threading.CancellationToken cancellationToken)
        {
            return System.Threading.Tasks.Task.FromResult<ICalibrationStateTransition>(new CalibrationStateTransition(new Step1RemoveAirlines(H3, LoggerFactory)));
        }
    }

    public class Step1RemoveAirlines : ScioCalibrationState
    {
        /// <summary>
        /// The search strings "01" to "04" select the videos for steps 1 to 4; steps 5, 6 and 7
        /// pass "03", "02" and "01" again, so their lookups repeat those of steps 3, 2 and 1.
        /// </summary>
        public Step1RemoveAirlines(IH3GrainGage h3, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : base(true, Resources.SCiOSelfTest_RemoveAirlinesMessage, "01", h3, loggerFactory)
        { }

        public override System.Threading.Tasks.Task<ICalibrationStateTransition> Transition(System.Threading.CancellationToken cancellationToken)
        {
            return System.Threading.Tasks.Task.FromResult<ICalibrationStateTransition>(new CalibrationStateTransition(new Step2LoosenScrews(H3, LoggerFactory)));
        }
    }

    public class Step2LoosenScrews : ScioCalibrationState
    {
        public Step2LoosenScrews(IH3GrainGage h3, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : base(true, Resources.SCiOSelfTest_LoosenScrewsMessage, "02", h3, loggerFactory)
        { }

        public override System.Threading.Tasks.Task<ICalibrationStateTransition> Transition(System.Threading.CancellationToken cancellationToken)
        {
            return System.Threading.Tasks.Task.FromResult<ICalibrationStateTransition>(new CalibrationStateTransition(new Step3ExposeGlass(H3, LoggerFactory)));
        }
    }

    public class Step3ExposeGlass : ScioCalibrationState
    {
        public Step3ExposeGlass(IH3GrainGage h3, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : base(true, Resources.SCiOSelfTest_ExposeGlassMessage, "03", h3, loggerFactory)
        { }

        public override System.Threading.Tasks.Task<ICalibrationStateTransition> Transition(System.Threading.CancellationToken cancellationToken)
        {
            return System.Threading.Tasks.Task.FromResult<ICalibrationStateTransition>(new CalibrationStateTransition(new Step4ReferenceCap(H3, LoggerFactory)));
        }
    }

    public class Step4ReferenceCap : ScioCalibrationState
    {
        public Step4ReferenceCap(IH3GrainGage h3, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : base(true, Resources.SCiOSelfTest_PlaceReferenceCapMessage, "04", h3, loggerFactory)
        { }

        /// <summary>
        /// The message starts as the generic failure text and is replaced only when the scan
        /// returns an invalid result with a non-empty ClientReasons list containing a known reason.
        /// </summary>
        public override async System.Threading.Tasks.Task<ICalibrationStateTransition> Transition(System.Threading.CancellationToken cancellationToken)
        {
            string message = Resources.SCiOSelfTest_SelfTestFailedGenericMessage;
            ICalibrationStateTransition result;
            try
            {
                try
                {
                    // Any exception from the scan or its one-minute timeout wrapper, including one
                    // raised through the cancellation token, lands in the catch below and yields a
                    // failure with the generic message.
                    var selfTest = await H3.ScioModule.PerformSelfTestScan().WithTimeout(TimeSpan.FromMinutes(1), cancellationToken);
                    // A null scan result counts as a failure just like one with IsValid false.
                    if(selfTest == null || !selfTest.IsValid)
                    {
                        if(selfTest != null && selfTest.ClientReasons != null && selfTest.ClientReasons.Count > 0)
                        {
                            var reasons = selfTest.ClientReasons;
                            var reasonsString = message;
                            // Only the first match in this order counts: for reasons
                            // ["high_temperature", "external_light"] the external-light message
                            // wins, and unknown reasons keep the generic text.
                            if(reasons.Contains("external_light"))
                            {
                                reasonsString = Resources.SCiOSelfTest_SelfTestFailedExternalLightMessage;
                            }
                            else if(reasons.Contains("low_temperature"))
                            {
                                reasonsString = Resources.SCiOSelfTest_SelfTestFailedLowTemperatureMessage;
                            }
                            else if(reasons.Contains("high_temperature"))
                            {
                                reasonsString = Resources.SCiOSelfTest_SelfTestFailedHighTemperatureMessage;
                            }
                            message = reasonsString;
                        }

                        Logger.LogError("The self-test scan failed to validate");
                        // A failure transition carries the combined text, e.g. the failed label
                        // followed by the low-temperature message, plus an
                        // InvalidOperationException, and names no next state.
                        result = new CalibrationStateTransition($"{Resources.SCiOSelfTest_SelfTestFailed} {message}", new InvalidOperationException(Resources.SCiOSelfTest_SelfTestFailed));
                    }
                    else
                    {
                        // A valid scan is the only way on to Step5RemoveReferenceCap.
                        result = new CalibrationStateTransition(new Step5RemoveReferenceCap(H3, LoggerFactory));
                    }
                }
                catch(Exception ex)
                {
                    Logger.LogError(ex, "The self-test scan failed to validate");
                    result = new CalibrationStateTransition($"{Resources.SCiOSelfTest_SelfTestFailed} {message}", new InvalidOperationException(Resources.SCiOSelfTest_SelfTestFailed));
                }
            }
            finally
            {
                // We have to restart the connection to the SCiO after self-test.
                await RestartScioSensor();
            }

            // The result is returned only after the restart in the finally block has completed, on
            // success and on failure alike.
            return result;
        }

        /// <summary>
        /// Resets the module, then calls TryConnect(4, 5000); a false result or any exception is
        /// logged but never rethrown, so a failed restart cannot replace the self-test transition
        /// already chosen.
        /// </summary>
        private async System.Threading.Tasks.Task RestartScioSensor()
        {
            try
            {
                Logger.LogInformation("Restarting SCiO sensor after self-test.");
                await H3.ScioModule.ResetDevice();
                var success = await H3.ScioModule.TryConnect(4, 5000);
                if(!success)
                {
                    Logger.LogError("Failed to restart SCiO sensor after self-test.");
                }
            }
            catch(Exception ex)
            {
                Logger.LogError(ex, "Failed to restart SCiO sensor after self-test.");
            }
        }
    }

    public class Step5RemoveReferenceCap : ScioCalibrationState
    {
        public Step5RemoveReferenceCap(IH3GrainGage h3, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : base(true, Resources.SCiOSelfTest_RemoveReferenceCapMessage, "03", h3, loggerFactory)
        { }

        public override System.Threading.Tasks.Task<ICalibrationStateTransition> Transition(System.Threading.CancellationToken cancellationToken)
        {
            return System.Threading.Tasks.Task.FromResult<ICalibrationStateTransition>(new CalibrationStateTransition(new Step6TightenScrews(H3, LoggerFactory)));
        }
    }

    public class Step6TightenScrews : ScioCalibrationState
    {
        public Step6TightenScrews(IH3GrainGage h3, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : base(true, Resources.SCiOSelfTest_TightenScrewsMessage, "02", h3, loggerFactory)
        { }

        public override System.Threading.Tasks.Task<ICalibrationStateTransition> Transition(System.Threading.CancellationToken cancellationToken)
        {
            return System.Threading.Tasks.Task.FromResult<ICalibrationStateTransition>(new CalibrationStateTransition(new Step7ReconnectAirlines(H3, LoggerFactory)));
        }
    }

    public class Step7ReconnectAirlines : ScioCalibrationState
    {
        /// <summary>
        /// Final state: CanTransition is false, so the chain stops here.
        /// </summary>
        public Step7ReconnectAirlines(IH3GrainGage h3, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : base(false, Resources.SCiOSelfTest_ReconnectAirlinesMessage, "01", h3, loggerFactory)
        { }

        public override System.Threading.Tasks.Task<ICalibrationStateTransition> Transition(System.Threading.CancellationToken cancellationToken)
        {
            // Returns a completed task holding null rather than a transition object, since no
            // state follows.
            return System.Threading.Tasks.Task.FromResult<ICalibrationStateTransition>(null);
        }
    }
}
