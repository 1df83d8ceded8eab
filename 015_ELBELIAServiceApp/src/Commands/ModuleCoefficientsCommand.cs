using Microsoft.Extensions.Logging;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG.VCG.Sdo;
using DorneBex.Core;
using System;
using System.Threading.Tasks;
using ModuleCoefficientSubIndex = ELBELIA.Devices.VCG.VCG.Sdo.ModuleCoefficients;
namespace ELBELIA.ServiceApp.Commands;
public class ModuleCoefficientsCommand : StandaloneSDOCommand<ModuleCoefficientSubIndex>, IModuleCoefficientsCommand
{
	private ModuleCoefficients _pendingCoefficients;

	public ModuleCoefficients Coefficients { get; set; }

	public ModuleCoefficientsCommand(ModuleInterface module, ILoggerFactory loggerFactory)
		: base(20793, 13, module, loggerFactory)
	{
		// Replies are expected from the node two above the module address, for example 7 for a
		// module at address 5.
		base.ReceiverNodeId = (byte)(module.Address + 2);
	}

	public async Task Retrieve()
	{
		base.Logger.LogInformation("Retrieving all DSP module tilt coefficients.");
		// The read order fixes the order of requests on the bus, while each reply is matched by
		// its own sub-index.
		ModuleCoefficientSubIndex[] array = new ModuleCoefficientSubIndex[12]
		{
	ModuleCoefficientSubIndex.ModuleCoefficient0,
	ModuleCoefficientSubIndex.ModuleCoefficient1,
	ModuleCoefficientSubIndex.ModuleCoefficient2,
	ModuleCoefficientSubIndex.ModuleCoefficient3,
	ModuleCoefficientSubIndex.ModuleCoefficient4,
	ModuleCoefficientSubIndex.ModuleCoefficient5,
	ModuleCoefficientSubIndex.ModuleCoefficient6,
	ModuleCoefficientSubIndex.ModuleCoefficient7,
	ModuleCoefficientSubIndex.ModuleCoefficient8,
	ModuleCoefficientSubIndex.ModuleCoefficient9,
	ModuleCoefficientSubIndex.ModuleCoefficient10,
	ModuleCoefficientSubIndex.ModuleCoefficient11
		};
		for (int i = 0; i < array.Length; i++)
		{
			ModuleCoefficientSubIndex subIndex = array[i];
			await Read(subIndex);
		}
		// Coefficients takes whatever the replies left in the pending set, so a sub-index that
		// never answered keeps its earlier value.
		Coefficients = _pendingCoefficients;
		base.Logger.LogInformation("Retrieve module tilt complete: {0}.", _pendingCoefficients);
	}

	public async Task Store(ModuleCoefficients coefficients)
	{
		Coefficients = coefficients;
		// Replies that arrive while storing are written into this set, so it must hold the new
		// values before the first write goes out.
		_pendingCoefficients = coefficients;
		base.Logger.LogInformation("Storing all DSP module tilt coefficients:{0}.", coefficients);
		(ModuleCoefficientSubIndex, double)[] array = new (ModuleCoefficientSubIndex, double)[12]
		{
	(ModuleCoefficientSubIndex.ModuleCoefficient0, _pendingCoefficients.Ax),
	(ModuleCoefficientSubIndex.ModuleCoefficient1, _pendingCoefficients.Bx),
	(ModuleCoefficientSubIndex.ModuleCoefficient2, _pendingCoefficients.Cx),
	(ModuleCoefficientSubIndex.ModuleCoefficient3, _pendingCoefficients.Dx),
	(ModuleCoefficientSubIndex.ModuleCoefficient4, _pendingCoefficients.Ay),
	(ModuleCoefficientSubIndex.ModuleCoefficient5, _pendingCoefficients.By),
	(ModuleCoefficientSubIndex.ModuleCoefficient6, _pendingCoefficients.Cy),
	(ModuleCoefficientSubIndex.ModuleCoefficient7, _pendingCoefficients.Dy),
	(ModuleCoefficientSubIndex.ModuleCoefficient8, _pendingCoefficients.Az),
	(ModuleCoefficientSubIndex.ModuleCoefficient9, _pendingCoefficients.Bz),
	(ModuleCoefficientSubIndex.ModuleCoefficient10, _pendingCoefficients.Cz),
	(ModuleCoefficientSubIndex.ModuleCoefficient11, _pendingCoefficients.Dz)
		};
		for (int i = 0; i < array.Length; i++)
		{
			(ModuleCoefficientSubIndex, double) valueTuple = array[i];
			double value = valueTuple.Item2;
			ModuleCoefficientSubIndex coefficient = valueTuple.Item1;
			base.Logger.LogDebug("Storing module coefficient: {subindex} = {value}", coefficient, value);
			await Write(value, coefficient);
		}
		// The save code is sent only after all twelve writes have been awaited, and one failed
		// write stops the loop before it.
		await Write(4660, ModuleCoefficientSubIndex.StoreSave);
		base.Logger.LogInformation("Store module tilt complete.");
	}

	protected override ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
	{
		ELBELIA.Devices.CanData data = args.Data;
		// The reply payload is always decoded as a little-endian single starting at byte 0, so a
		// coefficient written from a double comes back with float precision.
		float num = EndianAwareBitConverter.ToSingle(data.Data, 0, Endianness.LittleEndian);
		base.Logger.LogDebug("Module coefficient SDO reply: {0} = {1}.", data.SubIndex, num);
		// The raw sub-index is cast straight to the enum, and any value not listed below reaches
		// the default branch and throws.
		ModuleCoefficientSubIndex subIndex = (ModuleCoefficientSubIndex)data.SubIndex;
		switch (subIndex)
		{
			case ModuleCoefficientSubIndex.ModuleCoefficient0:
				_pendingCoefficients.Ax = num;
				break;
			case ModuleCoefficientSubIndex.ModuleCoefficient1:
				_pendingCoefficients.Bx = num;
				break;
			case ModuleCoefficientSubIndex.ModuleCoefficient2:
				_pendingCoefficients.Cx = num;
				break;
			case ModuleCoefficientSubIndex.ModuleCoefficient3:
				_pendingCoefficients.Dx = num;
				break;
			case ModuleCoefficientSubIndex.ModuleCoefficient4:
				_pendingCoefficients.Ay = num;
				break;
			case ModuleCoefficientSubIndex.ModuleCoefficient5:
				_pendingCoefficients.By = num;
				break;
			case ModuleCoefficientSubIndex.ModuleCoefficient6:
				_pendingCoefficients.Cy = num;
				break;
			case ModuleCoefficientSubIndex.ModuleCoefficient7:
				_pendingCoefficients.Dy = num;
				break;
			case ModuleCoefficientSubIndex.ModuleCoefficient8:
				_pendingCoefficients.Az = num;
				break;
			case ModuleCoefficientSubIndex.ModuleCoefficient9:
				_pendingCoefficients.Bz = num;
				break;
			case ModuleCoefficientSubIndex.ModuleCoefficient10:
				_pendingCoefficients.Cz = num;
				break;
			case ModuleCoefficientSubIndex.ModuleCoefficient11:
				_pendingCoefficients.Dz = num;
				break;
			default:
				throw new ArgumentOutOfRangeException();
			// A reply to the save code carries no coefficient, so it only completes the command
			// and leaves the pending set unchanged.
			case ModuleCoefficientSubIndex.StoreSave:
				break;
		}
		// Marking the reply handled comes before completion, and completion is done without
		// signalling a failure.
		args.Handled = true;
		return CompleteCommand(false);
	}
}
