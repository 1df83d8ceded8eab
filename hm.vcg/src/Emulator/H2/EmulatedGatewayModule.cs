/*
 * Emulates the gateway node of an H2 grain gauge on the CAN bus. Properties with SDO attributes
 * hold the settings the host reads and writes. HandleRpdo1 turns request bits into detached
 * Initialize, RunCycle and Tare tasks, HandleRpdo3 drives a calibrator, and an SDO write of the
 * gauge type schedules a restart. Cycles move the top and bottom gates of the shared
 * EmulatedDspModule, feed the DataAggregator step by step and send its sub-cycle, cycle and plot
 * buffers as TPDO2 frames. SendStatus packs the state flags into TPDO1 both periodically and after
 * each change, and one semaphore keeps RunCycle calls from overlapping.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using DorneBex.Core.Timers;

using ELBELIA.Devices.VCG.Commands;

using Microsoft.Extensions.Logging;

/// <summary>
/// The emulated H2 gateway node. It keeps the gateway settings as SDO entries, follows the RPDO1
/// requests (initialize, harvest, cycle, tare, collection mode), runs cycles through the gates of
/// the DSP module and reports its state on TPDO1, the measured data on TPDO2 and calibrations on
/// TPDO3.
/// </summary>
public class EmulatedGatewayModule : EmulatedHardwareModule<H2GrainGageEmulator>
{
    /// <summary>
    /// Tare selections; the values are the tare bits of RPDO1 byte 1, and Check its check bit.
    /// </summary>
    [Flags]
    public enum TareCommand : byte
    {
        TareWeight = 0x01,
        TareMoisture = 0x02,
        TareTestWeight = 0x04,
        TareLevelDetect = 0x08,
        /// <summary>
        /// TareAll is 0x0F, the mask HandleRpdo1 uses to decide whether any sensor is selected;
        /// Check (0x80) lies outside it, so a tare byte of 0x80 starts nothing, while 0x81 starts a
        /// check of the weight tare.
        /// </summary>
        TareAll = TareWeight | TareMoisture | TareTestWeight | TareLevelDetect,
        Check = 0x80
    }

    /// <summary>
    /// Key of the single cyclic event; RegisterCyclicEvent ties it to SendStatus.
    /// </summary>
    private enum CyclicGatewayEvent
    {
        Status
    }

    /// <summary>
    /// Sub-cycles measured in each emulated cycle.
    /// </summary>
    private const int SubCyclesPerCycle = 2;

    /// <summary>
    /// Time each emulated state step lasts, in milliseconds.
    /// </summary>
    private const int StepTime = 100;

    /// <summary>
    /// A requested state (initializing, cycle pending, tare in progress) is held longer than the
    /// status period, so the host sees it in at least one periodic TPDO1.
    /// </summary>
    private const int RequestHoldTime = 300;

    /// <summary>
    /// The DSP module whose actuators are the gates: GetGate and WaitActuations look only at its
    /// Actuators, and Restart resets it after the gateway.
    /// </summary>
    private readonly EmulatedDspModule _dspModule;
    /// <summary>
    /// Kept to build calibrators on demand in HandleRpdo3.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Held for the whole of RunCycle, so a cycle requested while another runs waits and then runs
    /// its full sequence instead of interleaving gate moves and TPDO2 frames with it.
    /// </summary>
    private readonly SemaphoreSlim _cycleLock = new(1, 1);
    /// <summary>
    /// Set by HandleRpdo3 when a known mode arrives; replaced and disposed when another mode is
    /// selected, stopped in Stop and disposed with the module.
    /// </summary>
    private Calibrator? _activeCalibrator;
    /// <summary>
    /// The previous RPDO1 byte 0, kept to find rising edges; it starts at 0, so a bit already set
    /// in the first frame counts as rising.
    /// </summary>
    private byte _lastRpdo1Control;

    /// <summary>
    /// Sets the defaults the emulated device starts with; SDO writes from the host replace them
    /// later.
    /// </summary>
    public EmulatedGatewayModule(H2GrainGageEmulator parent, EmulatedDspModule dspModule, ITimerProvider timerProvider, ILoggerFactory loggerFactory)
        : base("Gateway", GatewayNodeId, parent, timerProvider, loggerFactory)
    {
        _dspModule = dspModule ?? throw new ArgumentNullException(nameof(dspModule));
        _loggerFactory = loggerFactory;
        // Both helpers take the module itself: DataAggregator fills the sub-cycle, cycle and plot
        // buffers the TPDO2 senders read, and DataProvider supplies the readings Tare copies into
        // the tare entries.
        DataAggregator = new DataAggregator(this);
        DataProvider = new GatewayDataProvider(this);

        // The state is broadcast on TPDO1 every 250 ms and at once on every change.
        RegisterCyclicEvent(CyclicGatewayEvent.Status, SendStatus, 250);

        // Defaults of a calibrated classic gauge with its top and bottom gates on the DSP module.
        ActuatorMapping = [1, 2, 0, 0, 0, 0, 0, 0, 0];
        // One configuration per actuator, matching the 22 indexes in the MultiIndexSdo attribute
        // on ActuatorConfiguration.
        ActuatorConfiguration = Enumerable.Range(0, 22).Select(_ => new ActuatorConfiguration()).ToArray();
        ChassisCoefficients = [0, 0, 0, 1, 0, 0, 0, 1, 0];
        ModuleCoefficients = [1, 0, 0, 1, 1, 0, 0, 1, 1, 0, 0, 1, 0];
        // Four byte arrays per constituent slot, one per sub-index, each four bytes long.
        ConstituentOffsets = Enumerable.Range(0, 4 * Sdo.ConstituentOffsetCount).Select(_ => new byte[4]).ToArray();
        // Two sub-cycles per cycle until the host writes another count.
        MaxSubCycleCount = SubCyclesPerCycle;
        // Thresholds in the data provider's kilograms, which the emulated grain meets.
        MinWeightThreshold = 1;
        FullChamberWeight = 3;
        LoadCellCount = 2;
        WeighTime = 800;
        LoadCell1Coefficient = 1f;
        LoadCell2Coefficient = 1f;
        LoadCell3Coefficient = 1f;
        LoadCell4Coefficient = 1f;
        WeightTareWarningThreshold = 100;
        RealTimeStreamingRate = 20;
        EvacuationDelay = 3000;
        SlopeAndMotion1GValue = 1f;
        ChamberHeadRoom = 25;
        WeightTripThreshold = 5000;
        FullBucketWeight = 10000;
        TripCapacity = 80;
        CompensatedChamberVolume = 2400f;
        TestWeightTareWarningThreshold = 25;
        MoistureTareWarningThreshold = 150;
        MoistureTareVoltage = 1000;
        // The chained assignment sets all three level thresholds to 1000.
        LeftLevelThreshold = RightLevelThreshold = Right2LevelThreshold = 1000;
        // Level trips follow the weight trigger by default.
        LevelTripSource = (int)LevelSensorSdoCommands.TripTrigger.Weight;
        ClearDelay = 500;
        // The collection expression spreads each string into a char array, so "EM0" becomes three
        // chars; curve names 3 to 5 are four spaces each.
        MoistureSerialPart1 = [.. "EM0"];
        MoistureSerialPart2 = [.. "0000"];
        MoistureSerialPart3 = [.. "0001"];
        Em2MajorVersion = 2;
        MoistureCurveName1 = [.. "Emul"];
        MoistureCurveName2 = [.. "ated"];
        MoistureCurveName3 = [' ', ' ', ' ', ' '];
        MoistureCurveName4 = [' ', ' ', ' ', ' '];
        MoistureCurveName5 = [' ', ' ', ' ', ' '];
    }

    public DataAggregator DataAggregator { get; }

    public IGatewayDataProvider DataProvider { get; }

    #region TPDO1 state

    public bool Initializing { get; private set; }

    public bool Harvesting { get; private set; }

    public bool Flushing { get; private set; }

    public bool FlushPending { get; private set; }

    /// <summary>
    /// Set from RPDO1 bit 7 on twin and triple gauges only; it decides which plot flag
    /// SetPlotStarted changes and sets bit 7 of every TPDO2 index.
    /// </summary>
    public bool IsRightActive { get; private set; }

    public bool LeftPlotStarted { get; private set; }

    public bool RightPlotStarted { get; private set; }

    public bool CycleStarted { get; private set; }

    public bool SubCycleStarted { get; private set; }

    public bool MeasurementStarted { get; private set; }

    public bool TareInProgress { get; private set; }

    /// <summary>
    /// Copied from RPDO1 byte 3 on every accepted frame and echoed in TPDO1 byte 2.
    /// </summary>
    public GatewayCollectionMode CollectionMode { get; private set; }

    /// <summary>
    /// Moved through INIT1, INIT2, IDLE and the cycle states by the tasks below, set to RESET by
    /// Stop, and sent in TPDO1 byte 3.
    /// </summary>
    public StateMachineState MachineState { get; private set; }

    #endregion

    #region System information and settings (SDO)

    [Sdo(Sdo.SystemInfoIndex, (int)Sdo.SystemInfo.MoistureSensorType)]
    public MoistureSensorType MoistureSensorType { get; set; }

    [Sdo(Sdo.EM2Info, (int)Sdo.SoftwareVersion.MajorVersion)]
    public int Em2MajorVersion { get; set; }

    [Sdo(Sdo.EM2Info, (int)Sdo.SoftwareVersion.MinorVersion)]
    public int Em2MinorVersion { get; set; }

    [Sdo(Sdo.EM2Info, (int)Sdo.SoftwareVersion.PatchVersion)]
    public int Em2PatchVersion { get; set; }

    [Sdo(Sdo.SystemSettingsIndex, (int)Sdo.SystemSettings.GrainGageSystemType)]
    public GrainGageType GrainGageType { get; set; }

    /// <summary>
    /// RunCycle reads this as the number of sub-cycles, treating 0 or less as 1.
    /// </summary>
    [Sdo(Sdo.SystemSettingsIndex, (int)Sdo.SystemSettings.MaxSubCycleCount)]
    public int MaxSubCycleCount { get; set; }

    [Sdo(Sdo.SystemSettingsIndex, (int)Sdo.SystemSettings.HaltOnLimitSwitchTimeout)]
    public bool HaltOnLimitSwitchTimeout { get; set; }

    [Sdo(Sdo.SystemSettingsIndex, (int)Sdo.SystemSettings.HaltOnTareWarning)]
    public bool HaltOnTareWarning { get; set; }

    [Sdo(Sdo.SystemSettingsIndex, (int)Sdo.SystemSettings.DspBoardType)]
    public int DspBoardType { get; set; }

    [Sdo(Sdo.SystemSettingsIndex, (int)Sdo.SystemSettings.InsertCount)]
    public int InsertCount { get; set; }

    [Sdo(Sdo.SystemSettingsIndex, (int)Sdo.SystemSettings.DebugStreamingEnable)]
    public bool DebugStreamingEnable { get; set; }

    [Sdo(Sdo.SystemSettingsIndex, (int)Sdo.SystemSettings.OverrideThreshold)]
    public bool OverrideThreshold { get; set; }

    [Sdo(Sdo.SystemSettingsIndex, (int)Sdo.SystemSettings.AutoTareCheckDisabled)]
    public bool AutoTareCheckDisabled { get; set; }

    [Sdo(Sdo.SystemSettingsIndex, (int)Sdo.SystemSettings.IsolationGateMode)]
    public IsolationGateMode IsolationGateMode { get; set; }

    [Sdo(Sdo.SystemSettingsIndex, (int)Sdo.SystemSettings.AutoTareWeightEnabled)]
    public bool AutoTareWeightEnabled { get; set; }

    #endregion

    #region Weight sensor (SDO)

    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.MinWeightThreshold)]
    public int MinWeightThreshold { get; set; }

    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.FullChamberWeight)]
    public int FullChamberWeight { get; set; }

    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.LoadCellCount)]
    public int LoadCellCount { get; set; }

    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.WeighTime)]
    public int WeighTime { get; set; }

    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.SlopeAndMotionEnabled)]
    public bool SlopeAndMotionEnabled { get; set; }

    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.LoadCell1Coefficient)]
    public float LoadCell1Coefficient { get; set; }

    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.LoadCell2Coefficient)]
    public float LoadCell2Coefficient { get; set; }

    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.LoadCell4Coefficient)]
    public float LoadCell4Coefficient { get; set; }

    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.WeightTareWarningThreshold)]
    public int WeightTareWarningThreshold { get; set; }

    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.RealTimeStreamingRate)]
    public int RealTimeStreamingRate { get; set; }

    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.EvacuationDelay)]
    public int EvacuationDelay { get; set; }

    /// <summary>
    /// Plot weight Q at tare, in ten-thousandths.
    /// </summary>
    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.QTare)]
    public int QTare { get; set; } = 10000;

    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.SlopeAndMotion1GValue)]
    public float SlopeAndMotion1GValue { get; set; }

    /// <summary>
    /// Replaced by the uncompensated weight reading when a weight tare runs.
    /// </summary>
    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.WeightTare)]
    public float WeightTare { get; set; }

    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.ChamberHeadRoom)]
    public int ChamberHeadRoom { get; set; }

    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.WeightTripThreshold)]
    public int WeightTripThreshold { get; set; }

    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.ImpactDelay)]
    public int ImpactDelay { get; set; }

    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.FullBucketWeight)]
    public int FullBucketWeight { get; set; }

    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.TripCapacity)]
    public int TripCapacity { get; set; }

    /// <summary>
    /// Test weight Q at tare, in ten-thousandths.
    /// </summary>
    [Sdo(Sdo.WeightSensorIndex, (int)Sdo.WeightSensor.QTareTW)]
    public int QTareTW { get; set; } = 10000;

    #endregion

    #region Test weight sensor (SDO)

    [Sdo(Sdo.TestWeightSensorIndex, (int)Sdo.TestWeightSensor.CupSampleVolume)]
    public float CompensatedChamberVolume { get; set; }

    [Sdo(Sdo.TestWeightSensorIndex, (int)Sdo.TestWeightSensor.LoadCell3Coefficient)]
    public float LoadCell3Coefficient { get; set; }

    /// <summary>
    /// In tenths.
    /// </summary>
    [Sdo(Sdo.TestWeightSensorIndex, (int)Sdo.TestWeightSensor.TestWeightTareWarningThreshold)]
    public int TestWeightTareWarningThreshold { get; set; }

    #endregion

    #region Moisture sensor (SDO)

    /// <summary>
    /// In hundredths of a percent.
    /// </summary>
    [Sdo(Sdo.MoistureSensorIndex, (int)Sdo.MoistureSensor.MoistureTareWarningThreshold)]
    public int MoistureTareWarningThreshold { get; set; }

    /// <summary>
    /// In millivolts.
    /// </summary>
    [Sdo(Sdo.MoistureSensorIndex, (int)Sdo.MoistureSensor.MoistureTareVoltage)]
    public int MoistureTareVoltage { get; set; }

    [Sdo(Sdo.MoistureSensorIndex, (int)Sdo.MoistureSensor.MoistureTareVp)]
    public int MoistureTareVp { get; set; }

    [Sdo(Sdo.MoistureSensorIndex, (int)Sdo.MoistureSensor.MoistureTareFrequency)]
    public int MoistureTareFrequency { get; set; }

    /// <summary>
    /// Write-only: any write resets the moisture tare.
    /// </summary>
    [Sdo(Sdo.MoistureSensorIndex, (int)Sdo.MoistureSensor.Reset, PersistToFile = false)]
    public int MoistureReset
    {
        // The written value is ignored; the chained assignment zeroes the tare voltage, Vp and
        // frequency together.
        set => MoistureTareVoltage = MoistureTareVp = MoistureTareFrequency = 0;
    }

    [Sdo(Sdo.MoistureSensorIndex, (int)Sdo.MoistureSensor.MoistureSerialPart1)]
    public char[] MoistureSerialPart1 { get; set; }

    [Sdo(Sdo.MoistureSensorIndex, (int)Sdo.MoistureSensor.MoistureSerialPart2)]
    public char[] MoistureSerialPart2 { get; set; }

    [Sdo(Sdo.MoistureSensorIndex, (int)Sdo.MoistureSensor.MoistureSerialPart3)]
    public char[] MoistureSerialPart3 { get; set; }

    [Sdo(Sdo.MoistureSensorIndex, (int)Sdo.MoistureSensor.MoistureCalibrationFrequencyGain)]
    public int MoistureCalibrationFrequencyGain { get; set; }

    [Sdo(Sdo.MoistureSensorIndex, (int)Sdo.MoistureSensor.MoistureCalibrationFrequencyOffset)]
    public int MoistureCalibrationFrequencyOffset { get; set; }

    [Sdo(Sdo.MoistureSensorIndex, (int)Sdo.MoistureSensor.MoistureCalibrationFrequencyEmpty)]
    public int MoistureCalibrationFrequencyEmpty { get; set; }

    [Sdo(Sdo.MoistureSensorIndex, (int)Sdo.MoistureSensor.MoistureCalibrationVoltageGain)]
    public int MoistureCalibrationVoltageGain { get; set; }

    [Sdo(Sdo.MoistureSensorIndex, (int)Sdo.MoistureSensor.MoistureCalibrationVoltageOffset)]
    public int MoistureCalibrationVoltageOffset { get; set; }

    [Sdo(Sdo.MoistureSensorIndex, (int)Sdo.MoistureSensor.MoistureCalibrationVoltageEmpty)]
    public int MoistureCalibrationVoltageEmpty { get; set; }

    #endregion

    #region Moisture curve (SDO)

    [Sdo(Sdo.MoistureCurveParametersIndex, (int)Sdo.MoistureParameters.CurveCalibrationTemperature)]
    public float CurveCalibrationTemperature { get; set; }

    [Sdo(Sdo.MoistureCurveParametersIndex, (int)Sdo.MoistureParameters.CurveTemperatureCoefficient)]
    public float CurveTemperatureCoefficient { get; set; }

    [Sdo(Sdo.MoistureCurveParametersIndex, (int)Sdo.MoistureParameters.MoistureCurveName1)]
    public char[] MoistureCurveName1 { get; set; }

    [Sdo(Sdo.MoistureCurveParametersIndex, (int)Sdo.MoistureParameters.MoistureCurveName2)]
    public char[] MoistureCurveName2 { get; set; }

    [Sdo(Sdo.MoistureCurveParametersIndex, (int)Sdo.MoistureParameters.MoistureCurveName3)]
    public char[] MoistureCurveName3 { get; set; }

    [Sdo(Sdo.MoistureCurveParametersIndex, (int)Sdo.MoistureParameters.MoistureCurveName4)]
    public char[] MoistureCurveName4 { get; set; }

    [Sdo(Sdo.MoistureCurveParametersIndex, (int)Sdo.MoistureParameters.MoistureCurveName5)]
    public char[] MoistureCurveName5 { get; set; }

    [Sdo(Sdo.MoistureCurveParametersIndex, (int)Sdo.MoistureParameters.GrainType)]
    public int GrainType { get; set; }

    [Sdo(Sdo.MoistureCurveParametersIndex, (int)Sdo.MoistureParameters.Offset)]
    public float CurveOffset { get; set; }

    [Sdo(Sdo.MoistureCurveParametersIndex, (int)Sdo.MoistureParameters.SampleCount)]
    public int SampleCount { get; set; }

    [Sdo(Sdo.MoistureCurveParametersIndex, (int)Sdo.MoistureParameters.ScioCropPart1)]
    public char[] ScioCropPart1 { get; set; } = [' ', ' ', ' ', ' '];

    [Sdo(Sdo.MoistureCurveParametersIndex, (int)Sdo.MoistureParameters.ScioCropPart2)]
    public char[] ScioCropPart2 { get; set; } = [' ', ' ', ' ', ' '];

    [Sdo(Sdo.MoistureCurveParametersIndex, (int)Sdo.MoistureParameters.ScioCropPart3)]
    public char[] ScioCropPart3 { get; set; } = [' ', ' ', ' ', ' '];

    [Sdo(Sdo.MoistureCurveParametersIndex, (int)Sdo.MoistureParameters.ScioCropPart4)]
    public char[] ScioCropPart4 { get; set; } = [' ', ' ', ' ', ' '];

    [Sdo(Sdo.MoistureCurveParametersIndex, (int)Sdo.MoistureParameters.ScioCropPart5)]
    public char[] ScioCropPart5 { get; set; } = [' ', ' ', ' ', ' '];

    [Sdo(Sdo.MoistureCurveParametersIndex, (int)Sdo.MoistureParameters.ScioCropPart6)]
    public char[] ScioCropPart6 { get; set; } = [' ', ' ', ' ', ' '];

    [Sdo(Sdo.MoistureCurveParametersIndex, (int)Sdo.MoistureParameters.ScioCropPart7)]
    public char[] ScioCropPart7 { get; set; } = [' ', ' ', ' ', ' '];

    [Sdo(Sdo.MoistureCurveParametersIndex, (int)Sdo.MoistureParameters.ScioCropPart8)]
    public char[] ScioCropPart8 { get; set; } = [' ', ' ', ' ', ' '];

    /// <summary>
    /// Moisture of each curve point in hundredths of a percent. The curve starts at 0 % and 0 V,
    /// and the next 0 ends it.
    /// </summary>
    [IndexedSdo(Sdo.MoistureCurvePercentIndex)]
    public int[] MoistureCurvePercent { get; set; } = [0, 1000, 2000, 0];

    /// <summary>
    /// Voltage of each curve point in millivolts.
    /// </summary>
    [IndexedSdo(Sdo.MoistureCurveVoltageIndex)]
    public int[] MoistureCurveVoltage { get; set; } = [0, 1000, 2000, 0];

    /// <summary>
    /// Write-only: a write starts a moisture curve transfer, in which the gateway sends the curve
    /// parameters and then each point's percent and voltage as SDO read replies.
    /// </summary>
    [Sdo(Sdo.CanSettingsIndex, (int)Sdo.CanSettings.InitiateMoistureCurveTransfer, PersistToFile = false)]
    public int InitiateMoistureCurveTransfer
    {
        // Runs the transfer on a pool thread, so the setter returns and the write can be
        // acknowledged before the first curve reply.
        set => RunDetached(SendMoistureCurve);
    }

    /// <summary>
    /// Six constituent slots of four sub-indexes each: three name parts and the offset. A slot
    /// whose name starts with a zero byte is unused.
    /// </summary>
    [IndexedSdo(Sdo.ConstituentOffsetsIndex, PersistToFile = false)]
    public byte[][] ConstituentOffsets { get; set; }

    [Sdo(Sdo.MoistureGrainTypeDiscoveryIndex, (int)Sdo.MoistureGrainTypeDiscovery.SupportedGrainTypeCount)]
    public int SupportedGrainTypeCount { get; set; }

    #endregion

    #region Level sensor (SDO)

    [Sdo(Sdo.LevelSensorIndex, (int)Sdo.LevelSensor.LeftLevelThreshold)]
    public int LeftLevelThreshold { get; set; }

    [Sdo(Sdo.LevelSensorIndex, (int)Sdo.LevelSensor.RightLevelThreshold)]
    public int RightLevelThreshold { get; set; }

    [Sdo(Sdo.LevelSensorIndex, (int)Sdo.LevelSensor.Right2LevelThreshold)]
    public int Right2LevelThreshold { get; set; }

    [Sdo(Sdo.LevelSensorIndex, (int)Sdo.LevelSensor.CapacitiveSensorEnabled)]
    public bool CapacitiveSensorEnabled { get; set; }

    [Sdo(Sdo.LevelSensorIndex, (int)Sdo.LevelSensor.LevelTripSource)]
    public int LevelTripSource { get; set; }

    [Sdo(Sdo.LevelSensorIndex, (int)Sdo.LevelSensor.ClearDelay)]
    public int ClearDelay { get; set; }

    /// <summary>
    /// The three level detect tares are set from the level A, B and C readings when a level detect
    /// tare runs.
    /// </summary>
    [Sdo(Sdo.LevelSensorIndex, (int)Sdo.LevelSensor.LeftLevelDetectTare)]
    public int LeftLevelDetectTare { get; set; }

    [Sdo(Sdo.LevelSensorIndex, (int)Sdo.LevelSensor.RightLevelDetectTare)]
    public int RightLevelDetectTare { get; set; }

    [Sdo(Sdo.LevelSensorIndex, (int)Sdo.LevelSensor.Right2LevelDetectTare)]
    public int Right2LevelDetectTare { get; set; }

    #endregion

    #region Actuators and coefficients (SDO)

    /// <summary>
    /// The absolute actuator number that plays each role, indexed by <see cref="Sdo.ActuatorMapping"/>;
    /// 0 means no actuator has the role.
    /// </summary>
    [IndexedSdo(Sdo.ActuatorMappingIndex)]
    public int[] ActuatorMapping { get; set; }

    /// <summary>
    /// Settings of the 22 actuators the gateway knows, indexes 0x5110 to 0x5125.
    /// </summary>
    [MultiIndexSdo(Sdo.Actuator1Settings, 22)]
    public ActuatorConfiguration[] ActuatorConfiguration { get; set; }

    [IndexedSdo(Sdo.DspChassisCoefficentsIndex)]
    public float[] ChassisCoefficients { get; set; }

    [IndexedSdo(Sdo.DspModuleCoefficientsIndex)]
    public float[] ModuleCoefficients { get; set; }

    /// <summary>
    /// Each gate property looks its actuator up on every read, so a new ActuatorMapping written
    /// over SDO applies at once; a role mapped to 0, or to a number the DSP module lacks, gives
    /// null.
    /// </summary>
    public ActuatorController? TopGate => GetGate(Sdo.ActuatorMapping.Top);

    public ActuatorController? BottomGate => GetGate(Sdo.ActuatorMapping.Bottom);

    public ActuatorController? Separator => GetGate(Sdo.ActuatorMapping.Separator);

    public ActuatorController? EvacuationGate => GetGate(Sdo.ActuatorMapping.Evacuation);

    public ActuatorController? LeftGate => GetGate(Sdo.ActuatorMapping.Left);

    public ActuatorController? RightGate => GetGate(Sdo.ActuatorMapping.Right);

    public ActuatorController? Right2Gate => GetGate(Sdo.ActuatorMapping.Right2);

    #endregion

    /// <summary>
    /// Chamber volume in cubic centimetres used for bulk density; the compensated cup volume.
    /// </summary>
    public float GetChamberVolume() => CompensatedChamberVolume;

    /// <summary>
    /// Twin and triple gauges have a left and a right observer.
    /// </summary>
    public bool IsDoubleObserverDevice() => GrainGageType is GrainGageType.Twin or GrainGageType.Triple;

    /// <summary>
    /// Waits until every gate of the DSP module rests open or closed.
    /// </summary>
    public async Task WaitActuations(CancellationToken cancellationToken)
    {
        // Polls every 10 ms; it returns at once when no gate is moving or the DSP module has no
        // actuators, and the delay throws once the token is cancelled.
        while (_dspModule.Actuators.Any(a => a.State is VCGActuatorState.Opening or VCGActuatorState.Closing))
        {
            await Task.Delay(10, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Tares the selected sensors: the current readings become the zero references and the tare
    /// check values are cleared. A check leaves the zero references as they are.
    /// </summary>
    public async Task Tare(TareCommand command, CancellationToken cancellationToken)
    {
        // HandleRpdo1 also sets this flag before starting the task; setting it here covers direct
        // callers, and the status frame shows the tare before the hold delay.
        TareInProgress = true;
        await SendStatus().ConfigureAwait(false);
        await Task.Delay(RequestHoldTime, cancellationToken).ConfigureAwait(false);
        if (command.HasFlag(TareCommand.Check))
        {
            // A check clears every selection, so none of the blocks below runs and only the tare
            // check data is reset.
            command = 0;
        }

        if (command.HasFlag(TareCommand.TareWeight))
        {
            WeightTare = DataProvider.UncompensatedWeight;
            // Q values are stored in ten-thousandths and truncated: a PlotWeightQ of 0.98765 is
            // stored as 9876.
            QTare = (int)(DataProvider.PlotWeightQ * 10000);
            QTareTW = (int)(DataProvider.TestWeightQ * 10000);
        }

        if (command.HasFlag(TareCommand.TareMoisture))
        {
            // Volts to millivolts, truncated: 1.2345 V becomes 1234.
            MoistureTareVoltage = (int)(DataProvider.AbsoluteMoistureVoltage * 1000);
        }

        if (command.HasFlag(TareCommand.TareLevelDetect))
        {
            LeftLevelDetectTare = DataProvider.LevelAReading;
            RightLevelDetectTare = DataProvider.LevelBReading;
            Right2LevelDetectTare = DataProvider.LevelCReading;
        }

        // Runs after a tare and after a check alike.
        DataAggregator.ResetTareCheckData();
        TareInProgress = false;
        await SendStatus().ConfigureAwait(false);
    }

    /// <summary>
    /// Fills and empties the chamber once and measures it, as a calibration sample.
    /// </summary>
    public async Task RunCalibrationCycle(CancellationToken cancellationToken)
    {
        // The same gate sequence as RunCycle, but with one sub-cycle, no plot, no status or TPDO2
        // frames and no cycle lock.
        DataAggregator.BeginCycle();
        await TopGate.TryOpen().ConfigureAwait(false);
        await Task.Delay(StepTime, cancellationToken).ConfigureAwait(false);
        await TopGate.TryClose().ConfigureAwait(false);
        // Measuring waits until the top gate rests closed.
        await WaitActuations(cancellationToken).ConfigureAwait(false);

        DataAggregator.BeginSubCycle();
        DataAggregator.UpdateSubCycleData();
        DataAggregator.UpdatePreCycleData(false);
        DataAggregator.UpdateCycleData();

        await BottomGate.TryOpen().ConfigureAwait(false);
        await Task.Delay(StepTime, cancellationToken).ConfigureAwait(false);
        await BottomGate.TryClose().ConfigureAwait(false);
        await WaitActuations(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reports a calibrator's state on TPDO3.
    /// </summary>
    public Task UpdateCalibrationState(byte state)
    {
        // Read once into a local so mode and status come from the same calibrator even if
        // ClearActiveCalibrator runs meanwhile; with none, both are sent as 0.
        var calibrator = _activeCalibrator;
        var mode = (byte)(calibrator?.CalibrationMode ?? 0);
        return Parent.Send(CanData.CreateTpdo3Data([mode, state, calibrator?.CalibrationStatus ?? 0], Address)).AsTask();
    }

    public void ClearActiveCalibrator() => _activeCalibrator = null;

    protected override async Task Start()
    {
        // The base start runs first, then the state machine shows IDLE.
        await base.Start().ConfigureAwait(false);
        MachineState = StateMachineState.IDLE;
    }

    protected override async Task Stop()
    {
        // A calibrator is stopped before the flags are cleared and the base stop runs.
        if (_activeCalibrator is { } calibrator)
        {
            await calibrator.Stop().ConfigureAwait(false);
        }

        // Every state flag except IsRightActive goes back to false, and CollectionMode keeps its
        // value.
        Initializing = Harvesting = Flushing = FlushPending = false;
        LeftPlotStarted = RightPlotStarted = CycleStarted = SubCycleStarted = MeasurementStarted = TareInProgress = false;
        MachineState = StateMachineState.RESET;
        await base.Stop().ConfigureAwait(false);
    }

    protected override ValueTask DisposeAsyncCore()
    {
        // The calibrator and the cycle lock are disposed before the base class disposes.
        _activeCalibrator?.Dispose();
        _cycleLock.Dispose();
        return base.DisposeAsyncCore();
    }

    /// <summary>
    /// RPDO1 carries the host's requests: byte 0 the request bits, byte 1 the tare selection, byte 3
    /// the collection mode. A request runs on the rising edge of its bit; a tare runs whenever one is
    /// asked for and none is in progress.
    /// </summary>
    protected override ValueTask HandleRpdo1(byte[] data)
    {
        // Frames shorter than six bytes are ignored whole, although only bytes 0, 1 and 3 are
        // read.
        if (data.Length < 6)
        {
            return default;
        }

        var control = data[0];
        var tare = data[1];
        // Bits set now and clear in the last frame: with a last byte of 0x02 and a new one of
        // 0x07, risen is 0x05, so initialize and cycle start, while harvesting, which is read as a
        // level, is not a new request.
        var risen = (byte)(control & ~_lastRpdo1Control);
        // Stored at once, so a bit the host keeps set triggers its request only once, until the
        // bit drops.
        _lastRpdo1Control = control;

        CollectionMode = (GatewayCollectionMode)data[3];
        // Bit 7 selects the right observer only on twin and triple gauges; on other gauges the
        // left side stays active.
        IsRightActive = control.IsBitSet(7) && IsDoubleObserverDevice();

        // Harvesting follows the level of bit 1, not its edge; any change clears the aggregated
        // data and returns the state machine to IDLE.
        if (Harvesting != control.IsBitSet(1))
        {
            Harvesting = control.IsBitSet(1);
            DataAggregator.Reset();
            MachineState = StateMachineState.IDLE;
        }

        // The accepted request shows in the status sent below, before its work starts.
        if (risen.IsBitSet(0))
        {
            Initializing = true;
            MachineState = StateMachineState.INIT1;
            // The detached Initialize sets the same flags again and runs the gate sequence; this
            // handler does not wait for it.
            RunDetached(Initialize);
        }

        if (risen.IsBitSet(2))
        {
            // Raised here as well as in RunCycle, so a cycle still waiting for the lock is already
            // reported pending.
            FlushPending = true;
            RunDetached(RunCycle);
        }

        // The tare byte is read as a level, not as an edge; TareInProgress blocks a repeat while
        // the detached tare runs.
        if ((tare & (byte)TareCommand.TareAll) != 0 && !TareInProgress)
        {
            // Set before the task starts, so an RPDO1 that arrives before Tare begins does not
            // start a second tare.
            TareInProgress = true;
            // Only the four sensor bits and Check pass; bits 4 to 6 of the tare byte are dropped.
            RunDetached(() => Tare((TareCommand)(tare & (byte)(TareCommand.TareAll | TareCommand.Check)), CancellationToken.None));
        }

        // A status frame follows every accepted RPDO1, showing what was accepted.
        return new ValueTask(SendStatus());
    }

    /// <summary>
    /// RPDO3 byte 0 selects the calibration and byte 1 is the command; a new calibration starts a
    /// calibrator, later commands are passed to it.
    /// </summary>
    protected override async ValueTask HandleRpdo3(byte[] data)
    {
        // Needs the mode in byte 0 and the command in byte 1; shorter frames are ignored.
        if (data.Length < 2)
        {
            return;
        }

        var calibrator = _activeCalibrator;
        // The active calibrator is kept while byte 0 repeats its mode; the first mode, or a
        // different one, creates a new calibrator.
        if (calibrator is null || (byte)calibrator.CalibrationMode != data[0])
        {
            calibrator = (CalibrationMode)data[0] switch
            {
                CalibrationMode.Weight => new WeightLoadCellCalibrator(this, _loggerFactory),
                CalibrationMode.Chamber => new ChamberCalibrator(this, _loggerFactory),
                CalibrationMode.TestWeight => new TestWeightLoadCellCalibrator(this, _loggerFactory),
                CalibrationMode.SlopeAndMotion => new SlopeAndMotionCalibrator(this, _loggerFactory),
                _ => null
            };

            // An unknown mode returns before anything changes, so the current calibrator stays
            // active and gets no command.
            if (calibrator is null)
            {
                return;
            }

            // The previous calibrator is disposed and replaced only once the new one exists.
            _activeCalibrator?.Dispose();
            _activeCalibrator = calibrator;
            // Each state change is sent as TPDO3 without waiting; the send task is handed to
            // SafeFireAndForget with the module logger.
            calibrator.CalibrationStateChanged += (_, e) => UpdateCalibrationState(e.NewValue).SafeFireAndForget(Logger);
            await calibrator.Start().ConfigureAwait(false);
        }

        // The frame that selected the calibrator is also its first command, delivered after Start.
        await calibrator.SendCommand(data).ConfigureAwait(false);
    }

    /// <summary>
    /// A grain gauge type write restarts the module, as the device does: after the acknowledgement
    /// the gateway and its DSP node boot up again.
    /// </summary>
    protected override void HandleSdoWrite(int index, int subindex, byte[] data)
    {
        // The base class handles the write first; the restart is scheduled only afterwards.
        base.HandleSdoWrite(index, subindex, data);
        if (index == Sdo.SystemSettingsIndex && subindex == (int)Sdo.SystemSettings.GrainGageSystemType)
        {
            // Detached, so the handler returns before the reset begins.
            RunDetached(Restart);
        }
    }

    private async Task Restart()
    {
        // After one StepTime the gateway resets, then its DSP node.
        await Task.Delay(StepTime).ConfigureAwait(false);
        await Reset(false).ConfigureAwait(false);
        await _dspModule.Reset(false).ConfigureAwait(false);
    }

    private ActuatorController? GetGate(Sdo.ActuatorMapping role)
    {
        // The role's enum value indexes ActuatorMapping; with the default mapping, entries 0 and 1
        // name actuators 1 and 2 and every other entry is 0.
        var number = ActuatorMapping[(int)role];
        return number == 0 ? null : _dspModule.Actuators.FirstOrDefault(a => a.VCGActuatorId == number);
    }

    private void RunDetached(Func<Task> action)
    {
        // Task.Run moves the work off the caller's thread, so CAN handlers and SDO setters return
        // at once; the task goes to SafeFireAndForget with the module logger.
        Task.Run(action).SafeFireAndForget(Logger);
    }

    private async Task SendMoistureCurve()
    {
        // The write is acknowledged first, so the curve follows the acknowledgement.
        await Task.Delay(StepTime).ConfigureAwait(false);
        // One unsolicited read reply per value of Sdo.MoistureParameters, in ascending value
        // order.
        foreach (var parameter in Enum.GetValues<Sdo.MoistureParameters>())
        {
            await SendUnsolicitedSdoReadResponse(Sdo.MoistureCurveParametersIndex, (int)parameter).ConfigureAwait(false);
        }

        for (var i = 0; i < MoistureCurvePercent.Length; i++)
        {
            await SendUnsolicitedSdoReadResponse(Sdo.MoistureCurvePercentIndex, i).ConfigureAwait(false);
            // The percent of the closing 0 is sent but its voltage is not, and index 0 never stops
            // the loop because the curve starts at 0 %. With the default curve [0, 1000, 2000, 0],
            // four percent replies and three voltage replies go out.
            if (i > 0 && MoistureCurvePercent[i] <= 0)
            {
                break;
            }

            await SendUnsolicitedSdoReadResponse(Sdo.MoistureCurveVoltageIndex, i).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The gateway reports initializing for a while, closes its gates and returns to idle.
    /// </summary>
    private async Task Initialize()
    {
        Initializing = true;
        MachineState = StateMachineState.INIT1;
        await SendStatus().ConfigureAwait(false);
        // Closing both gates and then holding for RequestHoldTime keeps INIT1 in at least one
        // periodic status frame; INIT2 then lasts until the gates rest.
        await TopGate.TryClose().ConfigureAwait(false);
        await BottomGate.TryClose().ConfigureAwait(false);
        await Task.Delay(RequestHoldTime).ConfigureAwait(false);
        MachineState = StateMachineState.INIT2;
        await WaitActuations(CancellationToken.None).ConfigureAwait(false);
        Initializing = false;
        // Back to IDLE; the final status frame ends the initialize request.
        MachineState = StateMachineState.IDLE;
        await SendStatus().ConfigureAwait(false);
    }

    /// <summary>
    /// One requested cycle is a plot of one cycle: the chamber fills through the top gate, is
    /// weighed in sub-cycles and empties through the bottom gate, and the sub-cycle, cycle and
    /// plot data follow on TPDO2.
    /// </summary>
    private async Task RunCycle()
    {
        // Waits without a timeout, so a request raised while a cycle runs starts after it.
        await _cycleLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // The host counts the request as taken once a flush/cycle is reported pending.
            FlushPending = true;
            await SendStatus().ConfigureAwait(false);
            await Task.Delay(RequestHoldTime).ConfigureAwait(false);
            // Cleared here, but the host only sees it cleared in the PLOTSTART status below.
            FlushPending = false;

            // DataAggregator is driven in nesting order: BeginPlot, BeginCycle, then BeginSubCycle
            // and UpdateSubCycleData per sub-cycle, then pre-cycle and cycle data, and last the
            // plot and plot tare check data.
            DataAggregator.BeginPlot();
            // Marks the left or the right plot, depending on IsRightActive at this moment.
            SetPlotStarted(true);
            MachineState = StateMachineState.PLOTSTART;
            await SendStatus().ConfigureAwait(false);
            await Task.Delay(StepTime).ConfigureAwait(false);

            DataAggregator.BeginCycle();
            CycleStarted = true;
            MachineState = StateMachineState.CYCLESTART;
            // The top gate opens for one StepTime, then the cycle waits until every gate rests
            // before weighing.
            await TopGate.TryOpen().ConfigureAwait(false);
            await SendStatus().ConfigureAwait(false);
            await Task.Delay(StepTime).ConfigureAwait(false);
            await TopGate.TryClose().ConfigureAwait(false);
            await WaitActuations(CancellationToken.None).ConfigureAwait(false);

            // At least one sub-cycle runs even when MaxSubCycleCount is 0 or negative; with the
            // default of 2, two sets of eight sub-cycle frames are sent.
            for (var i = 0; i < Math.Max(1, MaxSubCycleCount); i++)
            {
                DataAggregator.BeginSubCycle();
                SubCycleStarted = MeasurementStarted = true;
                MachineState = StateMachineState.SUBSAMPSTART;
                await SendStatus().ConfigureAwait(false);
                await Task.Delay(StepTime).ConfigureAwait(false);

                DataAggregator.UpdateSubCycleData();
                // Each sub-cycle's frames go out right after its data is updated and before its
                // flags drop.
                await SendSubCycleData().ConfigureAwait(false);
                SubCycleStarted = MeasurementStarted = false;
                await SendStatus().ConfigureAwait(false);
            }

            // Pre-cycle data comes before cycle data, while the chamber is still closed.
            DataAggregator.UpdatePreCycleData(false);
            DataAggregator.UpdateCycleData();
            // CYCLE1 may show only in a periodic status frame; the next explicit one follows the
            // cycle data.
            MachineState = StateMachineState.CYCLE1;
            await BottomGate.TryOpen().ConfigureAwait(false);
            await Task.Delay(StepTime).ConfigureAwait(false);
            await BottomGate.TryClose().ConfigureAwait(false);
            await WaitActuations(CancellationToken.None).ConfigureAwait(false);
            // Cycle frames follow the emptying, so the host gets them once the bottom gate rests
            // closed.
            await SendCycleData().ConfigureAwait(false);
            CycleStarted = false;
            await SendStatus().ConfigureAwait(false);
            await Task.Delay(StepTime).ConfigureAwait(false);

            // Plot data is built after the cycle frames are sent; each plot here holds one cycle.
            DataAggregator.UpdatePlotData();
            DataAggregator.UpdatePlotTareCheckData();
            await SendPlotData().ConfigureAwait(false);
            SetPlotStarted(false);
            MachineState = StateMachineState.IDLE;
            await SendStatus().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // The failure is logged and not rethrown, so the detached task completes normally.
            Logger.LogError(e, "The emulated cycle failed");
        }
        finally
        {
            // Released in finally, so a failed cycle does not block the next request.
            _cycleLock.Release();
        }
    }

    private void SetPlotStarted(bool started)
    {
        // The right plot flag goes out in TPDO1 byte 1 bit 7, the left one in byte 0 bit 2.
        if (IsRightActive)
        {
            RightPlotStarted = started;
        }
        else
        {
            LeftPlotStarted = started;
        }
    }

    /// <summary>
    /// TPDO1: byte 0 and 1 the state bits, byte 2 the collection mode, byte 3 the state machine
    /// state, byte 4 the halted actuator (none).
    /// </summary>
    private Task SendStatus()
    {
        // Nothing is sent unless the module is running, so neither the handlers nor the cyclic
        // event emit status while it is stopped.
        if (RunState != RunState.Running)
        {
            return Task.CompletedTask;
        }

        byte d0 = 0;
        d0 = d0.SetBit(0, Initializing);
        d0 = d0.SetBit(1, Harvesting);
        d0 = d0.SetBit(2, LeftPlotStarted);
        d0 = d0.SetBit(3, CycleStarted);
        d0 = d0.SetBit(4, SubCycleStarted);
        d0 = d0.SetBit(5, MeasurementStarted);
        d0 = d0.SetBit(6, FlushPending);
        d0 = d0.SetBit(7, TareInProgress);

        byte d1 = 0;
        // Bits 0 to 4 of byte 1 stay clear.
        d1 = d1.SetBit(5, Flushing);
        d1 = d1.SetBit(6, IsRightActive);
        d1 = d1.SetBit(7, RightPlotStarted);

        // Eight data bytes in all; bytes 5 to 7 are always zero.
        return Parent.Send(CanData.CreateTpdo1Data([d0, d1, (byte)CollectionMode, (byte)MachineState, 0, 0, 0, 0], Address)).AsTask();
    }

    /// <summary>
    /// Sets bit 7 of the TPDO2 index for right-observer data, so an index of 0x05 would go out as
    /// 0x85; the left side leaves it clear.
    /// </summary>
    private byte TpdoIndex(VCG.Tpdo2 index) => (byte)((byte)index | (IsRightActive ? 0x80 : 0));

    /// <summary>
    /// Every TPDO2 frame is padded to eight bytes before it is built.
    /// </summary>
    private Task SendTpdo2(CanDataBuilder builder) => Parent.Send(builder.PadTo(8).Build()).AsTask();

    /// <summary>
    /// Sub-cycle frames end with byte 6 clear and the sub-cycle number in byte 7.
    /// </summary>
    private async Task SendSubCycleData()
    {
        var sub = DataAggregator.SubCycleData;
        var number = sub.Counter;
        // The chamber counts as full unless the minimum weight flag is set; fullness is bit 7 of
        // the weight frame's first byte and bit 6 of the moisture frame's.
        var full = (sub.Flags & DataAggregator.SubCycleBuffer.SubCycleFlags.ChamberMinimumWeightNotMet) == 0;
        byte fullFlags = ((byte)0).SetBit(7, full);

        // The remaining weight is divided by five before the conversion; both weights go out as
        // clamped, signed 16-bit grams.
        await SendTpdo2(CanDataBuilder.CreateTpdo2(TpdoIndex(VCG.Tpdo2.SubCycleWeightData), Address)
            .AddByte(fullFlags).AddS16(Grams(sub.RemainingWeight / 5)).AddS16(Grams(sub.Weight)).AddByte(0).AddByte(number)).ConfigureAwait(false);
        await SendTpdo2(CanDataBuilder.CreateTpdo2(TpdoIndex(VCG.Tpdo2.SubCycleMoistureTestWeight), Address)
            .AddByte(((byte)0).SetBit(6, full)).AddS16(Tenths(sub.TestWeight)).AddS16(Hundredths(sub.Moisture)).AddByte(0).AddByte(number)).ConfigureAwait(false);
        await SendTpdo2(CanDataBuilder.CreateTpdo2(TpdoIndex(VCG.Tpdo2.SubCycleLoadCellVoltages), Address)
            .AddS16(Millivolts(sub.LoadCell3Voltage)).PadTo(6).AddByte(0).AddByte(number)).ConfigureAwait(false);
        await SendTpdo2(CanDataBuilder.CreateTpdo2(TpdoIndex(VCG.Tpdo2.SubCycleUncompensatedWeightData), Address)
            .AddS16(Grams(sub.UncompensatedWeight)).AddByte((byte)sub.CTWEOP).AddByte((byte)sub.UTWEOP).PadTo(6).AddByte(0).AddByte(number)).ConfigureAwait(false);
        await SendTpdo2(CanDataBuilder.CreateTpdo2(TpdoIndex(VCG.Tpdo2.SubCycleDependencies1), Address)
            .AddU16((ushort)Millivolts(sub.AbsolulteMoistureVoltage)).AddU16((ushort)Millivolts(sub.OscillatorVoltage)).PadTo(6).AddByte(0).AddByte(number)).ConfigureAwait(false);
        // Frequency in ten-thousandths; the probe temperature is offset by 100 before tenths, so
        // the unsigned 16 bits hold negative readings: -20 becomes 800.
        await SendTpdo2(CanDataBuilder.CreateTpdo2(TpdoIndex(VCG.Tpdo2.SubCycleDependencies2), Address)
            .AddU16((ushort)(sub.OscillatorFrequency * 10000)).AddU16((ushort)((sub.ProbeTemperature + 100) * 10)).PadTo(6).AddByte(0).AddByte(number)).ConfigureAwait(false);
        await SendTpdo2(CanDataBuilder.CreateTpdo2(TpdoIndex(VCG.Tpdo2.SubCycleDependencies3), Address)
            .AddByte(0).AddU16((ushort)Millivolts(sub.EM2SupplyVoltage)).PadTo(6).AddByte(0).AddByte(number)).ConfigureAwait(false);
        await SendTpdo2(CanDataBuilder.CreateTpdo2(TpdoIndex(VCG.Tpdo2.SubCycleBulkDensity), Address)
            .AddS16(Tenths(sub.BulkDensity)).PadTo(6).AddByte(0).AddByte(number)).ConfigureAwait(false);
    }

    /// <summary>
    /// Cycle frames end with the cycle number in byte 6 and the plot and cycle numbers (a nibble
    /// each) in byte 7.
    /// </summary>
    private async Task SendCycleData()
    {
        var cycle = DataAggregator.CycleData;
        // Byte 7 packs the low nibble of each counter: plot 3 and cycle 18 give 0x32.
        var plotCycle = (byte)(((DataAggregator.PlotData.Counter & 0x0F) << 4) | (cycle.Counter & 0x0F));
        // Overflow is bit 1 and flush bit 7 of the weight frame's first byte; minimum weight not
        // met is bit 0 of the moisture frame's first byte.
        var flags = ((byte)0).SetBit(1, cycle.Flags.HasFlag(DataAggregator.CycleDataBuffer.CycleFlags.Overflow))
                             .SetBit(7, cycle.Flags.HasFlag(DataAggregator.CycleDataBuffer.CycleFlags.Flush));
        var minWeightNotMet = ((byte)0).SetBit(0, cycle.Flags.HasFlag(DataAggregator.CycleDataBuffer.CycleFlags.MinimumWeightNotMet));

        CanDataBuilder Frame(VCG.Tpdo2 index) => CanDataBuilder.CreateTpdo2(TpdoIndex(index), Address);
        // Padding to six first puts the trailer in the same place whatever the payload length.
        async Task Send(CanDataBuilder b) => await SendTpdo2(b.PadTo(6).AddByte(cycle.Counter).AddByte(plotCycle)).ConfigureAwait(false);

        await Send(Frame(VCG.Tpdo2.CycleWeightData).AddByte(flags).AddS16(Grams(cycle.Weight / 5)).AddByte((byte)cycle.CPWEOP)).ConfigureAwait(false);
        await Send(Frame(VCG.Tpdo2.CycleMoistureTestWeight).AddByte(minWeightNotMet).AddS16(Hundredths(cycle.Moisture)).AddS16(Tenths(cycle.TestWeight))).ConfigureAwait(false);
        await Send(Frame(VCG.Tpdo2.CycleLoadCellVoltages).AddS16(Millivolts(cycle.LoadCell1Voltage)).AddS16(Millivolts(cycle.LoadCell2Voltage))).ConfigureAwait(false);
        await Send(Frame(VCG.Tpdo2.CycleUncompensatedWeightData).AddS16(Grams(cycle.UncompensatedWeight / 5)).AddByte(0).AddByte(0).AddByte((byte)cycle.UPWEOP)).ConfigureAwait(false);

        // Each Q value is packed as 12 bits of thousandths: the low byte of qPw, then its high
        // nibble with qTw's low nibble above it, then qTw's upper eight bits. Two Q values of 1.0
        // (1000, 0x3E8) give the bytes 0xE8, 0x83 and 0x3E.
        var qPw = (int)(cycle.PlotWeightQ * 1000);
        var qTw = (int)(cycle.TestWeightQ * 1000);
        await Send(Frame(VCG.Tpdo2.CycleDependencies).AddByte(0).AddByte((byte)qPw).AddByte((byte)(((qPw >> 8) & 0x0F) | ((qTw & 0x0F) << 4))).AddByte((byte)(qTw >> 4)).AddByte((byte)cycle.AccelerometerEOP)).ConfigureAwait(false);
        await Send(Frame(VCG.Tpdo2.CycleBulkDensity).AddS16(Tenths(cycle.BulkDensity))).ConfigureAwait(false);
        // These two voltages come straight from DataProvider, not from the cycle buffer.
        await Send(Frame(VCG.Tpdo2.AdditionalCycleLoadCellVoltages).AddS16(Millivolts(DataProvider.LoadCell3Voltage)).AddS16(Millivolts(DataProvider.LoadCell4Voltage))).ConfigureAwait(false);
    }

    /// <summary>
    /// Plot frames end with the plot number in bytes 6 and 7.
    /// </summary>
    private async Task SendPlotData()
    {
        var plot = DataAggregator.PlotData;
        // The plot counter is truncated to a byte and sent in both trailer bytes.
        var number = (byte)plot.Counter;

        CanDataBuilder Frame(VCG.Tpdo2 index) => CanDataBuilder.CreateTpdo2(TpdoIndex(index), Address);
        async Task Send(CanDataBuilder b) => await SendTpdo2(b.PadTo(6).AddByte(number).AddByte(number)).ConfigureAwait(false);

        // Plot weights go as 32-bit grams with no clamp: 40 kg is 40000, beyond the 32767 a 16-bit
        // field holds.
        await Send(Frame(VCG.Tpdo2.PlotWeightData).AddByte(0).AddS32(Grams32(plot.Weight))).ConfigureAwait(false);
        await Send(Frame(VCG.Tpdo2.PlotMoistureTestWeight).AddByte(0).AddS16(Hundredths(plot.Moisture)).AddS16(Tenths(plot.TestWeight))).ConfigureAwait(false);
        // Tare checks for moisture and test weight are tenths in signed bytes, truncated: 1.57
        // becomes 15.
        await Send(Frame(VCG.Tpdo2.PlotTareCheckValues).AddS16(Grams(plot.WeightTareCheck)).AddSByte((sbyte)(plot.MoistureTareCheck * 10)).AddSByte((sbyte)(plot.TestWeightTareCheck * 10)).AddByte((byte)plot.Flags)).ConfigureAwait(false);
        await Send(Frame(VCG.Tpdo2.PlotUncompensatedWeightData).AddS32(Grams32(plot.UncompensatedWeight))).ConfigureAwait(false);
        await Send(Frame(VCG.Tpdo2.PlotBulkDensity).AddS16(Tenths(plot.BulkDensity))).ConfigureAwait(false);
    }

    /// <summary>
    /// The data provider works in kilograms; the frames carry grams.
    /// </summary>
    private static short Grams(float kilograms) => Scale(kilograms, 1000);

    /// <summary>
    /// Like Grams, these go through Scale, which rounds and then clamps to the short range:
    /// Tenths(12.34) is 123, and Grams(40) is 32767.
    /// </summary>
    private static short Tenths(float value) => Scale(value, 10);

    private static short Hundredths(float value) => Scale(value, 100);

    private static short Millivolts(float volts) => Scale(volts, 1000);

    /// <summary>
    /// NaN (an average over nothing) is sent as 0.
    /// </summary>
    private static short Scale(float value, float factor) =>
        float.IsNaN(value) ? (short)0 : (short)Math.Clamp(Math.Round(value * factor), short.MinValue, short.MaxValue);

    /// <summary>
    /// Rounded and cast with no clamp: 2.5 kg gives 2500, and NaN gives 0.
    /// </summary>
    private static int Grams32(float kilograms) => float.IsNaN(kilograms) ? 0 : (int)Math.Round(kilograms * 1000.0);
}
