/*
 * Builds and caches the calibration procedures offered for an H2 grain gauge. The list is created
 * on the first read of Calibrators and reused on later reads. When the concrete H2GrainGage raises
 * GrainGageTypeChanged, the cache is cleared and the next read rebuilds it for the new type. The
 * constructor rejects any null dependency.
 */
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.HSeriesGG.Calibration;
using ELBELIA.Devices.HSeriesGG.ChamberCalibration;
using ELBELIA.Devices.VCG;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace ELBELIA.Devices.HSeriesGG
{
  public class H2GatewayCalibrationProvider : ICalibratorProvider
  {
    private readonly PluginConfiguration _configuration;

    private readonly IAsyncDispatcher _dispatcher;

    private readonly IH2GrainGage _grainGage;

    private readonly ILoggerFactory _loggerFactory;

    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Null means the list has not been built yet or was cleared by a gauge type change.
    /// </summary>
    private IList<ICalibrator>? _calibrators;

    public H2GatewayCalibrationProvider(
        IH2GrainGage grainGage,
        IServiceProvider serviceProvider,
        PluginConfiguration configuration,
        IAsyncDispatcher dispatcher,
        ILoggerFactory loggerFactory)
    {
      _grainGage = grainGage ?? throw new ArgumentNullException(nameof(grainGage));
      _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
      _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
      _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
      _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
      // Only the concrete H2GrainGage exposes this event; with any other IH2GrainGage the cached
      // list is never reset.
      if (_grainGage is H2GrainGage h2GrainGage)
      {
        h2GrainGage.GrainGageTypeChanged += OnGrainGageTypeChanged;
      }
    }

    /// <inheritdoc/>
    public IList<ICalibrator> Calibrators
    {
      get
      {
        if (_calibrators != null)
        {
          return _calibrators;
        }
        // The field is assigned before it is filled, and the same mutable list is handed to
        // callers, so any change they make stays in the cache.
        _calibrators = new List<ICalibrator>();

        switch (_grainGage.GrainGageType)
        {
          // Every gauge type here gets the full set, plus the Scio self-test when the gauge is
          // also an H3.
          default:
            _calibrators.Add(new GatewaySlopeAndMotionCalibrator(_grainGage, _loggerFactory));
            _calibrators.Add(new GatewayWeightCalibration(_grainGage, _loggerFactory));
            _calibrators.Add(new GatewayTestWeightLoadCellCalibration(_grainGage, _loggerFactory));
            _calibrators.Add(new H2ChamberCalibration(_grainGage, _serviceProvider, _configuration, _dispatcher, _loggerFactory));
            // The Scio calibrator needs the IH3GrainGage interface, so it is added only when the
            // gauge implements it.
            if (_grainGage is IH3GrainGage gg3)
            {
              _calibrators.Add(new ScioSelfTestCalibrator(gg3, _loggerFactory));
            }
            break;
        }

        return _calibrators;
      }
    }

    public bool IsDiagnosticsEnabled { get; set; }

    /// <summary>
    /// The list is not rebuilt here; clearing it makes the next Calibrators read build the list for
    /// the new gauge type.
    /// </summary>
    private void OnGrainGageTypeChanged(object sender, DevicePropertyChangedEventArgs<GrainGageType> e) =>
        _calibrators = null;
  }
}
