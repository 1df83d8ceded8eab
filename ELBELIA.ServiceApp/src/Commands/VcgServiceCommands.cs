/*
 * Builds the module's VCG service commands and backs up or restores device settings through a
 * temporary H2GrainGage. Each command is activated with the module's command processor in the
 * constructor. Backup and restore both run inside PerformGrainGageIo. It borrows the module's CAN
 * port and loads a grain gage with initialization, validation and settings refresh skipped. It
 * then enables the gage, runs the action and disables it, and it disposes the gage whether or not
 * an error occurs. Settings travel as serialized H2Settings text on a stream the caller owns, and
 * that stream is left open.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ELBELIA.Devices;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp.Commands;

public class VcgServiceCommands : IServiceCommands
{
    private readonly ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ModuleInterface _module;
    private readonly INamedSerialPortProvider _serialPortProvider;

    public VcgServiceCommands(
        ModuleInterface module,
        INamedSerialPortProvider serialPortProvider,
        ILoggerFactory loggerFactory)
    {
        _module = module ?? throw new ArgumentNullException(nameof(module));
        _serialPortProvider = serialPortProvider ?? throw new ArgumentNullException(nameof(serialPortProvider));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = loggerFactory.CreateLogger<VcgServiceCommands>();

        CanTermination = RegisterCommand(new CanTerminationCommand(module, _loggerFactory), module);
        ChassisCoefficients = RegisterCommand(new ChassisCoefficientsCommand(module, _loggerFactory), module);
        FactoryReset = RegisterCommand(new FactoryResetCommand(module, _loggerFactory), module);
        FirmwareVersion = RegisterCommand(new FirmwareVersionCommand(module, _loggerFactory), module);
        GrainGageType = RegisterCommand(new GrainGageTypeCommand(module, _loggerFactory), module);
        Heartbeat = RegisterCommand(new HeartbeatCommand(module, _loggerFactory), module);
        ModuleCoefficients = RegisterCommand(new ModuleCoefficientsCommand(module, _loggerFactory), module);
        NodeId = RegisterCommand(new NodeIdCommand(module, _loggerFactory), module);
        SerialNumber = RegisterCommand(new SerialNumberCommand(module, _loggerFactory), module);
    }

    public CanTerminationCommand CanTermination { get; }
    public HeartbeatCommand Heartbeat { get; }
    public IChassisCoefficientsCommand ChassisCoefficients { get; }
    public IFactoryResetCommand FactoryReset { get; }
    public FirmwareVersionCommand FirmwareVersion { get; }
    public IGrainGageTypeCommand GrainGageType { get; }
    public IModuleCoefficientsCommand ModuleCoefficients { get; }
    public NodeIdCommand NodeId { get; }
    public SerialNumberCommand SerialNumber { get; }

    public Task BackupSettings(Stream stream) =>
        PerformGrainGageIo(async grainGage =>
        {
            await grainGage.RefreshSettings();

            var settings = H2Settings.CreateSettings(grainGage, _loggerFactory.CreateLogger<H2Settings>());
            var serialized = settings.Serialize();

            // The final argument keeps the caller's stream open after the writer is disposed;
            // disposal flushes the text first.
            using var writer = new StreamWriter(stream, Encoding.Default, 4096, true);

            await writer.WriteAsync(serialized);
        });

    public Task RestoreSettings(Stream stream) =>
        PerformGrainGageIo(async grainGage =>
        {
            using var reader = new StreamReader(stream, Encoding.Default, false, 4096, true);
            var content = await reader.ReadToEndAsync();

            var settings = H2Settings.Deserialize(content, _loggerFactory.CreateLogger<H2Settings>());

            // We do not change these values
            RemoveSetting(settings, "DSP Module", "SerialNumberPart1");
            RemoveSetting(settings, "DSP Module", "SerialNumberPart2");

            // Nor these
            RemoveSettingWhere(settings, "H2GrainGage", s => s.StartsWith("Skip"));

            // And this one is not correct.
            RemoveSettingWhere(settings, "DspTiltSettingsModule", s => s.StartsWith("Module"));

            // We need to reload the values that will show up.
            await grainGage.RefreshSettings();

            // Current device values are read first, then overwritten with the file's remaining
            // entries, then saved.
            settings.LoadSettings(grainGage);

            await grainGage.SaveSettings();
        });

    private async Task PerformGrainGageIo(Func<H2GrainGage, Task> action)
    {
        // Declared outside Task.Run so the finally block can dispose the gage even when setup or
        // the action throws.
        H2GrainGage? grainGage = null;
        try
        {
            // The whole session runs on a thread-pool thread; ConfigureAwait(false) keeps the port
            // wait off the caller's context.
            await Task.Run(async () =>
            {
                const string configurationRoot = @"C:\AllaLix\Mirus\Config\H2GrainGage";
                const string deviceRoot = @"C:\AllaLix\Mirus\Devices\H2\H2GrainGage";
                // The port handle is disposed when the lambda ends, after Disable, or on an
                // exception.
                using var portHandle = await _module.PortManager.GetPort().ConfigureAwait(false);
                grainGage = new H2GrainGage(
                    configurationRoot,
                    deviceRoot,
                    _serialPortProvider,
                    new TimerProvider(_loggerFactory),
                    new DeviceScriptRunner(),
                    _loggerFactory);
                // The gage uses the borrowed module port as its CAN port.
                grainGage.CanPortImplementation = portHandle.Port;

                grainGage.Load();

                // This is the explicit reason for this entire method.
                grainGage.SkipInitialization = true;
                grainGage.SkipFirmwareValidation = true;
                grainGage.SkipModuleValidation = true;

                // We are doing our own refresh.
                grainGage.SkipSettingsRefresh = true;

                grainGage.Commands.Heartbeat.SuppressHeartbeatTimeout = true;

                await grainGage.Enable();
                await action(grainGage);
                // If the action throws, Disable is skipped; only the DisposeAsync call in finally
                // still runs.
                await grainGage.Disable();
            });
        }
        catch (Exception exc)
        {
            // Failures are logged and then rethrown unchanged to the caller.
            _logger.LogError(exc, "Error during GrainGage IO.");
            throw;
        }
        finally
        {
            if (grainGage != null)
                await grainGage.DisposeAsync();
        }
    }

    /// <summary>
    /// Activates the command with the module's command processor and returns it, so construction
    /// and assignment fit in one expression.
    /// </summary>
    private T RegisterCommand<T>(T command, ModuleInterface module)
        where T : VCGCommand
    {
        module.CommandProcessor.ActivateCommand(command);
        return command;
    }

    /// <summary>
    /// Returns false when either the group or the named setting is missing. Only the first setting
    /// with that name is removed.
    /// </summary>
    private bool RemoveSetting(H2Settings settings, string group, string name)
    {
        if (!settings.Settings.ContainsKey(group))
            return false;

        var list = settings.Settings[group];
        var setting = list.FirstOrDefault(s => s.Name == name);
        if (setting is null)
            return false;

        list.Remove(setting);
        return true;
    }

    /// <summary>
    /// Matches are copied to an array before removal, so the list is not changed while the query is
    /// still enumerating it.
    /// </summary>
    private void RemoveSettingWhere(H2Settings settings, string group, Predicate<string> filter)
    {
        if (!settings.Settings.ContainsKey(group))
            return;

        var list = settings.Settings[group];
        var items = list.Where(s => filter(s.Name)).ToArray();
        foreach (H2Settings.Setting item in items)
            list.Remove(item);
    }
}
