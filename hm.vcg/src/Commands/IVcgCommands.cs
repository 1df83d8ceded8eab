using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ELBELIA.Devices.VCG.Commands
{
    /// <summary>
    /// Defines the commands for the GrainGage Version 2 Device
    /// </summary>
    public interface IVcgCommands : IDisposable, IEnumerable<IVCGCommand>
    {
        /// <summary>
        /// Gets the actuator commands.
        /// </summary>
        /// <value>
        /// The actuator commands.
        /// </value>
        ActuatorCommandHost ActuatorCommands { get; }

        /// <summary>
        /// Gets the actuator mapping.
        /// </summary>
        /// <value>
        /// The actuator mapping.
        /// </value>
        ActuatorMappingCommands ActuatorMapping { get; }

        /// <summary>Gets the calibration.</summary>
        /// <value>The calibration.</value>
        CalibrationCommands? Calibration { get; }

        /// <summary>
        /// Gets the errors.
        /// </summary>
        /// <value>The errors.</value>
        GatewayErrorPdoCommand Errors { get; }

        /// <summary>
        /// Gets the factory reset.
        /// </summary>
        /// <value>
        /// The factory reset.
        /// </value>
        FactoryResetCommand FactoryReset { get; }

        /// <summary>
        /// Gets the commands used to control GrainGage.
        /// </summary>
        /// <value>The control commands.</value>
        Rpdo1Command H2ControlCommands { get; }

        /// <summary>
        /// Gets the commands used to obtain diagnostic information from GrainGage.
        /// </summary>
        /// <value>The diagnostics.</value>
        Tpdo4Command H2Diagnostics { get; }

        /// <summary>
        /// Gets the data used to plot the cycle and construct the glean file.
        /// </summary>
        /// <value>The plot data.</value>
        Tpdo2Command H2PlotData { get; }

        /// <summary>
        /// Gets the commands used to obtain state information
        /// </summary>
        /// <value>The state information.</value>
        Tpdo1Command H2StateInfo { get; }

        /// <summary>
        /// Gets the commands used to send and respond to heartbeats.
        /// </summary>
        /// <value>The heartbeat.</value>
        HeartbeatCommands Heartbeat { get; }

        /// <summary>
        /// Device that owns these commands.
        /// </summary>
        IVCGDevice Parent { get; }

        /// <summary>
        /// Gets the remote enter PDO command.
        /// </summary>
        /// <value>The remote enter.</value>
        RemoteEnterCommand RemoteEnter { get; }

        /// <summary>
        /// Gets the system settings.
        /// </summary>
        /// <value>The system settings.</value>
        SystemSettingsCommands SystemSettings { get; }

        /// <summary>
        /// Gets the test weight sensor.
        /// </summary>
        /// <value>
        /// The test weight sensor.
        /// </value>
        TestWeightSensorCommands TestWeightSensor { get; }

        /// <summary>
        /// Gets the weight sensor.
        /// </summary>
        /// <value>The weight sensor.</value>
        WeightSensorSdoCommands WeightSensor { get; }

        /// <summary>
        /// Looks up a registered command by type.
        /// </summary>
        public T Get<T>() where T : IVCGCommand;

        /// <summary>
        /// Registers the command with the device.
        /// Any received CAN messages with this command's key are routed to this command instance.
        /// </summary>
        /// <typeparam name="T">The type of the command to register.</typeparam>
        /// <param name="command">The command.</param>
        /// <returns>The registered command.</returns>
        T RegisterCommand<T>(T command) where T : IVCGCommand;
    }
}
