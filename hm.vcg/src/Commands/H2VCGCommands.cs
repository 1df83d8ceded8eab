/*
 * Builds and holds the command objects for one H2GrainGage device. The constructor is protected,
 * so other code creates instances through CreateInstance, which constructs and then calls
 * Initialize. Initialize runs the base registration first and then registers six H2 command
 * groups, which it exposes as properties. The overrides supply H2-specific actuator, RPDO1, TPDO2
 * and TPDO4 command objects built from the same device.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Implements the list of commands that could be sent to the H2 datagrain central architecture
/// </summary>
public class H2VCGCommands : VcgDeviceCommands, IH2VCGCommands {
    private readonly H2GrainGage _h2GrainGage;

    protected H2VCGCommands(H2GrainGage h2, ILoggerFactory loggerFactory) : base(h2, VCG.DspNodeId, loggerFactory) {
        // The concrete device is kept in the field for the PDO command constructors, while the
        // property exposes only the interface.
        H2Device = _h2GrainGage = h2;
    }

    public IH2GrainGage H2Device { get; }

    /// <summary>
    /// Creates a new instance of the H2VcgCommands class.
    /// </summary>
    /// <param name="h2">Defines the H2GrainGage for the new instance</param>
    /// <returns>Returns a new created and initialized instance of the H2VcgCommands class.</returns>
    public static H2VCGCommands CreateInstance(H2GrainGage h2, ILoggerFactory loggerFactory) {
        H2VCGCommands result = new(h2, loggerFactory);
        // The command group properties stay null until Initialize has run.
        result.Initialize();

        return result;
    }

    public MoistureSensorSdoCommands MoistureSensor { get; protected set; }

    public MoistureGrainTypeDiscoverySdoCommands MoistureGrainTypeDiscovery { get; protected set; }

    public MoistureCurveCommands MoistureCurve { get; protected set; }

    public LevelSensorSdoCommands LevelSensor { get; protected set; }

    public EM2VersionCommands EM2Version { get; set; }

    public SystemInfoSdoCommands SystemInfo { get; protected set; }

    protected override ActuatorCommandHost GetActuatorCommandHost() {
        List<ActuatorCommands> result = new();

        // The key range is inclusive, so 0x5110 through 0x5125 gives 22 actuator commands. Each
        // one is registered and also handed to the host.
        for (short key = 0x5110; key <= 0x5125; key++) {
            var command = new H2ActuatorCommands(key, H2Device, VCG.GatewayNodeId, LoggerFactory);

            result.Add(RegisterCommand<H2ActuatorCommands>(command));
        }

        return new H2ActuatorCommandHost(this, VCG.GatewayNodeId, LoggerFactory, result);
    }

    protected override Rpdo1Command GetRpdo1Command() => new H2Rpdo1Command(_h2GrainGage, LoggerFactory);
    protected override Tpdo2Command GetTpdo2Command() => new H2Tpdo2Command(_h2GrainGage, LoggerFactory);
    protected override Tpdo4Command GetTpdo4Command() => new H2Tpdo4Command(_h2GrainGage, LoggerFactory);

    protected override void Initialize() {
        // The base registration must finish before the H2-specific groups are added.
        base.Initialize();

        MoistureCurve = RegisterCommand(new MoistureCurveCommands(H2Device, LoggerFactory));
        MoistureGrainTypeDiscovery = RegisterCommand(new MoistureGrainTypeDiscoverySdoCommands(H2Device, LoggerFactory));
        MoistureSensor = RegisterCommand(new MoistureSensorSdoCommands(H2Device, LoggerFactory));
        LevelSensor = RegisterCommand(new LevelSensorSdoCommands(H2Device, LoggerFactory));
        EM2Version = RegisterCommand(new EM2VersionCommands(H2Device, LoggerFactory));
        SystemInfo = RegisterCommand(new SystemInfoSdoCommands(H2Device, LoggerFactory));
    }
}
