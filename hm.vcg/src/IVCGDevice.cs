using System.Diagnostics.CodeAnalysis;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG.Commands;

namespace ELBELIA.Devices.VCG;

/// <summary>
/// Core VCG device contract, combining firmware install, scripting, gleaning, tare and actuator
/// access.
/// </summary>
public interface IVCGDevice : IVCGFirmwareDevice, IScriptedDevice, IHMGleanable, ITarableDevice, IActuatorProvider, IPlotCollector
{
    /// <summary>
    /// Typed as the base hardware module rather than IActuatorModule.
    /// </summary>
    IReadOnlyList<VCGHardwareModule> ActuatorModules { get; }
    /// <summary>
    /// Communication module of the device; its role is defined by the CciModule type.
    /// </summary>
    CciModule CciModule { get; }

    /// <summary>
    /// Gets the root path for configuring the device.
    /// </summary>
    /// <value>The root path.</value>
    string ConfigurationRoot { get; }

    /// <summary>
    /// Gets the root path for storing device information.
    /// </summary>
    /// <value>The root path.</value>
    string DeviceRoot { get; }

    /// <summary>
    /// Module that reports diagnostic data for the device.
    /// </summary>
    DiagnosticModule DiagnosticModule { get; }

    /// <summary>
    /// DSP board module that takes the weight and test weight commands.
    /// </summary>
    VCGHardwareModule DspModule { get; }
    GrainGageType GrainGageType { get; }

    /// <summary>
    /// Determines whether the device is in developer mode.
    /// Use this to enable special development capabilities.
    /// By default this is disabled.
    /// It can be enabled only once by setting this property to true.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is in developer mode; otherwise, <c>false</c>.
    /// </value>
    bool IsDeveloperModeActive { get; set; }
    /// <summary>
    /// Flush state of the device; the flag is only read through this contract.
    /// </summary>
    bool IsFlush { get; }

    /// <summary>
    /// Gets or sets the setting file path from which to import
    /// device setting values and to export device settings values.
    /// </summary>
    /// <value>The setting file path.</value>
    string SettingsFilepath { get; }


    /// <summary>
    /// Gets or sets the configuration root path for storing
    /// device setting values.
    /// Beware that this is overwritten by text serialization of
    /// device setting values so don't store anything is this root
    /// path that you don't want deleted or overwritten.
    /// </summary>
    /// <value>The settings root.</value>
    string SettingsRoot { get; }

    /// <summary>
    /// Gets or sets a value indicating whether to skip the initialization phase to
    /// allow for unauthenticated VCG communication.
    /// </summary>
    /// <value>
    ///   <c>true</c> if initialization is disabled].; otherwise, <c>false</c>.
    /// </value>
    bool SkipInitialization { get; set; }

    /// <summary>
    /// Base command set; H2 devices expose the wider IH2VCGCommands through Commands.
    /// </summary>
    IVcgCommands VcgCommands { get; }

    /// <summary>
    /// A null portName asks for the processor on the default port.
    /// </summary>
    IVCGCommandProcessor GetVCGCommandProcessor(string? portName = null);
}
