using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG.Commands;
using System.ComponentModel.DataAnnotations;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

#pragma warning disable SA1405

namespace ELBELIA.Devices.VCG;

/// <summary>
/// H2 grain gage contract, combining the VCG device with the H2 command set and the calibration
/// workflow.
/// </summary>
public interface IH2GrainGage : IVCGDevice, IHMGrainGage
{
    /// <summary>Gets the commands.</summary>
    /// <value>The commands.</value>
    public IH2VCGCommands Commands { get; }

    /// <summary>
    /// Gets the dsp tilt settings for the dsp module.
    /// </summary>
    DspTiltSettingsModule DspTiltSettingsModule { get; }

    /// <summary>
    /// Gets the grain measurement aggregator that gets readings
    /// from each supported module so they can be averaged
    /// for use by a data source provider that supports these multi-module aggregated values.
    /// </summary>
    H2MeasurementAggregator GrainMeasurementAggregator { get; }

    /// <summary>
    /// Folder from which the device scripts are loaded.
    /// </summary>
    string ScriptsPath { get; }

    int MaxSubCycleCount { get; }

    IDiagnosticLogger CalibrationLogger { get; set; }

    event EventHandler<SubCycleEventArgs> SubCycleStarted;

    event EventHandler<SubCycleEventArgs> SubCycleCompleted;

    /// <summary>
    /// Either known value may be null when only moisture or only test weight is being calibrated.
    /// </summary>
    Task ProcessCalibrationSample(double? knownMoisture, double? knownTestWeight);

    /// <summary>
    /// Runs a full stair stepping calibration cycle unattended.
    /// </summary>
    Task RunCalibrationCycle();
}
