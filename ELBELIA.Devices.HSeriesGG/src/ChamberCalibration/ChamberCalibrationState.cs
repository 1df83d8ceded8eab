/*
 * Base class for chamber calibration states. On top of what H2CalibrationState holds, it keeps the
 * H2ChamberCalibration that drives the run and a service provider, and it throws
 * ArgumentNullException when either is null.
 */
using ELBELIA.Devices.HSeriesGG.Calibration;
using ELBELIA.Devices.VCG;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.HSeriesGG.ChamberCalibration;

public abstract class ChamberCalibrationState : H2CalibrationState
{
    #region Constructors

    protected ChamberCalibrationState(IH2GrainGage grainGage, H2ChamberCalibration calibrator, IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        : base(grainGage, loggerFactory)
    {
        Calibrator = calibrator ?? throw new ArgumentNullException(nameof(calibrator));
        ServiceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
    }

    #endregion

    #region Properties

    protected H2ChamberCalibration Calibrator { get; }
    protected IServiceProvider ServiceProvider { get; }

    #endregion
}
