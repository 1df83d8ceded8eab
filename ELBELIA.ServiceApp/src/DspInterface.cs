/*
 * Exposes a DSP module as async calls. Each operation runs a command inside the base class's
 * PerformIo and then reads the value that command left on its Commands or VcgCommands property.
 * That read must come after the await; before it, the property still holds whatever an earlier
 * call stored. CAN termination and settings backup/restore require UseVcg and throw
 * InvalidOperationException otherwise.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ELBELIA.Devices.VCG;
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp;

/// <summary>
/// This class is designed to read and write DSP command.
/// </summary>
public class DspInterface : ModuleInterface, IDspInterface
{
	public DspInterface(byte address, ICanPortManager portManager, INamedSerialPortProvider serialPortProvider, ITimerProvider timerProvider, ILoggerFactory loggerFactory)
		: base(address, portManager, serialPortProvider, timerProvider, loggerFactory)
	{
	}

	public Task FactoryReset() => PerformIo(() => Commands.FactoryReset.ExecuteReset());

	public Task SetGrainGageType(GrainGageType type) => PerformIo(() => Commands.GrainGageType.StoreType(type));

	/// <summary>
	/// Because this method is async, the InvalidOperationException below faults the returned task
	/// rather than throwing at the call.
	/// </summary>
	public async Task<bool> RetrieveCanTerminationEnabled()
	{
		if (!UseVcg)
			throw new InvalidOperationException("CAN termination control is only supported on 7-series firmware.");

		await PerformIo(() => VcgCommands.CanTermination.RetrieveTerminationEnabled());
		// Returns the value the retrieve command stored on the command object, not a value passed
		// back by PerformIo.
		return VcgCommands.CanTermination.TerminationEnabled;
	}

	public async Task<ChassisCoefficients> RetrieveChassisCoefficients()
	{
		await PerformIo(() => Commands.ChassisCoefficients.Retrieve());
		return Commands.ChassisCoefficients.Coefficients;
	}

	public async Task<GrainGageType> RetrieveGrainGageType()
	{
		await PerformIo(() => Commands.GrainGageType.RetrieveType());
		return Commands.GrainGageType.GrainGageType;
	}

	public async Task<ModuleCoefficients> RetrieveModuleCoefficients()
	{
		await PerformIo(() => Commands.ModuleCoefficients.Retrieve());
		return Commands.ModuleCoefficients.Coefficients;
	}

	/// <summary>
	/// This method is not async, so a missing UseVcg throws straight at the call site, before any
	/// task exists.
	/// </summary>
	public Task StoreCanTerminationEnabled(bool enable)
	{
		if (!UseVcg)
			throw new InvalidOperationException("CAN termination control is only supported on 7-series firmware.");

		return PerformIo(() => VcgCommands.CanTermination.StoreTerminationEnabled(enable));
	}

	public Task StoreChassisCoefficients(ChassisCoefficients coefficients) => PerformIo(() => Commands.ChassisCoefficients.Store(coefficients));

	public Task StoreModuleCoefficients(ModuleCoefficients coefficients) => PerformIo(() => Commands.ModuleCoefficients.Store(coefficients));

	public Task BackupSettings(Stream stream)
	{
		if (!UseVcg)
			throw new InvalidOperationException("Setting save/restore is only available on 7-series firmware.");

		// Passes the stream directly to VcgCommands, without the PerformIo wrapper the other
		// operations use.
		return VcgCommands.BackupSettings(stream);
	}

	public Task RestoreSettings(Stream stream)
	{
		if (!UseVcg)
			throw new InvalidOperationException("Setting save/restore is only available on 7-series firmware.");

		return VcgCommands.RestoreSettings(stream);
	}
}
