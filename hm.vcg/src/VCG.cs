namespace ELBELIA.Devices.VCG;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
///     Vcg device topology
/// </summary>
public static class VCG
{
    /// <summary>
    ///     Node ID for the 1st actuator board.
    /// </summary>
    public const int Actuator1NodeId = 0x40;

    /// <summary>
    ///     Node ID for the 2nd actuator board.
    /// </summary>
    public const int Actuator2NodeId = 0x41;

    /// <summary>
    ///     Node ID for the 3rd actuator board.
    /// </summary>
    public const int Actuator3NodeId = 0x42;

    /// <summary>
    /// Unlike the other node IDs this one is typed as byte.
    /// </summary>
    public const byte Console = 0x20;

    /// <summary>
    ///     Node ID for the act v2 dsp board.
    /// </summary>
    public const int Dsp2NodeId = 0x38;

    /// <summary>
    ///     Node ID for the dsp board.
    /// </summary>
    public const int DspNodeId = 0x30;

    /// <summary>
    ///     Base TPDO error value
    /// </summary>
    internal const short ErrorPdoBase = 128;

    /// <summary>
    ///     Node ID for the ccg v2 gateway boards.
    /// </summary>
    public const int Gateway2NodeId = 0x3A;

    /// <summary>
    ///     Node ID for the ccg gateway boards.
    /// </summary>
    public const int GatewayNodeId = 0x32;

    /// <summary>
    ///     Node ID for the pc emulator.
    /// </summary>
    public const int HostNodeId = 0x34;

    /// <summary>
    ///     Base ID for network management commands.
    /// </summary>
    /// <remarks>This is a constant value used in network management commands and is set to 0x700.</remarks>
    public const short NmtBase = 0x700;

    //Note: CAN Open protocol specific
    public const int SdoBadParameter = 0x06040043;
    /// <summary>
    /// CANopen SDO abort codes, kept as int because they need 32 bits.
    /// </summary>
    public const int SdoBadSubIndex = 0x06090011;
    
    /// <summary>
    /// Runs once before the first member of this class is used, so CanData picks up this host node
    /// ID only after something touches this class.
    /// </summary>
    static VCG() => CanData.HostNodeId = HostNodeId;

    /// <summary>
    ///     Identifier for the central collection unit (CCU/CCI) in the network.
    /// </summary>
    ///
    /// <remarks>
    ///     This constant is used to identify the node responsible 
    ///     for collecting and sending data in the system.
    /// </remarks>
    public static byte CCINodeId => 0x33;

    /// <summary>
    ///     Makes subindexed pdo data
    /// </summary>
    /// <param name="subindex">Subindex</param>
    /// <param name="data">Data</param>
    /// <returns>Pdo data</returns>
    public static IEnumerable<byte> MakeSubindexedPdoData( byte subindex, IEnumerable<byte> data ) => new[] { subindex }.Concat( data );

    /// <summary>
    ///     Gets a key into the device kernel data dictionary
    /// </summary>
    /// <param name="address">Device address (unique on the bus)</param>
    /// <param name="index">SDO index</param>
    /// <returns>Key into data cache</returns>
    internal static int GetKernelCommandKey( byte address, short index ) =>
        ( 1 << 16 ) + ( address << 16 ) + index;

    /// <summary>
    ///     Sends a broadcast message requesting the version of the legacy firmware on all the board on a system
    /// </summary>
    /// <param name="canPort">CanPort instance that will perform the actual push operation for the request</param>
    /// <remarks>
    ///     This SDO request is strictly unique to MCG/PDB boards
    /// </remarks>
    public static async Task BroadcastLegacyBuildNumberRequest( this ICanPort canPort )
    {
        //we have to create the can data manually, because it has an unorthodox format
        //the GUI currently uses SRV_WRITE_RAM with a node ID of 0xff and an SDO index of 0, so our best guess
        //is construct a can data command with that assumption, and send it using a port.
        CanData canData = new( 0x09, 0xFF, 0x00, 0xFF );

        // Only the write is awaited; any replies arrive elsewhere, and this task finishes after
        // the fixed delay that follows.
        await canPort.Write( canData ).ConfigureAwait( false );

        //duplicate what the GUI is doing, so there could be multiple tasks awaiting this request
        //and we can't reliably know when the last one is received.
        await Task.Delay( TimeSpan.FromMilliseconds( 500.0 ) ).ConfigureAwait( false );
    }

    //---SDOs we use---

    /// <summary>
    ///     Collection of Standard CANOpen Sdo Entries
    /// </summary>
    public static class Sdo
    {
        /// <summary>
        /// Actuator1Settings through Actuator16Settings are consecutive indexes from 20752 to
        /// 20767; the helpers below depend on that order, with 1 to 8 on the first module and 9 to
        /// 16 on the second.
        /// </summary>
        public const short Actuator10Settings = 20761;
        public const short Actuator11Settings = 20762;
        public const short Actuator12Settings = 20763;
        public const short Actuator13Settings = 20764;
        public const short Actuator14Settings = 20765;
        public const short Actuator15Settings = 20766;
        public const short Actuator16Settings = 20767;

        public const short Actuator1Info = 8193;

        public const short Actuator1Settings = 20752;
        public const short Actuator2Info = 8194;

        public const short Actuator2Settings = 20753;
        public const short Actuator3Settings = 20754;
        public const short Actuator4Settings = 20755;
        public const short Actuator5Settings = 20756;
        public const short Actuator6Settings = 20757;
        public const short Actuator7Settings = 20758;
        public const short Actuator8Settings = 20759;
        public const short Actuator9Settings = 20760;

        public const short ActuatorMappingIndex = 20738;

        public const short ActuatorModuleConfigIndex = 20737;
        /// <summary>
        /// Shares the value 20736 with CanSettingsIndex, so the two cannot be told apart by index
        /// alone.
        /// </summary>
        public const short ActuatorModuleSystemSettingsIndex = 20736;

        public const short BootloaderInfoIndex = 12290;

        public const short CanSettingsIndex = 20736;

        public const short CanStatusIndex = 12291;

        public const short DeviceInfo = 8192;

        public const byte DeviceNameSubIndex = 0x00;

        public const short DiagnosticInfoIndex = 12292;

        public const short DspActuator1Settings = 20768;
        public const short DspActuator2Settings = 20769;
        public const short DspActuator3Settings = 20770;
        public const short DspActuator4Settings = 20771;
        public const short DspActuator5Settings = 20772;
        public const short DspActuator6Settings = 20773;

        public const short DspAnalogInfo = 8195;

        public const short DspChassisCoefficentsIndex = 20792;

        public const short DspCoreInfo = 8196;

        public const short DspModuleCoefficientsIndex = 20793;

        public const short EM2Info = 8197;

        public const short FirmwareInfoIndex = 12289;

        /// <summary>
        /// A mutable static field, not a constant, and it stays 0 unless something assigns it.
        /// </summary>
        public static short GenericError;

        public const short LevelSensorIndex = 20787;

        public const short ModuleInfoIndex = 12288;

        public const short MoistureCurveParametersIndex = 20788;

        public const short MoistureCurvePercentIndex = 20789;

        public const short MoistureCurveVoltageIndex = 20790;

        public const short MoistureGrainTypeDiscoveryIndex = 20795;

        /// <summary>
        /// Typed as int while the other indexes are short, so passing it where a short is expected
        /// needs a cast.
        /// </summary>
        public const int MoistureSensorIndex = 20785;

        public const short SystemInfoIndex = 8208;
        public const short SystemSettingsIndex = 20791;

        public const short TestWeightSensorIndex = 20786;

        public const short WeightSensorIndex = 20784;

        public const short ConstituentOffsetsIndex = 20794;

        public const int ConstituentOffsetCount = 6;

        /// <summary>
        ///     Gets a 1-based absolute actuator number given a 1-based relative actuator number and a 1-based module number
        /// </summary>
        /// <param name="moduleNumber">1-based module number</param>
        /// <param name="relativeActuatorNumber">1-based relative actuator number</param>
        public static int GetAbsoluteActuatorNumber( int moduleNumber, int relativeActuatorNumber ) =>
            ( ( moduleNumber & 15 ) << 4 ) | ( relativeActuatorNumber & 15 );

        /// <summary>
        ///     Gets a 1-based module number from an SDO index
        /// </summary>
        /// <param name="sdoIndex">SDO index</param>
        public static int GetActuatorModuleNumber( short sdoIndex ) =>
            sdoIndex < DspActuator1Settings
                ? sdoIndex < Actuator9Settings ? 1 : 2
                : 0;

        /// <summary>
        ///     Gets a 1-based module number from an SDO index and Node ID
        /// </summary>
        /// <param name="sdoIndex">SDO index</param>
        /// <param name="moduleNodeId">CAN Node ID</param>
        public static int GetActuatorModuleNumber( short sdoIndex, byte moduleNodeId )
        {
            // A node ID in the actuator board range takes priority over the index, so 0x40 gives
            // 1, 0x41 gives 2 and 0x42 gives 3.
            if ( moduleNodeId is >= Actuator1NodeId and <= Actuator3NodeId )
            {
                return ( moduleNodeId - Actuator1NodeId ) + 1;
            }

            // Any other node ID falls back to the index rule used by the single-argument overload.
            return sdoIndex < DspActuator1Settings
                ? sdoIndex < Actuator9Settings ? 1 : 2
                : 0;
        }

        /// <summary>
        ///     Gets a 1-based absolute actuator number from an SDO index and a Node ID
        /// </summary>
        /// <param name="sdoIndex">SDO index</param>
        /// <param name="moduleNodeId">CAN Node ID</param>
        public static int GetActuatorNumberFromSdoIndex( short sdoIndex, byte moduleNodeId )
        {
            // The relative number repeats every 8 indexes, so both modules yield 1 to 8 and the
            // module number tells them apart.
            int relativeActuatorNumber = GetRelativeActuatorNumber( sdoIndex );
            int moduleNumber = GetActuatorModuleNumber( sdoIndex, moduleNodeId );
            return GetAbsoluteActuatorNumber( moduleNumber, relativeActuatorNumber );
        }

        /// <summary>
        ///     Gets a 1-based relative actuator number from an SDO index
        /// </summary>
        /// <param name="sdoIndex">SDO index</param>
        public static int GetRelativeActuatorNumber( short sdoIndex ) =>
            ( ( sdoIndex - Actuator1Settings ) % 0x08 ) + 1;

        /// <summary>
        /// These are subindex values, which is why they start at 0.
        /// </summary>
        public static class ActuatorConfigSettings
        {
            public const byte ActModule1Address = 0;
            public const byte ActModule2Address = 1;
        }

        public enum ActuatorMapping
        {
            Top,
            Bottom,
            Separator,
            Isolation,
            Evacuation,
            Left,
            Right,
            Right2,
            Diverter
        }

        public enum ActuatorModuleSystemSettings
        {
            HaltOnLimitSwitchTimeout
        }

        /// <summary>
        /// Enum member order sets the subindex values, starting at 0; reordering or inserting
        /// members changes what is sent over the bus.
        /// </summary>
        public enum ActuatorSettings
        {
            ActuatorType,
            OpenStateTime,
            OpenTransitionTime,
            CloseTransitionTime,
            LimitSwitchOnClose,
            LimitSwitchOnOpen
        }

        public static class BootloaderInfo
        {
            public const byte MajorVersion = 0;
            public const byte MinorVersion = 1;
        }

        public enum CanSettings
        {
            SoftwareReset,
            NodeId,
            BaudRate,
            RestoreDefaults,
            InitiateSettingsTransfer,
            InitiateMoistureCurveTransfer
        }

        public static class CanStatus
        {
            public const byte Arbitration = 1;
            public const byte ErrorCode = 2;
            public const byte ErrorWarningLimit = 3;
            public const byte RxErrorCount = 4;
            /// <summary>
            /// The values are not in member order; Status is subindex 0.
            /// </summary>
            public const byte Status = 0;
            public const byte TxErrorCount = 5;
        }

        public enum ChassisCoefficients
        {
            Ap,
            Bp,
            Cp,
            Dp,
            At,
            Bt,
            Ct,
            Dt,
            /// <summary>
            /// CommitIndex follows the eight coefficients, so it is subindex 8.
            /// </summary>
            CommitIndex
        }

        public enum ConstituentOffset : byte
        {
            NamePart1,
            NamePart2,
            NamePart3,
            Offset
        }

        public enum DiagnosticInfo
        {
            DiagnosticFlags,
            CrashTask,
            CrashProgramCounter,
            DiagnosticStreamingEnabled
        }

        public enum FirmwareInfo
        {
            MajorVersion,
            MinorVersion,
            PatchVersion,
            BuildType,
            BuildDate,
            BuildTime
        }

        public enum LevelSensor
        {
            LeftLevelThreshold,
            RightLevelThreshold,
            Right2LevelThreshold,
            CapacitiveSensorEnabled,
            LevelTripSource,
            ClearDelay,
            LeftLevelDetectTare,
            RightLevelDetectTare,
            Right2LevelDetectTare
        }

        public enum ModuleCoefficients
        {
            Ax,
            Bx,
            Cx,
            Dx,
            Ay,
            By,
            Cy,
            Dy,
            Az,
            Bz,
            Cz,
            Dz,
            /// <summary>
            /// CommitIndex follows the twelve coefficients, so it is subindex 12.
            /// </summary>
            CommitIndex
        }

        public enum ModuleInfo
        {
            SerialNumberPart1,
            SerialNumberPart2,
            BomRevision,
            PcbRevision,
            NodeId,
            Reset,
            TerminationEnabled
        }

        public enum MoistureGrainTypeDiscovery : byte
        {
            SupportedGrainTypeCount,
            GrainTypeModelIdentifier,
            NamePart1,
            NamePart2,
            NamePart3,
            NamePart4
        }

        public enum MoistureParameters
        {
            CurveCalibrationTemperature,
            CurveTemperatureCoefficient,
            MoistureCurveName1,
            MoistureCurveName2,
            MoistureCurveName3,
            MoistureCurveName4,
            MoistureCurveName5,
            GrainType,
            Offset,
            SampleCount,
            ScioCropPart1,
            ScioCropPart2,
            ScioCropPart3,
            ScioCropPart4,
            ScioCropPart5,
            ScioCropPart6,
            ScioCropPart7,
            ScioCropPart8
        }

        public enum MoistureSensor : byte
        {
            MoistureTareWarningThreshold,
            MoistureTareVoltage,
            MoistureTareVp,
            MoistureTareFrequency,
            Reset,
            MoistureSerialPart1,
            MoistureSerialPart2,
            MoistureSerialPart3,

            MoistureCalibrationFrequencyGain,
            MoistureCalibrationFrequencyOffset,
            MoistureCalibrationFrequencyEmpty,
            MoistureCalibrationVoltageGain,
            MoistureCalibrationVoltageOffset,
            MoistureCalibrationVoltageEmpty
        }

        public enum SoftwareVersion
        {
            MajorVersion,
            MinorVersion,
            PatchVersion
        }

        public enum SystemInfo
        {
            MoistureSensorType
        }

        public enum SystemSettings
        {
            GrainGageSystemType,

            MaxSubCycleCount,

            HaltOnLimitSwitchTimeout,
            HaltOnTareWarning,
            DspBoardType,
            InsertCount,
            DebugStreamingEnable,
            OverrideThreshold,
            AutoTareCheckDisabled,
            IsolationGateMode,
            AutoTareWeightEnabled
        }

        public enum TestWeightSensor : byte
        {
            CupSampleVolume,
            LoadCell3Coefficient,
            /// <summary>
            /// Set to 3 explicitly, so subindex 2 has no name here.
            /// </summary>
            TestWeightTareWarningThreshold = 3
        }

        public enum WeightSensor : byte
        {
            MinWeightThreshold,
            FullChamberWeight,
            LoadCellCount,
            WeighTime,

            SlopeAndMotionEnabled,
            LoadCell1Coefficient,
            LoadCell2Coefficient,
            WeightTareWarningThreshold,
            RealTimeStreamingRate,
            EvacuationDelay,
            QTare,
            SlopeAndMotion1GValue,
            WeightTare,
            ChamberHeadRoom,
            WeightTripThreshold,
            ImpactDelay,
            FullBucketWeight,
            TripCapacity,
            QTareTW,
            
            /// <summary>
            /// The trailing comma is allowed; LoadCell4Coefficient takes the next value after
            /// QTareTW.
            /// </summary>
            LoadCell4Coefficient,
        }
    }

    //---PDOs we use---

    public enum ActTpdo4 : byte
    {
        /// <summary>
        /// Only value 1 is defined; code reading a byte into this type may hold values with no
        /// named member.
        /// </summary>
        ActuatorStateInfo = 1
    }

    public enum DigitalInputMode : byte
    {
        LimitSwitch,
        Counter
    }

    public enum DigitalInputPort
    {
        DigitalInputPort1,
        DigitalInputPort2,
        DigitalInputPort3,
        DigitalInputPort4,
        DigitalInputPort5,
        DigitalInputPort6,
        DigitalInputPort7,
        DigitalInputPort8
    }

    public enum Rpdo3
    {
        WeightCalibration = 1,
        ChamberCalibration = 2,
        TestWeightCalibration = 3,
        SlopeAndMotionCalibrationControl = 5
    }

    public enum Tpdo2
    {
        PlotWeightData = 1,
        PlotMoistureTestWeight = 2,
        /// <summary>
        /// These values fall into groups: plot kinds from 1 up, cycle kinds 16 higher (0x11 = 17)
        /// and sub-cycle kinds 32 higher, so PlotWeightData 1, CycleWeightData 17,
        /// SubCycleWeightData 33.
        /// </summary>
        CycleWeightData = 0x11,
        CycleMoistureTestWeight = 18,
        SubCycleWeightData = 33,
        SubCycleMoistureTestWeight = 34,

        PlotTareCheckValues = 3,

        CycleLoadCellVoltages = 19,
        SubCycleLoadCellVoltages = 35,

        PlotUncompensatedWeightData = 4,
        CycleUncompensatedWeightData = 20,
        SubCycleUncompensatedWeightData = 36,

        CycleDependencies = 21,
        SubCycleDependencies1 = 37,
        SubCycleDependencies2 = 38,
        SubCycleDependencies3 = 39,

        PlotBulkDensity = 8,
        CycleBulkDensity = 24,
        SubCycleBulkDensity = 40,

        AdditionalCycleLoadCellVoltages = 25,

        PlotSecondaryMoisture = 10,
        CycleSecondaryMoisture = 26,
        SubCycleSecondaryMoisture = 42
    }

    public enum Tpdo3
    {
        WeightCalibration = 1,
        ChamberCalibration = 2,
        TestWeightCalibration = 3,
        /// <summary>
        /// Value 4 is skipped here, as in Rpdo3.
        /// </summary>
        SlopeAndMotionCalibration = 5
    }

    public enum Tpdo4 : byte
    {
        RealTimeWeight,
        DiagnosticWeight,
        DiagnosticPlotWeightData,
        DiagnosticMoisture,
        DiagnosticMoistureDependencies,
        DiagnosticTestWeight,
        DiagnosticMiscData,
        DiagnosticTareCheckValues,
        ModuleStatus,
        DiagnosticLevelReadings,
        ActuatorStateInfo,
        AdditionalVoltages,
        DiagnosticBulkDensity,
        DiagnosticSecondaryMoisture,
        /// <summary>
        /// Set apart from the low sequential values, starting at 128, which is also ErrorPdoBase.
        /// </summary>
        DebugStreamData = 128,
        CanStatus = 129
    }
}
