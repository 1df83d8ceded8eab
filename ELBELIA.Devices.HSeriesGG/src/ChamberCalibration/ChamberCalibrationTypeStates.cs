/*
 * Defines the start and sampling states of each chamber calibration type. Each start state hands
 * the shared base a fixed ChamberCalibrationType, whatever promptedFrom says. All of them except
 * the SCiO one run Load from their constructor. The sampling states derive from
 * ChamberCalibrationTypeSampleState: it writes the type and moisture model onto the calibrator
 * when built, and in Initialize it builds the cycle view, begins the calibration on the gauge and
 * waits for the AwaitingSample state. The subclasses differ only in their fixed type and in the
 * name they take from the calibrator.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Alta;
using ELBELIA.Alta.Calibration;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.HSeriesGG.ViewModels;
using ELBELIA.Devices.HSeriesGG.Views;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GrainModel = ELBELIA.Devices.GrainModel;

namespace ELBELIA.Devices.HSeriesGG.ChamberCalibration;

// The start state of each calibration type picked in the prompt: the chamber calibration start
// state fixed to that type, asking its name, inserts and model settings.

public class ChamberMoistureAdjustStartState : ChamberCalibrationStartState
{
    /// <summary>
    /// promptedFrom is accepted but never passed on. The null argument sits in the position where
    /// the SCiO start state passes its client.
    /// </summary>
    public ChamberMoistureAdjustStartState(IH2GrainGage grainGage, H2ChamberCalibration calibrator,
        IServiceProvider serviceProvider, ILoggerFactory loggerFactory, PluginConfiguration configuration,
        ChamberCalibrationType promptedFrom, MoistureCurve? baseCalibration, GrainModel m2GrainModel,
        IAsyncDispatcher dispatcher)
        : base(grainGage, calibrator, serviceProvider, loggerFactory, configuration,
            ChamberCalibrationType.MoistureAdjust, baseCalibration, m2GrainModel, null, dispatcher)
    {
        // Load runs as soon as the state is built; ChamberScioAdjustStartState leaves that call to
        // its caller.
        Load();
    }
}

public class ChamberMoistureCurveStartState : ChamberCalibrationStartState
{
    /// <summary>
    /// Same shape as the moisture adjust start state, with the type fixed to MoistureCurve.
    /// </summary>
    public ChamberMoistureCurveStartState(IH2GrainGage grainGage, H2ChamberCalibration calibrator,
        IServiceProvider serviceProvider, ILoggerFactory loggerFactory, PluginConfiguration configuration,
        ChamberCalibrationType promptedFrom, MoistureCurve? baseCalibration, GrainModel m2GrainModel,
        IAsyncDispatcher dispatcher)
        : base(grainGage, calibrator, serviceProvider, loggerFactory, configuration,
            ChamberCalibrationType.MoistureCurve, baseCalibration, m2GrainModel, null, dispatcher)
    {
        Load();
    }
}

public class ChamberTestWeightStartState : ChamberCalibrationStartState
{
    /// <summary>
    /// Has no dispatcher parameter; it resolves IAsyncDispatcher from the service provider, and
    /// GetRequiredService throws when none is registered.
    /// </summary>
    public ChamberTestWeightStartState(IH2GrainGage grainGage, H2ChamberCalibration calibrator,
        IServiceProvider serviceProvider, ILoggerFactory loggerFactory, PluginConfiguration configuration,
        ChamberCalibrationType promptedFrom, MoistureCurve? baseCalibration, GrainModel m2GrainModel)
        : base(grainGage, calibrator, serviceProvider, loggerFactory, configuration,
            ChamberCalibrationType.TestWeight, baseCalibration, m2GrainModel, null,
            serviceProvider.GetRequiredService<IAsyncDispatcher>())
    {
        Load();
    }
}

public class ChamberGrainModel2AdjustStartState : ChamberCalibrationStartState
{
    /// <summary>
    /// Fixed to M2Adjust; the grain model passed in goes to the base unchanged.
    /// </summary>
    public ChamberGrainModel2AdjustStartState(IH2GrainGage grainGage, H2ChamberCalibration calibrator,
        IServiceProvider serviceProvider, ILoggerFactory loggerFactory, PluginConfiguration configuration,
        ChamberCalibrationType promptedFrom, MoistureCurve? baseCalibration, GrainModel m2GrainModel,
        IAsyncDispatcher dispatcher)
        : base(grainGage, calibrator, serviceProvider, loggerFactory, configuration,
            ChamberCalibrationType.M2Adjust, baseCalibration, m2GrainModel, null, dispatcher)
    {
        Load();
    }
}

/// <summary>
/// SCiO offsets need the SCiO client, taken from the gauge's SCiO module as the calibrator does.
/// The caller runs Load.
/// </summary>
public class ChamberScioAdjustStartState : ChamberCalibrationStartState
{
    /// <summary>
    /// The grain model is read from the base calibration, or is GrainModel.None when there is no
    /// base calibration. The SCiO client is the ApiClient of the first ScioModule among the gauge's
    /// modules, and is null when there is no such module.
    /// </summary>
    public ChamberScioAdjustStartState(IH2GrainGage grainGage, H2ChamberCalibration calibrator,
        IServiceProvider serviceProvider, ILoggerFactory loggerFactory, PluginConfiguration configuration,
        ChamberCalibrationType promptedFrom, MoistureCurve? baseCalibration)
        : base(grainGage, calibrator, serviceProvider, loggerFactory, configuration,
            ChamberCalibrationType.ScioAdjust, baseCalibration, baseCalibration?.M2GrainModel ?? GrainModel.None,
            grainGage.DeviceModules.OfType<VCG.Scio.ScioModule>().FirstOrDefault()?.ApiClient,
            serviceProvider.GetRequiredService<IAsyncDispatcher>())
    {
    }
}

/// <summary>
/// The sampling state of one calibration type. On entry it shows the cycle view, begins the
/// chamber calibration on the gauge for the chosen model and waits until the gauge asks for a
/// sample; the samples are then run from the cycle view.
/// </summary>
public abstract class ChamberCalibrationTypeSampleState : ChamberCalibrationSampleState
{
    /// <summary>
    /// Kept for Initialize, which tells the gauge whether a base calibration exists.
    /// </summary>
    private readonly MoistureCurve? _baseCalibration;
    private readonly ChamberCalibrationType _type;
    /// <summary>
    /// _m2GrainModel and _modelType are sent to the gauge when the chamber calibration begins.
    /// </summary>
    private readonly GrainModel _m2GrainModel;
    private readonly MoistureModelType _modelType;

    /// <summary>
    /// The insert count becomes 0 when the calibrator has none. baseCalibration passes through the
    /// null-forgiving operator, so the base still receives null when there is no base curve.
    /// </summary>
    protected ChamberCalibrationTypeSampleState(string calibrationName, IH2GrainGage grainGage,
        H2ChamberCalibration calibrator, IServiceProvider serviceProvider, ILoggerFactory loggerFactory,
        ChamberCalibrationType type, MoistureCurve? baseCalibration, GrainModel m2GrainModel,
        MoistureModelType modelType)
        : base(calibrationName, calibrator.ChamberInsertsCount ?? 0, grainGage, calibrator, serviceProvider,
            loggerFactory, type, baseCalibration!)
    {
        _type = type;
        _baseCalibration = baseCalibration;
        _m2GrainModel = m2GrainModel;
        _modelType = modelType;
        // Written to the shared calibrator at construction, so it carries this state's type and
        // model before Initialize runs.
        calibrator.CalibrationType = type;
        calibrator.MoistureModel = modelType;
    }

    public override async Task Initialize()
    {
        var viewFactory = ServiceProvider.GetRequiredService<IViewFactory>();
        var viewModelLocator = ServiceProvider.GetRequiredService<IViewModelLocator>();
        // The view model gets its type set and is initialized before a view is bound to it.
        ViewModel = viewModelLocator.GetViewModel<ChamberCalibrationCycleViewModel>(MirusViewContext.Setup, true);
        ViewModel.CalibrationType = _type;
        // A calibrator with no SCiO constituents gets an empty array rather than null.
        ViewModel.Initialize(this, GrainGage, _type, Calibrator.ScioConstituents ?? Array.Empty<string>());
        var view = viewFactory.CreateView<ChamberCalibrationCycleView>();
        // The view is bound before it is exposed through View, so whoever reads View sees it with
        // its view model.
        view.BindViewModel(ViewModel);
        View = view;

        // The first flag is true only for EM2 and the second only for M2; any other model type
        // sends both as false. The last flag says whether a base curve exists. Example: M2 with a
        // base curve and 2 inserts sends false, true, the grain model, 2, true.
        await GrainGage.Commands.Calibration.BeginChamberCalibration(
            _modelType == MoistureModelType.EM2, _modelType == MoistureModelType.M2, _m2GrainModel,
            Calibrator.ChamberInsertsCount ?? 0, _baseCalibration is not null).ConfigureAwait(false);
        // Waits, bounded by the configured calibration command timeout, until the gauge reports
        // AwaitingSample; a non-null result describes the timeout.
        var timeout = await Wait(CalibrationCommands.State.AwaitingSample,
            Properties.Resource.CalibrationCommandTimeout, default).ConfigureAwait(false);
        if (timeout is not null)
        {
            // Initialize then fails with the timeout's message and exception, after View has
            // already been set.
            throw new CalibrationException(timeout.ErrorMessage, timeout.Exception);
        }
    }
}

public class ChamberMoistureAdjustState : ChamberCalibrationTypeSampleState
{
    /// <summary>
    /// configuration, previousCurveName and the nullable base are accepted; only the base is passed
    /// on. The samples are named by the calibrator's MoistureCurveName, asserted to be non-null.
    /// </summary>
    public ChamberMoistureAdjustState(IH2GrainGage grainGage, H2ChamberCalibration calibrator,
        IServiceProvider serviceProvider, ILoggerFactory loggerFactory, PluginConfiguration configuration,
        MoistureCurve? baseCalibration, GrainModel m2GrainModel, MoistureModelType modelType, string? previousCurveName)
        : base(calibrator.MoistureCurveName!, grainGage, calibrator, serviceProvider, loggerFactory,
            ChamberCalibrationType.MoistureAdjust, baseCalibration, m2GrainModel, modelType)
    {
    }
}

public class ChamberMoistureCurveState : ChamberCalibrationTypeSampleState
{
    /// <summary>
    /// Same as moisture adjust with the type fixed to MoistureCurve; the parameter order differs,
    /// so callers must match it.
    /// </summary>
    public ChamberMoistureCurveState(IH2GrainGage grainGage, H2ChamberCalibration calibrator,
        IServiceProvider serviceProvider, ILoggerFactory loggerFactory, MoistureCurve? baseCalibration,
        GrainModel m2GrainModel, MoistureModelType modelType, PluginConfiguration configuration)
        : base(calibrator.MoistureCurveName!, grainGage, calibrator, serviceProvider, loggerFactory,
            ChamberCalibrationType.MoistureCurve, baseCalibration, m2GrainModel, modelType)
    {
    }
}

public class ChamberGrainModelAdjustState : ChamberCalibrationTypeSampleState
{
    /// <summary>
    /// Fixed to M2Adjust; previousCurveName and configuration are not used.
    /// </summary>
    public ChamberGrainModelAdjustState(IH2GrainGage grainGage, H2ChamberCalibration calibrator,
        IServiceProvider serviceProvider, ILoggerFactory loggerFactory, PluginConfiguration configuration,
        MoistureCurve? baseCalibration, GrainModel m2GrainModel, MoistureModelType modelType, string? previousCurveName)
        : base(calibrator.MoistureCurveName!, grainGage, calibrator, serviceProvider, loggerFactory,
            ChamberCalibrationType.M2Adjust, baseCalibration, m2GrainModel, modelType)
    {
    }
}

public class ChamberScioAdjustState : ChamberCalibrationTypeSampleState
{
    /// <summary>
    /// Requires a base calibration, because its M2GrainModel is read directly; a null base throws
    /// while the base constructor's arguments are evaluated.
    /// </summary>
    public ChamberScioAdjustState(IH2GrainGage grainGage, H2ChamberCalibration calibrator,
        IServiceProvider serviceProvider, ILoggerFactory loggerFactory, PluginConfiguration configuration,
        MoistureCurve baseCalibration, MoistureModelType modelType, string? previousCurveName)
        : base(calibrator.MoistureCurveName!, grainGage, calibrator, serviceProvider, loggerFactory,
            ChamberCalibrationType.ScioAdjust, baseCalibration, baseCalibration.M2GrainModel, modelType)
    {
    }
}

/// <summary>
/// Test weight calibration samples against the moisture curve the gauge already runs; LoadCalibration
/// puts the base curve, when there is one, on the gauge first.
/// </summary>
public class ChamberTestWeightState : ChamberCalibrationTypeSampleState
{
    /// <summary>
    /// Kept here because the base class keeps its own copy private, and LoadCalibration needs it.
    /// </summary>
    private readonly MoistureCurve? _baseCalibration;

    /// <summary>
    /// Named by the calibrator's TestWeightCurveName rather than the moisture curve name;
    /// selectedType and configuration are not used.
    /// </summary>
    public ChamberTestWeightState(IH2GrainGage grainGage, H2ChamberCalibration calibrator,
        IServiceProvider serviceProvider, ILoggerFactory loggerFactory, MoistureCurve? baseCalibration,
        GrainModel m2GrainModel, MoistureModelType modelType, ChamberCalibrationType selectedType,
        PluginConfiguration configuration)
        : base(calibrator.TestWeightCurveName!, grainGage, calibrator, serviceProvider, loggerFactory,
            ChamberCalibrationType.TestWeight, baseCalibration, m2GrainModel, modelType)
    {
        _baseCalibration = baseCalibration;
    }

    /// <summary>
    /// Does nothing without a base calibration, which leaves whatever curve the gauge already
    /// holds.
    /// </summary>
    public async Task LoadCalibration()
    {
        if (_baseCalibration is not null)
        {
            await GrainGage.Commands.MoistureCurve.LoadMoistureCurve(_baseCalibration).ConfigureAwait(false);
        }
    }
}
