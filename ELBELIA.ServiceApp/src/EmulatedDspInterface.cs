/*
 * Implements IDspInterface in memory with no hardware. Each Store or Set call writes a field, and
 * each Retrieve call returns that field as a completed task, so a retrieve reflects the last store
 * on the same instance. Coefficients start at their Default values and CAN termination starts
 * false. Unlike DspInterface, it makes no UseVcg check, and backup or restore always throws
 * NotSupportedException.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ELBELIA.Devices.VCG;

namespace ELBELIA.ServiceApp;

public class EmulatedDspInterface : EmulatedModuleInterface, IDspInterface
{
	private bool _canTerminationEnabled;
	private ChassisCoefficients _chassisCoefficients;
	private ModuleCoefficients _moduleCoefficients;
	private GrainGageType _type;

	public EmulatedDspInterface(byte address, string serial, Version firmwareVersion, GrainGageType type) : base(address, serial, firmwareVersion)
	{
		_chassisCoefficients = ChassisCoefficients.Default;
		_moduleCoefficients = ModuleCoefficients.Default;
		_type = type;
	}

	public Task FactoryReset()
	{
		// Only waits one second; none of the stored fields are reset.
		return Task.Delay(1000);
	}

	public Task SetGrainGageType(GrainGageType type)
	{
		_type = type;
		return Task.CompletedTask;
	}

	public Task<bool> RetrieveCanTerminationEnabled()
	{
		return Task.FromResult(_canTerminationEnabled);
	}

	public Task<ChassisCoefficients> RetrieveChassisCoefficients()
	{
		// ChassisCoefficients is a struct, so callers get a copy and changing it does not alter
		// the stored value.
		return Task.FromResult(_chassisCoefficients);
	}

	public Task<GrainGageType> RetrieveGrainGageType()
	{
		return Task.FromResult(_type);
	}

	public Task<ModuleCoefficients> RetrieveModuleCoefficients()
	{
		return Task.FromResult(_moduleCoefficients);
	}

	public Task StoreCanTerminationEnabled(bool enable)
	{
		_canTerminationEnabled = enable;
		return Task.CompletedTask;
	}

	public Task StoreChassisCoefficients(ChassisCoefficients coefficients)
	{
		_chassisCoefficients = coefficients;
		return Task.CompletedTask;
	}

	public Task StoreModuleCoefficients(ModuleCoefficients coefficients)
	{
		_moduleCoefficients = coefficients;
		return Task.CompletedTask;
	}

	/// <summary>
	/// The expression-bodied throw fires at the call itself instead of returning a faulted task.
	/// </summary>
	public Task BackupSettings(Stream stream) => throw new NotSupportedException();

	public Task RestoreSettings(Stream stream) => throw new NotSupportedException();
}
