/*
 * Extends the base TPDO2 command for the H2 gage. The base constructor runs first: it binds the
 * weight properties and builds its eleven weight handlers. This constructor then binds more
 * diagnostic properties to the gage's moisture and test-weight sources and appends twelve
 * moisture, test-weight, bulk-density and secondary-moisture handlers. As a result, the base
 * ProcessReply also dispatches the TPDO2 indexes of these new handlers.
 */
namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// VCG Transmit PDO 2 Command
/// </summary>
public class H2Tpdo2Command : Tpdo2Command
{
    private readonly H2GrainGage _h2;
    /// <summary>
    /// Initializes a new instance of the <see cref="H2Tpdo2Command" /> class.
    /// </summary>
    /// <param name="h2">The H2 grain gage</param>
    /// <param name="loggerFactory">Logger Factory</param>
    public H2Tpdo2Command(H2GrainGage h2, ILoggerFactory loggerFactory) : base(h2, loggerFactory)
    {
        _h2 = h2;

        // Moisture-related properties are bound to _h2.Moisture and weight or density ones to
        // _h2.TestWeight, adding to the H2.Weight bindings the base constructor already made.
        MoistureTareCheck.AsDependency(_h2.Moisture);
        TestWeightTareCheck.AsDependency(_h2.TestWeight);
        // LoadCell3Volts is tied to TestWeight here; the base OnGrainGageTypeChanged also binds it
        // to the gage's WeightDataSource when the type becomes Generic.
        LoadCell3Volts.AsDependency(_h2.TestWeight);

        ProbeTemperature.AsDependency(_h2.Moisture);
        CTWEOP.AsDependency(_h2.TestWeight);
        UTWEOP.AsDependency(_h2.TestWeight);
        AbsoluteMoistureVolts.AsDependency(_h2.Moisture);
        OSCFrequency.AsDependency(_h2.Moisture);
        OSCVoltage.AsDependency(_h2.Moisture);
        BulkDensity.AsDependency(_h2.TestWeight);
        ChamberWeight.AsDependency(_h2.TestWeight);
        MoistureVoltage.AsDependency(_h2.Moisture);
        EmSupplyVoltage.AsDependency(_h2.Moisture);
        QValueTw.AsDependency(_h2.TestWeight);

        // setup the list of handlers for the H2
        var result = new List<PlotDataHandler>
        {
            new PlotMoistureTestWeightHandler(_h2, loggerFactory.CreateLogger<PlotMoistureTestWeightHandler>()),
            new CycleMoistureTestWeightHandler(_h2, loggerFactory.CreateLogger<CycleMoistureTestWeightHandler>()),
            new SubCycleMoistureTestWeightHandler(_h2, loggerFactory.CreateLogger<SubCycleMoistureTestWeightHandler>()),
            new PlotBulkDensityHandler(_h2, loggerFactory.CreateLogger<PlotBulkDensityHandler>()),
            new CycleBulkDensityHandler(_h2, loggerFactory.CreateLogger<CycleBulkDensityHandler>()),
            new SubCycleDependencies1Handler(_h2, loggerFactory.CreateLogger<SubCycleDependencies1Handler>()),
            new SubCycleDependencies2Handler(_h2, loggerFactory.CreateLogger<SubCycleDependencies2Handler>()),
            new SubCycleDependencies3Handler(_h2, loggerFactory.CreateLogger<SubCycleDependencies3Handler>()),
            new SubCycleBulkDensityHandler(_h2, loggerFactory.CreateLogger<SubCycleBulkDensityHandler>()),
            new PlotSecondaryMoistureHandler(_h2, loggerFactory.CreateLogger<PlotSecondaryMoistureHandler>()),
            new CycleSecondaryMoistureHandler(_h2, loggerFactory.CreateLogger<CycleSecondaryMoistureHandler>()),
            new SubCycleSecondaryMoistureHandler(_h2, loggerFactory.CreateLogger<SubCycleSecondaryMoistureHandler>())
        };
            
        // Appended to the list the base constructor created, so the base's eleven handlers come
        // first and the combined list holds twenty-three.
        _plotDataHandlers.AddRange(result);

        // The dictionary is rebuilt because the base one was made before these handlers were
        // added. ToDictionary throws ArgumentException if any two of the 23 handlers report the
        // same Command, so each new handler needs a distinct TPDO2 index.
        _handlers = _plotDataHandlers
            .ToDictionary(handler => handler.Command);

        Handlers = _plotDataHandlers;
    }
}
