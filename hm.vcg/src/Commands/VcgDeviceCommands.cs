
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;

namespace ELBELIA.Devices.VCG.Commands
{
    /// <summary>
    /// <see cref="VcgDeviceCommands"/> are the commands for the <see cref="VCGDevice"/>.
    /// </summary>
    public class VcgDeviceCommands
        : VCGCommandRegistry, IVcgCommands, IDisposable
    {
        private readonly VCGDevice _vcgDevice;
        
        /// <summary>
        /// Constructs a new instance of <see cref="VcgDeviceCommands"/>.
        /// </summary>
        /// <param name="h2">The <see cref="VCGDevice"/> parent.</param>
        /// <param name="dspReceiverNodeId">The dsp receiver node id.</param>
        /// <param name="loggerFactory">The <see cref="ILoggerFactory"/> to use.</param>
        protected VcgDeviceCommands(VCGDevice h2, byte dspReceiverNodeId, ILoggerFactory loggerFactory)
            : base()
        {
            Parent = _vcgDevice = h2;
            // Node ids are one byte, so the cast wraps: a DSP node id of 254 gives a gateway id of
            // 0 and 255 gives 1. The gateway always sits two ids above the DSP receiver.
            GatewayReceiverNodeId = (byte)(dspReceiverNodeId + 2);
            LoggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        /// <summary>
        /// The gateway receiver node id.
        /// </summary>
        protected byte GatewayReceiverNodeId { get; }

        /// <summary>
        /// The logger factory provided in the constructor.
        /// </summary>
        protected ILoggerFactory LoggerFactory { get; }

        /// <summary>
        /// <see cref="ActuatorCommandHost"/>
        /// </summary>
        public ActuatorCommandHost ActuatorCommands { get; private set; }

        /// <summary>
        /// Actuator mapping commands. Returns an <see cref="ActuatorMappingCommands"/> instance.
        /// </summary>
        public ActuatorMappingCommands ActuatorMapping { get; private set; }

        /// <summary>
        /// Gets the parent <see cref="IVCGDevice"/>.
        /// </summary>
        public IVCGDevice Parent { get; }

        /// <summary>
        /// Heart beat. Returns a <see cref="HeartbeatCommands"/> instances.
        /// </summary>
        public HeartbeatCommands Heartbeat { get; private set; }
        
        /// <summary>
        /// RPDO 1, sent to control the H2.
        /// </summary>
        public Rpdo1Command H2ControlCommands { get; private set; }

        /// <summary>
        /// TPDO 1, the VcgH2 state information.
        /// </summary>
        public Tpdo1Command H2StateInfo { get; private set; }

        /// <summary>
        /// TPDO 2, the VcgH2 plot data.
        /// </summary>
        public Tpdo2Command H2PlotData { get; private set; }

        /// <summary>
        /// TPDO 4, the VcgH2 diagnostics.
        /// </summary>
        public Tpdo4Command H2Diagnostics { get; private set; }

        /// <summary>
        /// SDO commands. Returns a <see cref="WeightSensorSdoCommands"/> instance.
        /// </summary>
        public WeightSensorSdoCommands WeightSensor { get; private set; }

        /// <summary>
        /// System settings commands. Returns a <see cref="SystemSettingsCommands"/> instance.
        /// </summary>
        public SystemSettingsCommands SystemSettings { get; private set; }

        /// <summary>
        /// Remote enter commands. Returns a <see cref="RemoteEnterCommand"/> instance.
        /// </summary>
        public RemoteEnterCommand RemoteEnter { get; private set; }

        /// <summary>
        /// Factory reset commands. Returns a <see cref="FactoryResetCommand"/> instance.
        /// </summary>
        public FactoryResetCommand FactoryReset { get; private set; }

        /// <summary>
        /// Analyzable error commands.
        /// </summary>
        public GatewayErrorPdoCommand Errors { get; private set; }

        /// <summary>
        /// Calibration commands.
        /// </summary>
        public CalibrationCommands Calibration { get; protected set; }

        /// <summary>
        /// Test load cell commands.
        /// </summary>
        public TestWeightSensorCommands TestWeightSensor { get; protected set; }

        /// <summary>
        /// Disposes the instance and invokes the <see cref="Dispose(bool)"/> method.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Creates and Instance of <see cref="VcgDeviceCommands"/> and initializes it.
        /// </summary>
        /// <param name="h2"></param>
        /// <param name="dspReceiverNodeId"></param>
        /// <param name="loggerFactory"></param>
        /// <returns></returns>
        public static VcgDeviceCommands CreateInstance(VCGDevice h2, byte dspReceiverNodeId, ILoggerFactory loggerFactory)
        {
            VcgDeviceCommands instance = new(h2, dspReceiverNodeId, loggerFactory);
            // Initialize is virtual and runs here, not in the constructor, so overrides see a
            // fully constructed object, including subclass fields.
            instance.Initialize();
            return instance;
        }

        /// <summary>
        /// Disposes the contained commands.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // A finalizer call passes false and does nothing, because the contained commands are
            // managed objects that may already be finalized.
            if (!disposing)
                return;

            // This iterates the live ConcurrentDictionary values. The properties are not cleared,
            // so they still refer to the disposed commands afterwards.
            foreach (var command in this)
                command.TryDispose();
        }
        
        /// <summary>
        /// Gets the <see cref="ActuatorCommandHost"/> instance.
        /// </summary>
        /// <returns></returns>
        protected virtual ActuatorCommandHost GetActuatorCommandHost()
        {
            List<ActuatorCommands> commandCollection = [];
            // Registers one ActuatorCommands per key from 0x5110 through 0x5125 inclusive, which
            // is 22 commands. A short counter suffices because 0x5125 is far below short.MaxValue.
            for (short c = 0x5110; c <= 0x5125; c++)
            {
                var actuatorCommand = new ActuatorCommands(c, _vcgDevice, GatewayReceiverNodeId, LoggerFactory);
                // RegisterCommand returns the argument it was given, so the list holds the new
                // instances. If a key is already taken by an unequal command, the
                // ArgumentException stops the whole host from being built.
                commandCollection.Add(RegisterCommand(actuatorCommand));
            }

            // The host receives every per-actuator command that was registered above. Initialize
            // then registers the host itself under its own key, and a collision with an actuator
            // key throws.
            return new ActuatorCommandHost(this, GatewayReceiverNodeId, LoggerFactory, commandCollection);
        }

        /// <summary>
        /// Gets the <see cref="ActuatorMappingCommands"/> instance.
        /// </summary>
        /// <returns></returns>
        protected virtual ActuatorMappingCommands GetActuatorMappingCommands()
            => new ActuatorMappingCommands(Parent, LoggerFactory)
            {
                ReceiverNodeId = GatewayReceiverNodeId
            };

        /// <summary>
        /// Gets the <see cref="CalibrationCommands"/> instance.
        /// </summary>
        /// <returns></returns>
        protected virtual CalibrationCommands GetCalibrationCommands()
            => new CalibrationCommands(_vcgDevice, LoggerFactory) { ReceiverNodeId = GatewayReceiverNodeId };

        /// <summary>
        /// Gets the <see cref="GatewayErrorPdoCommand"/> instance.
        /// </summary>
        /// <returns></returns>
        protected virtual GatewayErrorPdoCommand GetErrorPdoCommand()
            => new GatewayErrorPdoCommand(Parent, LoggerFactory, GatewayReceiverNodeId);

        /// <summary>
        /// Gets the <see cref="FactoryResetCommand"/> instance.
        /// </summary>
        /// <returns></returns>
        protected virtual FactoryResetCommand GetFactoryResetCommand()
            => new FactoryResetCommand(Parent, LoggerFactory)
            {
                ReceiverNodeId = GatewayReceiverNodeId
            };

        /// <summary>
        /// Gets the <see cref="HeartbeatCommands"/> instance.
        /// </summary>
        /// <returns></returns>
        protected virtual HeartbeatCommands GetHeartBeatCommand()
            => new HeartbeatCommands(Parent, LoggerFactory);

        /// <summary>
        /// Gets the <see cref="RawDataCommand"/> instance.
        /// </summary>
        /// <returns></returns>
        protected virtual RawDataCommand GetRawDataCommand()
            => new RawDataCommand(_vcgDevice, LoggerFactory);

        /// <summary>
        /// Gets the <see cref="RemoteEnterCommand"/> instance.
        /// </summary>
        /// <returns></returns>
        protected virtual RemoteEnterCommand GetRemoteEnterCommand()
            => new RemoteEnterCommand(_vcgDevice, LoggerFactory);

        /// <summary>
        /// Gets the <see cref="Rpdo1Command"/> instance.
        /// </summary>
        /// <returns></returns>
        protected virtual Rpdo1Command GetRpdo1Command()
            => new Rpdo1Command(_vcgDevice, LoggerFactory)
            {
                ReceiverNodeId = GatewayReceiverNodeId
            };

        /// <summary>
        /// Gets the <see cref="TestWeightSensorCommands"/> instance.
        /// </summary>
        /// <returns></returns>
        protected virtual TestWeightSensorCommands GetTestWeightSensorCommands()
            => new TestWeightSensorCommands(_vcgDevice, LoggerFactory) { ReceiverNodeId = GatewayReceiverNodeId };

        /// <summary>
        /// Gets the <see cref="Tpdo1Command"/> instance.
        /// </summary>
        /// <returns></returns>
        protected virtual Tpdo1Command GetTpdo1Command()
            => new Tpdo1Command(Parent, LoggerFactory)
            {
                ReceiverNodeId = GatewayReceiverNodeId
            };

        /// <summary>
        /// Gets the <see cref="Tpdo2Command"/> instance.
        /// </summary>
        /// <returns></returns>
        protected virtual Tpdo2Command GetTpdo2Command()
            => new Tpdo2Command(_vcgDevice, LoggerFactory)
            {
                ReceiverNodeId = GatewayReceiverNodeId
            };

        /// <summary>
        /// Gets the <see cref="Tpdo4Command"/> instance.
        /// </summary>
        /// <returns></returns>
        protected virtual Tpdo4Command GetTpdo4Command()
            => new Tpdo4Command(_vcgDevice, LoggerFactory)
            {
                ReceiverNodeId = GatewayReceiverNodeId
            };

        /// <summary>
        /// Gets the <see cref="WeightSensorSdoCommands"/> instance.
        /// </summary>
        /// <returns></returns>
        protected virtual WeightSensorSdoCommands GetWeightSensorSdoCommand()
            => new WeightSensorSdoCommands(Parent, LoggerFactory)
            {
                ReceiverNodeId = GatewayReceiverNodeId
            };

        /// <summary>
        /// Intitializes each property.
        /// </summary>
        protected virtual void Initialize()
        {
            // SystemSettings is built inline with no virtual factory method, so a subclass cannot
            // swap it out. It is registered first, so any later command reusing its key fails
            // registration.
            SystemSettings = RegisterCommand(new SystemSettingsCommands(Parent, LoggerFactory)
            {
                ReceiverNodeId = GatewayReceiverNodeId
            });

            // All registrations rely on distinct CommandKey values. A duplicate key with an
            // unequal command throws, which leaves this instance partly initialized, and
            // CreateInstance then never returns it.
            ActuatorCommands = RegisterCommand(GetActuatorCommandHost());

            Heartbeat = RegisterCommand(GetHeartBeatCommand());
            H2ControlCommands = RegisterCommand(GetRpdo1Command());
            H2StateInfo = RegisterCommand(GetTpdo1Command());
            H2PlotData = RegisterCommand(GetTpdo2Command());
            H2Diagnostics = RegisterCommand(GetTpdo4Command());
            WeightSensor = RegisterCommand(GetWeightSensorSdoCommand());
            RemoteEnter = RegisterCommand(GetRemoteEnterCommand());
            FactoryReset = RegisterCommand(GetFactoryResetCommand());
            ActuatorMapping = RegisterCommand(GetActuatorMappingCommands());
            Errors = RegisterCommand(GetErrorPdoCommand());
            Calibration = RegisterCommand(GetCalibrationCommands());
            TestWeightSensor = RegisterCommand(GetTestWeightSensorCommands());
        }
    }
}
