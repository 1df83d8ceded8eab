using ELBELIA.Devices.VCG.DeviceProperties;
using Resource = ELBELIA.Devices.Properties.Resource;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// VCG Transmit PDO 2 Command
/// </summary>
public class Tpdo2Command : H2VCGCommand<VCGDevice>, IDisposable, IGrainGageTypeMonitor
{
    /// <summary>
    /// Dictionary of (command name, command handler)
    /// </summary>
    protected Dictionary<VCG.Tpdo2, PlotDataHandler> _handlers;
    /// <summary>
    /// List of the handlers
    /// </summary>
    protected List<PlotDataHandler> _plotDataHandlers;

    /// <summary>
    /// Device Property for Absolute Moisture
    /// </summary>
    public DeviceProperty<double> AbsoluteMoistureVolts { get; } = VCGProperties.AbsoluteMoistureVoltage;

    /// <summary>
    /// Device Property for Accelerometer End Of Packet
    /// </summary>
    public DeviceProperty<int> AccelEop { get; } = VCGProperties.AccelEOP;

    /// <summary>
    /// Device Property for Bulk Density
    /// </summary>
    public DeviceProperty<double> BulkDensity { get; } = VCGProperties.BulkDensity;

    /// <summary>
    /// Device Property for Chamber Weight
    /// </summary>
    public DeviceProperty<double> ChamberWeight { get; } = VCGProperties.ChamberWeight;

    /// <summary>
    /// Device Property for CPWEOP
    /// </summary>
    public DeviceProperty<int> CPWEOP { get; } = VCGProperties.CPWEOP;

    /// <summary>
    /// Device Property for CTWEOP
    /// </summary>
    public DeviceProperty<int> CTWEOP { get; } = VCGProperties.CTWEOP;

    /// <summary>
    /// Device Property for Em Supply Voltage
    /// </summary>
    public DeviceProperty<double> EmSupplyVoltage { get; } = VCGProperties.EMSupplyVoltage;
    /// <summary>
    /// Device Property for Is Flush
    /// </summary>
    public DeviceProperty<bool> IsFlush { get; } = CreateProperty<bool>(
        new DevicePropertyMetadata(Properties.Resources.Tpdo2Command_IsFlush_Is_Flush),
        new DevicePropertyValueMetadata());

    /// <summary>
    /// Device Property for Is Overflow Cycle
    /// </summary>
    public DeviceProperty<bool> IsOverflowCycle { get; } = CreateProperty<bool>(
        new DevicePropertyMetadata(Properties.Resources.Tpdo2Command_IsOverflowCycle_Is_Overflow_Cycle),
        new DevicePropertyValueMetadata());
    /// <summary>
    /// Device Property for Load Cell 1 Volts
    /// </summary>
    public DeviceProperty<double> LoadCell1Volts { get; } = VCGProperties.LoadCell1Voltage;
    /// <summary>
    /// Device Property for Load Cell 2 Volts
    /// </summary>
    public DeviceProperty<double> LoadCell2Volts { get; } = VCGProperties.LoadCell2Voltage;
    /// <summary>
    /// Device Property for Load Cell 3 Volts
    /// </summary>
    public DeviceProperty<double> LoadCell3Volts { get; } = VCGProperties.LoadCell3Voltage;
    /// <summary>
    /// Device Property for Load Cell 4 Volts
    /// </summary>
    public DeviceProperty<double> LoadCell4Volts { get; } = VCGProperties.LoadCell4Voltage;

    /// <summary>
    /// Device Property for Minimum Weight Not Satisfied
    /// </summary>
    public DeviceProperty<bool> MinWeightNotSatisfied { get; } = CreateProperty<bool>(
        new DevicePropertyMetadata(Properties.Resources.Tpdo2Command_MinWeightNotSatisfied_Min_Weight_Unsatisfied),
        new DevicePropertyValueMetadata());

    /// <summary>
    /// Device Property for Moisture Tare Check
    /// </summary>
    public DeviceProperty<double> MoistureTareCheck { get; } = VCGProperties.MoistureTareCheck;
    /// <summary>
    /// Device Property for Moisture Voltage
    /// </summary>
    public DeviceProperty<double> MoistureVoltage { get; } = VCGProperties.MoistureVoltage;

    /// <summary>
    /// Device Property for OSC Frequency
    /// </summary>
    public DeviceProperty<double> OSCFrequency { get; } = VCGProperties.OSCFrequency;

    /// <summary>
    /// Device Property for OSC Voltage
    /// </summary>
    public DeviceProperty<double> OSCVoltage { get; } = VCGProperties.OSCVoltage;

    /// <summary>
    /// Device Property for Probe Temperature
    /// </summary>
    public DeviceProperty<double> ProbeTemperature { get; } = VCGProperties.ProbeTemperature;

    /// <summary>
    /// Device Property for QValue PW
    /// </summary>
    public DeviceProperty<double> QValuePw { get; } = VCGProperties.QValuePW;

    /// <summary>
    /// Device Property for QValue TW
    /// </summary>
    public DeviceProperty<double> QValueTw { get; } = VCGProperties.QValueTW;

    /// <summary>
    /// Device Property for Remaining Weight
    /// </summary>
    public DeviceProperty<double> RemainingWeight { get; } = CreateProperty<double>(
        new DevicePropertyMetadata(Resource.RemainingWeight, true),
        new DevicePropertyValueMetadata(
            GrainGageDataUnits.WeightDataSourceValidator,
            GrainGageDataUnits.WeightDataSourceFormatter,
            GrainGageDataUnits.WeightDataSourceUnits));

    /// <summary>
    /// Device Property for Test Weight Tare Check
    /// </summary>
    public DeviceProperty<double> TestWeightTareCheck { get; } = VCGProperties.TestWeightTareCheck;
    /// <summary>
    /// Device Property for Uncompensated Weight
    /// </summary>
    public DeviceProperty<double> UncompensatedWeight { get; } = VCGProperties.UncompensatedWeight;

    /// <summary>
    /// Device Property for UPW End Of Packet
    /// </summary>
    public DeviceProperty<int> UPWEOP { get; } = VCGProperties.UPWEOP;

    /// <summary>
    /// Device Property for UTW End Of Packet
    /// </summary>
    public DeviceProperty<int> UTWEOP { get; } = VCGProperties.UTWEOP;

    /// <summary>
    /// Device Property for Weight Tare Check
    /// </summary>
    public DeviceProperty<double> WeightTareCheck { get; } = VCGProperties.WeightTareCheck;

    /// <summary>
    /// Initializes a new instance of the <see cref="Tpdo2Command" /> class.
    /// </summary>
    /// <param name="vcgDevice">The VCG device</param>
    /// <param name="loggerFactory">Logger Factory</param>
    public Tpdo2Command(VCGDevice vcgDevice, ILoggerFactory loggerFactory) : base(H2VCGCommandKeys.Tpdo2, vcgDevice, loggerFactory)
    {
        // Every property in this block is tied to the weight source; H2Tpdo2Command ties the
        // moisture and test weight ones in its own constructor.
        IsOverflowCycle.AsDependency(H2.Weight);
        IsFlush.AsDependency(H2.Weight);
        CPWEOP.AsDependency(H2.Weight);
        LoadCell1Volts.AsDependency(H2.Weight);
        LoadCell2Volts.AsDependency(H2.Weight);
        UPWEOP.AsDependency(H2.Weight);
        UncompensatedWeight.AsDependency(H2.Weight);
        RemainingWeight.AsDependency(H2.Weight);
        MinWeightNotSatisfied.AsDependency(H2.Weight);
        WeightTareCheck.AsDependency(H2.Weight);
        QValuePw.AsDependency(H2.Weight);
        AccelEop.AsDependency(H2.Weight);

        // setup the list of handlers for the H2
        _plotDataHandlers = new List<PlotDataHandler>
        {
            new PlotWeightDataHandler(H2, loggerFactory.CreateLogger<PlotWeightDataHandler>()),
            new CycleWeightDataHandler(H2, loggerFactory.CreateLogger<CycleWeightDataHandler>()),
            new SubCycleWeightData(H2, loggerFactory.CreateLogger<SubCycleWeightData>()),
            new PlotTareCheckValues(H2, loggerFactory.CreateLogger<PlotTareCheckValues>()),
            new CycleLoadCellVoltages(H2, loggerFactory.CreateLogger<CycleLoadCellVoltages>()),
            new SubCycleLoadCellVoltages(H2, loggerFactory.CreateLogger<SubCycleLoadCellVoltages>()),
            new PlotUncompensatedWeightDataHandler(H2, loggerFactory.CreateLogger<PlotUncompensatedWeightDataHandler>()),
            new CycleUncompensatedWeightDataHandler(H2, loggerFactory.CreateLogger<CycleUncompensatedWeightDataHandler>()),
            new SubCycleUncompensatedWeightDataHandler(H2, loggerFactory.CreateLogger<SubCycleUncompensatedWeightDataHandler>()),
            new CycleDependenciesHandler(H2, loggerFactory.CreateLogger<CycleDependenciesHandler>()),
            new AdditionalCycleLoadCellVoltages(H2, loggerFactory.CreateLogger<AdditionalCycleLoadCellVoltages>())
        };

        // Keyed by each handler's Command, so ProcessReply finds a handler directly; ToDictionary
        // throws on a duplicate command, so every handler in the list must have its own value.
        _handlers = _plotDataHandlers
            .ToDictionary(handler => handler.Command);

        // The same list instance backs both Handlers and the dictionary, so a subclass that
        // appends to it must rebuild the dictionary as well.
        Handlers = _plotDataHandlers;

        // This subscription is removed only in Dispose; without that call the device keeps a
        // reference to this command and keeps resetting its handlers.
        H2.CollectionEnabledChanged += WhenCollectionEnableChanges;
    }

    /// <summary>
    /// Gets the List of the Plot Data Handlers
    /// </summary>
    public IReadOnlyList<PlotDataHandler> Handlers { get; protected set; }

    /// <summary>
    /// Indicates if it is a Handler
    /// </summary>
    public override bool IsHandler => true;

    /// <summary>
    /// Gets the raw data bytes to send over the CAN
    /// </summary>
    public override CanData SendData
    {
        // Tpdo2 data only comes in from the device, so this command never sends anything and
        // reading SendData throws.
        get => throw new InvalidOperationException();
    }

    /// <summary>
    /// Gets the Command Type
    /// </summary>
    protected override CanCommandType Type => CanCommandType.Handler;

    /// <summary>
    /// Undoes the subscription made in the constructor.
    /// </summary>
    public void Dispose()
    {
        H2.CollectionEnabledChanged -= WhenCollectionEnableChanges;
    }

    /// <summary>
    /// Called When the Grain Gage Type is Changed
    /// </summary>
    /// <param name="gg">The Grain Gage which was changed</param>
    /// <param name="e">The <see cref="DevicePropertyChangedEventArgs{GrainGageType}"/> with the details</param>
    public void OnGrainGageTypeChanged(IVCGDevice gg, DevicePropertyChangedEventArgs<GrainGageType> e)
    {
        // Load cells 3 and 4 are tied to the weight source only when the gauge switches to
        // Generic; switching to any other type leaves them unchanged.
        if (e.NewValue == GrainGageType.Generic)
        {
            // The cast assumes any device that reports Generic also implements IGrainMeasurer;
            // otherwise it throws InvalidCastException.
            LoadCell3Volts.AsDependency((DeviceProperty)((IGrainMeasurer)gg).WeightDataSource);
            LoadCell4Volts.AsDependency((DeviceProperty)((IGrainMeasurer)gg).WeightDataSource);
        }
    }

    /// <summary>
    /// Gets a PlotDataHandler from the List of PlotDataHandlers
    /// </summary>
    /// <typeparam name="T">The type of the PlotDataHandler</typeparam>
    /// <returns>The PlotDataHandler or null if it does not exist</returns>
    public T Get<T>() where T : PlotDataHandler => _handlers.Values
        .OfType<T>()
        .FirstOrDefault();

    /// <summary>
    /// Gets a PlotDataHandler from the List of PlotDataHandlers
    /// </summary>
    /// <param name="command">The command to look up</param>
    /// <returns>The PlotDataHandler for the command</returns>
    public PlotDataHandler Get(VCG.Tpdo2 command) => _handlers[command];

    /// <summary>
    /// Processes the Grain Gage Return reply
    /// </summary>
    /// <param name="args">CanDataReceivedEventArgs</param>
    public override ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        // Other packet types are left unhandled so another command can process them.
        if (args.Data.PacketType != PacketType.Tpdo2)
        {
            return default;
        }

        var data = args.Data;
        // Bit 0x80 is cleared so an index with that bit set maps to the same handler, for example
        // 0x85 and 0x05 both become command 5.
        var id = data.Index & ~0x80;
        var command = (VCG.Tpdo2)id;
           
        // An unknown index is only logged at debug level and args.Handled stays false.
        if (!_handlers.ContainsKey(command))
        {
            Logger.LogDebug("Failed to find a handler to process {0}", command);
            return default;
        }

        var handler = _handlers[command];
        handler.ProcessReply(data);
        // Marked handled only after a handler has processed the data.
        args.Handled = true;
        return default;
    }

    /// <summary>
    /// Resets all of the PlotDataHandlers
    /// </summary>
    public override void Reset()
    {
        // The dictionary is iterated, not the list, so after an H2 subclass rebuilds it the added
        // handlers are reset too.
        foreach (var item in _handlers)
        {
            item.Value.Reset();
        }
    }

    private void WhenCollectionEnableChanges(object sender, CollectionEnabledChangedArgs e)
    {
        // Handlers reset only when collection is switched on, so each collection starts without
        // data left from the last one; switching it off keeps their state.
        if (e.NewValue)
        {
            Reset();
        }
    }
}
