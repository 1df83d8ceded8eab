/*
 * Offers a SCiO self-test as a calibration on an H3 grain gage. StartCalibration returns the
 * StartScioSelfTest state, or throws NotSupportedException when the gage has no SCiO module.
 * Cancelling and completing only write a log entry, and no tare follows.
 */
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Properties;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices.HSeriesGG.Calibration;

public class ScioSelfTestCalibrator : ICalibrator
{
    private readonly IH3GrainGage _grainGage;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;

    public ScioSelfTestCalibrator(IH3GrainGage grainGage, ILoggerFactory loggerFactory)
    {
        _grainGage = grainGage ?? throw new ArgumentNullException(nameof(grainGage));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = _loggerFactory.CreateLogger<ScioSelfTestCalibrator>();
    }

    public string Name => Resources.SCiOSelfTest_CalibrationDisplayName;

    public bool TareOnCompletion => false;

    public bool Advanced => false;

    public Task CancelCalibration()
    {
        _logger.LogInformation("SCiO self-test calibration cancelled");
        return Task.CompletedTask;
    }

    public Task CompleteCalibration()
    {
        _logger.LogInformation("Completed SCiO self-test calibration");
        return Task.CompletedTask;
    }
    /// <summary>
    /// The module is checked each time a calibration starts, not when the calibrator is
    /// constructed.
    /// </summary>
    public ICalibrationState StartCalibration()
        => _grainGage.ScioModule == null
            ? throw new NotSupportedException("SCiO sensor not detected")
            : new StartScioSelfTest(_grainGage, _loggerFactory);
}
