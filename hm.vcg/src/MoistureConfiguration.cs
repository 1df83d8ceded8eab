/*
 * Keeps moisture curves in step between a grain gage device and a directory of curve files, and it
 * loads, lists, deletes and stores those files. A curve is stored on disk under its name with
 * either an .xml or an .m2m extension. When both files exist, GetCurve keeps the newer one and
 * deletes the other. The constructor subscribes to the device's Enabled event, which drives the
 * main flow: on a first enable the active curve is fetched from the device, compared with the
 * local file, and written to disk. Dispose removes that subscription.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.Properties;
using ELBELIA.Devices.Properties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG
{
    /// <summary>
    /// For handling Moisture curves.
    /// </summary>
    public class MoistureConfiguration : IMoistureCurveConfigurable, ICalibrationCycle, IGrainTypeInformationProvider
    {
        /// <summary>
        /// Records overwrites, removals, conflicts and skipped refreshes.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Called when a curve for an unsupported grain model is being activated.
        /// </summary>
        public event EventHandler<ActivatingUnsupportedGrainModelEventArguments>? ActivatingUnsupportedGrainModel;

        /// <summary>
        /// Called when a moisture curve has a conflict with the GGs versioon of the curve.
        /// </summary>
        public event EventHandler<MoistureCurveConflictEventArgs>? MoistureCurveConflict;

        /// <summary>
        /// Initializes a new instance of the <see cref="MoistureConfiguration"/> class.
        /// </summary>
        /// <param name="h2GrainGage">The gg that needs to be updated.</param>
        /// <param name="moistureCurveDirectory">The directory where the moisture curves exist.</param>
        /// <param name="calibrator">The pressure calibrator.</param>
        /// <param name="logger">A logger.</param>
        /// <exception cref="ArgumentNullException">When one of the required arguments is a null reference.</exception>
        public MoistureConfiguration(IH2GrainGage h2GrainGage, string moistureCurveDirectory, ICalibrator calibrator,
            ILogger<MoistureConfiguration> logger)
        {
            // The device and the logger are required, but the calibrator is stored without a null
            // check.
            H2 = h2GrainGage ?? throw new ArgumentNullException(nameof(h2GrainGage));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // An empty string is rejected as well as null, because every curve path is built by
            // combining a name with this directory.
            if (string.IsNullOrEmpty(moistureCurveDirectory))
            {
                throw new ArgumentNullException(nameof(moistureCurveDirectory));
            }

            MoistureCurveDirectory = moistureCurveDirectory;
            Calibrator = calibrator;

            // The device's event holds a delegate to this instance, so the handler keeps running
            // until Dispose removes it.
            H2.Enabled += WhenDeviceIsEnabled;
        }

        /// <inheritdoc />
        public IMoistureCurveProvider CurveProvider => H2.MoistureCurveProvider;

        /// <inheritdoc />
        public IH2GrainGage H2 { get; }

        /// <inheritdoc />
        public string MoistureCurveDirectory { get; }

        /// <inheritdoc />
        public bool IsLinearCurveDevice => true;

        /// <inheritdoc/>
        public string DisplayName => Resource.MoistureConfiguration_DisplayName_Moisture_Curves;

        /// <inheritdoc/>
        public string? SubTitle
        {
            get
            {
                // Stationary gages show no subtitle, and every other gage type shows the chamber
                // calibration subtitle.
                if (H2.GrainGageType == GrainGageType.Stationary)
                    return null;

                return Resource.MoistureConfiguration_SubTitle__Chamber_Calibrations_;
            }
        }

        /// <inheritdoc />
        public ICalibrator Calibrator { get; set; }

        /// <inheritdoc/>
        public MoistureCurve? ActiveCurve => H2.Commands.MoistureCurve.MoistureCurve;

        /// <inheritdoc />
        public IDataSourceProperty MoistureDataSource => H2.MoistureDataSource;

        /// <inheritdoc/>
        public IDeviceProperty MoistureProbeTemperatureProperty => H2.Commands.H2PlotData.ProbeTemperature;

        /// <inheritdoc/>
        public IDeviceProperty MoistureVoltageProperty => H2.Commands.H2PlotData.MoistureVoltage;

        /// <inheritdoc/>
        public IEnumerable<GrainTypeInformation> SupportedGrainTypeInformation => H2.Commands.MoistureGrainTypeDiscovery.SupportedGrainTypeInformation;

        /// <inheritdoc/>
        public IEnumerable<GrainTypeInformation> UnsupportedGrainTypeInformation => H2.Commands.MoistureGrainTypeDiscovery.UnsupportedGrainTypeInformation;

        /// <inheritdoc/>
        public IEnumerable<GrainTypeInformation> AvailableGrainTypeInformation => H2.Commands.MoistureGrainTypeDiscovery.AvailableGrainTypeInformation;

        /// <inheritdoc />
        public async Task ActivateCurve(string curveName)
        {
            // GetCurve throws FileNotFoundException when neither file exists, so activating a
            // missing curve by name never reaches the device.
            var curve = GetCurve(curveName);
            await ActivateCurve(curve);
        }

        /// <inheritdoc />
        public async Task ActivateCurve(MoistureCurve curve)
        {
            // The grain type information is queried first so that the unsupported list is filled
            // before the check below reads it.
            await QueryMoistureGrainTypeInformation();

            // A curve with grain model 0, or an empty unsupported list, skips the check. The event
            // only notifies its handlers, and activation continues whatever they do.
            if (curve.M2GrainModel != 0 && UnsupportedGrainTypeInformation?.FirstOrDefault() is not null)
            {
                var info = UnsupportedGrainTypeInformation.FirstOrDefault(i => i.GrainModel == curve.M2GrainModel);

                if (info is not null)
                {
                    var args = new ActivatingUnsupportedGrainModelEventArguments(info);
                    ActivatingUnsupportedGrainModel?.Invoke(this, args);
                }
            }

            // The curve is sent to the device even when the unsupported-model event was raised
            // above.
            await CurveProvider.LoadMoistureCurve(curve);
        }

        /// <inheritdoc />
        public Task DeleteCurve(string curveName)
        {
            // Both formats are removed so that the name drops out of
            // GetAvailableMoistureCurveNames. A missing file is skipped, so deleting an absent
            // curve does not throw.
            var path = Path.Combine(MoistureCurveDirectory, curveName + ".xml");

            if (File.Exists(path))
            {
                File.Delete(path);
            }

            path = Path.Combine(MoistureCurveDirectory, curveName + ".m2m");

            if (File.Exists(path))
            {
                File.Delete(path);
            }

            // All the work above is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public ImmutableList<string> GetAvailableMoistureCurveNames()
        {
            var curves = new List<string>();

            // A missing directory yields an empty list rather than an exception.
            if (!string.IsNullOrEmpty(MoistureCurveDirectory) && Directory.Exists(MoistureCurveDirectory))
            {
                curves.AddRange(Directory.EnumerateFiles(MoistureCurveDirectory, "*.xml")
                    .Select(Path.GetFileNameWithoutExtension));

                curves.AddRange(Directory.EnumerateFiles(MoistureCurveDirectory, "*.m2m")
                    .Select(Path.GetFileNameWithoutExtension));
            }

            // Distinct collapses a curve stored as both "A.xml" and "A.m2m" into the single name
            // "A".
            return curves.Distinct().ToImmutableList();
        }

        /// <inheritdoc/>
        public bool HasCurve(string curveName)
        {
            var m2Path = Path.Combine(MoistureCurveDirectory, curveName + ".xml");
            var binaryPath = Path.Combine(MoistureCurveDirectory, curveName + ".m2m");

            return File.Exists(m2Path) || File.Exists(binaryPath);
        }

        /// <inheritdoc />
        public MoistureCurve GetCurve(string curveName)
        {
            var xmlFile = Path.Combine(MoistureCurveDirectory, curveName + ".xml");
            var binaryFile = Path.Combine(MoistureCurveDirectory, curveName + ".m2m");

            var xmlExists = File.Exists(xmlFile);
            var binaryExists = File.Exists(binaryFile);

            // Write times decide which file survives. If the .m2m file was written later, the .xml
            // file is deleted and the binary file is read. Equal times take the other path, which
            // deletes the binary file and keeps the xml file.
            if (xmlExists && binaryExists)
            {
                var binaryIsNewer = File.GetLastWriteTime(binaryFile) > File.GetLastWriteTime(xmlFile);

                if (binaryIsNewer)
                {
                    File.Delete(xmlFile);
                    return MoistureCurve.Deserialize(binaryFile);
                }

                File.Delete(binaryFile);
                return MoistureCurve.Deserialize(xmlFile);
            }

            if (binaryExists)
            {
                return MoistureCurve.Deserialize(binaryFile);
            }

            if (xmlExists)
            {
                return MoistureCurve.Deserialize(xmlFile);
            }

            // The message is built from a resource format string, with the curve name inserted.
            throw new FileNotFoundException(string.Format(Resources.MoistureConfiguration_GetCurve_The_moisture_curve___0___does_not_exist_,
                curveName));
        }

        /// <inheritdoc />
        public async Task QueryMoistureGrainTypeInformation()
        {
            // The device is queried only when the first supported entry is missing or has grain
            // model 0. Once discovery holds a real model, this sends nothing.
            var grainType = SupportedGrainTypeInformation?.FirstOrDefault();

            if (grainType is null || grainType.GrainModel == 0)
            {
                await H2.Commands.MoistureGrainTypeDiscovery.SupportedGrainTypeCountProperty.QueryPropertyValue();
            }
        }

        /// <inheritdoc/>
        public async Task<bool> RefreshActiveCurve()
        {
            await QueryMoistureGrainTypeInformation();

            // Any exception from the retrieval is swallowed and reported as false.
            // WhenDeviceIsEnabled turns that false into a DeviceEnableException.
            try
            {
                await CurveProvider.RetrieveMoistureCurve();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <inheritdoc/>
        public Task RunCalibrationCycle()
        {
            return H2.RunCalibrationCycle();
        }

        /// <inheritdoc />
        public async Task UpdateCurve(MoistureCurve moistureCurve)
        {
            // The file name takes the curve's own Extension, so the curve object decides which
            // format is written.
            var path = Path.Combine(MoistureCurveDirectory, moistureCurve.Name + moistureCurve.Extension);

            if (File.Exists(path))
            {
                _logger.LogInformation("Overwritting moisture curve found at {Path}", path);
            }

            // For a curve with a non-zero grain model, an existing .xml file of the same name
            // triggers DeleteCurve. DeleteCurve removes both the .xml and the .m2m file, and the
            // Serialize call below then writes the new file.
            if (moistureCurve.M2GrainModel != 0)
            {
                var xmlPath = Path.Combine(MoistureCurveDirectory, moistureCurve.Name + ".xml");

                if (File.Exists(xmlPath))
                {
                    _logger.LogInformation("Removing previous version of the moisture curve found at {Path}", xmlPath);
                    await DeleteCurve(moistureCurve.Name);
                }
            }

            MoistureCurve.Serialize(path, moistureCurve);
        }

        /// <inheritdoc/>
        public bool ValidateCurveType(MoistureCurve moistureCurve)
        {
            // A SCiO curve is valid only on a SCiO sensor, and any other curve only on a sensor
            // that is not SCiO.
            if (moistureCurve.IsScio)
            {
                return H2.Commands.SystemInfo.MoistureSensorType == MoistureSensorType.SCiO;
            }
            else
            {
                return H2.Commands.SystemInfo.MoistureSensorType != MoistureSensorType.SCiO;
            }
        }

        /// <summary>
        /// Raises MoistureCurveConflict.
        /// </summary>
        /// <param name="e">The event args.</param>
        protected virtual void RaiseMoistureCurveConflict(MoistureCurveConflictEventArgs e)
        {
            MoistureCurveConflict?.Invoke(this, e);
        }

        /// <summary>
        /// Compares the device's active curve with the stored file of the same name, resolves any
        /// difference, and then makes the device curve the local copy. ActiveCurve must not be
        /// null, and the enable handler checks this before calling.
        /// </summary>
        protected async Task ValidateMoistureCurve()
        {
            // With no local file, control goes straight to storing the device curve at the end.
            if (HasCurve(ActiveCurve!.Name))
            {
                var localCurve = GetCurve(ActiveCurve!.Name);

                // When the curves match, nothing is written. A local curve marked invalid only
                // produces a warning asking for calibration.
                if (MoistureCurve.AreSame(localCurve, ActiveCurve))
                {
                    _logger.LogDebug("The local curve matches the GrainGage curve");

                    if (localCurve.IsInvalid)
                    {
                        var message = MoistureCurve.GetErrorMessage(localCurve);

                        H2.NotifyWarningOccurred(new WarningEventArgs(
                            Resources.MoistureConfiguration_ValidateMoistureCurve_Moisture_curve_is_invalid_and_needs_to_be_calibrated__ +
                            message, Resource.MoistureCurveError));
                    }

                    return;
                }

                _logger.LogWarning("Moisture curve conflict for curve: {CurveName}\n\n" +
                                   "Active GrainGage Curve:{GgCurve}\n" +
                                   "Local Stored Curve: {LocalCurve}",
                    ActiveCurve.Name,
                    ActiveCurve,
                    localCurve);

                // A handler may set Handled to take over the conflict, and then nothing is
                // activated, renamed or written.
                var args = new MoistureCurveConflictEventArgs(ActiveCurve!, localCurve);
                RaiseMoistureCurveConflict(args);

                if (args.Handled)
                {
                    return;
                }

                // If the device curve is invalid and the local curve is valid, the local curve is
                // pushed to the device and the local file is not overwritten. If both are invalid,
                // the normal conflict path below runs.
                if (ActiveCurve?.IsInvalid == true)
                {
                    if (!localCurve.IsInvalid)
                    {
                        _logger.LogWarning("The GrainGage curve conflicted with the local curve, but the graingage curve was invalid.  Updating GrainGage using the local curve");
                        _logger.LogInformation("Local Curve:\n{Curve}", localCurve);
                        await ActivateCurve(localCurve);
                        H2.NotifyWarningOccurred(new WarningEventArgs(
                            string.Format(Resource.CorruptGrainGageCurveUpdated, localCurve.Name)));
                        return;
                    }

                    _logger.LogError("Both the GrainGage curve and the local curve a corrupt");
                }

                // The local curve is renamed with the month, day and 12-hour clock hour, for
                // example "Wheat Mar-05 3PM", and saved under that name. This keeps it when the
                // device curve is written under the original name at the end. A second conflict in
                // the same hour produces the same name, and UpdateCurve overwrites that file.
                localCurve.Name = $"{localCurve.Name} {DateTime.Now:MMM-dd htt}";

                var errorArgs = new ErrorEventArgs(
                    string.Format(Resource.MoistureCurveConflictMessageFormat, ActiveCurve!.Name, localCurve.Name))
                {
                    Caption = Resource.MoistureCurveConflict,
                    CanRetry = false,
                    Abort = false,
                    IsWarning = true
                };

                // The conflict is reported as a warning that offers no retry and no abort.
                H2.NotifyErrorOccurred(errorArgs);
                await UpdateCurve(localCurve);
            }

            // Reached when there is no local file, or after a conflicting local curve was saved
            // under its new name. The device curve is written to disk under its own name.
            await UpdateCurve(ActiveCurve!);
        }

        private async void WhenDeviceIsEnabled(object? sender, EnabledEventArgs e)
        {
            // Reconnects and an explicit SkipSettingsRefresh both skip the refresh and the
            // validation entirely.
            if (e.IsReconnect)
            {
                _logger.LogWarning("Moisture curve refresh will be skipped because this is a reconnect");
                return;
            }

            if (H2.SkipSettingsRefresh)
            {
                _logger.LogWarning("Skipping moisture curve refresh due to explicit SkipSettingsRefresh");
                return;
            }

            // The refresh and the validation run as a delegate passed to e.HandleAsync. A
            // DeviceEnableException thrown here is raised inside that delegate.
            await e.HandleAsync(async () =>
            {
                bool moistureRetrieveCurveSuccess = await RefreshActiveCurve();

                if (!moistureRetrieveCurveSuccess)
                {
                    if (!e.IsReconnect)
                    {
                        throw new DeviceEnableException(Resources.MoistureConfiguration_WhenDeviceIsEnabled_Could_not_retrieve_moisture_curve___Possible_communiation_failure_);
                    }

                    _logger.LogWarning("Failed to refresh active moisture curve when device reconnected.");
                }
                else
                {
                    _logger.LogDebug("Retrieved moisture curve upon device enable. Validating curve");

                    // Validation runs only when the device reported a curve, because
                    // ValidateMoistureCurve dereferences ActiveCurve.
                    if (ActiveCurve is not null)
                    {
                        await ValidateMoistureCurve();
                    }
                }
            });
        }

        /// <summary>
        /// Removes the handler added in the constructor so the device no longer calls into this
        /// instance.
        /// </summary>
        public void Dispose()
        {
            H2.Enabled -= WhenDeviceIsEnabled;
        }
    }
}
