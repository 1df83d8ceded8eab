/*
 * Reads and writes the twelve DSP module tilt coefficients of one module as SDO sub-indices
 * through the StandaloneSDOCommand base. Retrieve issues one Read per sub-index in turn,
 * ProcessSdoReply decodes each reply into _pendingCoefficients, and the gathered set is then
 * published through Coefficients. Store publishes the given set at once, writes each value one
 * sub-index at a time, and ends with a write to CommitIndex. _pendingCoefficients is the state
 * that the reply handler and both public methods share.
 */
using Microsoft.Extensions.Logging;
using ELBELIA.Devices;
using static ELBELIA.Devices.VCG.VCG.Sdo;
using DorneBex.Core;
using System;
using System.Threading.Tasks;
using ModuleCoefficientSubIndex = ELBELIA.Devices.VCG.VCG.Sdo.ModuleCoefficients;
namespace ELBELIA.ServiceApp.Commands;
public class ModuleCoefficientsCommand : StandaloneSDOCommand<ModuleCoefficientSubIndex>, IModuleCoefficientsCommand
{
	/// <summary>
	/// Working set, filled field by field as SDO replies arrive; Store also seeds it with the
	/// values being written.
	/// </summary>
	private ModuleCoefficients _pendingCoefficients;

	public ModuleCoefficients Coefficients { get; set; }

	public ModuleCoefficientsCommand(ModuleInterface module, ILoggerFactory loggerFactory)
		: base(DspModuleCoefficientsIndex, 13, module, loggerFactory)
	{
		// The receiver node id is offset from the module address rather than equal to it.
		base.ReceiverNodeId = (byte)(module.Address + 2);
	}

	public async Task Retrieve()
	{
		base.Logger.LogInformation("Retrieving all DSP module tilt coefficients.");
		ModuleCoefficientSubIndex[] subIndices = new ModuleCoefficientSubIndex[12]
		{
	ModuleCoefficientSubIndex.Ax,
	ModuleCoefficientSubIndex.Bx,
	ModuleCoefficientSubIndex.Cx,
	ModuleCoefficientSubIndex.Dx,
	ModuleCoefficientSubIndex.Ay,
	ModuleCoefficientSubIndex.By,
	ModuleCoefficientSubIndex.Cy,
	ModuleCoefficientSubIndex.Dy,
	ModuleCoefficientSubIndex.Az,
	ModuleCoefficientSubIndex.Bz,
	ModuleCoefficientSubIndex.Cz,
	ModuleCoefficientSubIndex.Dz
		};
		// Each read is awaited before the next one starts, so the sub-indices are requested
		// strictly in the listed order.
		for (int i = 0; i < subIndices.Length; i++)
		{
			ModuleCoefficientSubIndex subIndex = subIndices[i];
			await Read(subIndex);
		}
		// Assigned only after all twelve reads have been awaited, so Coefficients takes whatever
		// ProcessSdoReply has recorded in _pendingCoefficients by then.
		Coefficients = _pendingCoefficients;
		base.Logger.LogInformation("Retrieve module tilt complete: {0}.", _pendingCoefficients);
	}

	public async Task Store(ModuleCoefficients coefficients)
	{
		// Coefficients is set before any write is sent, so it already holds the new values if a
		// later write throws.
		Coefficients = coefficients;
		_pendingCoefficients = coefficients;
		base.Logger.LogInformation("Storing all DSP module tilt coefficients:{0}.", coefficients);
		(ModuleCoefficientSubIndex, double)[] coefficientWrites = new (ModuleCoefficientSubIndex, double)[12]
		{
	(ModuleCoefficientSubIndex.Ax, _pendingCoefficients.Ax),
	(ModuleCoefficientSubIndex.Bx, _pendingCoefficients.Bx),
	(ModuleCoefficientSubIndex.Cx, _pendingCoefficients.Cx),
	(ModuleCoefficientSubIndex.Dx, _pendingCoefficients.Dx),
	(ModuleCoefficientSubIndex.Ay, _pendingCoefficients.Ay),
	(ModuleCoefficientSubIndex.By, _pendingCoefficients.By),
	(ModuleCoefficientSubIndex.Cy, _pendingCoefficients.Cy),
	(ModuleCoefficientSubIndex.Dy, _pendingCoefficients.Dy),
	(ModuleCoefficientSubIndex.Az, _pendingCoefficients.Az),
	(ModuleCoefficientSubIndex.Bz, _pendingCoefficients.Bz),
	(ModuleCoefficientSubIndex.Cz, _pendingCoefficients.Cz),
	(ModuleCoefficientSubIndex.Dz, _pendingCoefficients.Dz)
		};
		for (int i = 0; i < coefficientWrites.Length; i++)
		{
			(ModuleCoefficientSubIndex, double) coefficientWrite = coefficientWrites[i];
			double value = coefficientWrite.Item2;
			ModuleCoefficientSubIndex coefficient = coefficientWrite.Item1;
			base.Logger.LogDebug("Storing module coefficient: {subindex} = {value}", coefficient, value);
			await Write(value, coefficient);
		}
		// The commit write follows all twelve coefficient writes; its reply reaches the
		// CommitIndex case, which records nothing.
		await Write(4660, ModuleCoefficientSubIndex.CommitIndex);
		base.Logger.LogInformation("Store module tilt complete.");
	}

	protected override ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
	{
		ELBELIA.Devices.CanData data = args.Data;
		// The value is read from the first four payload bytes as a little-endian single, whatever
		// the host's byte order, so a double written by Store comes back here as a float.
		float coefficient = EndianAwareBitConverter.ToSingle(data.Data, 0, Endianness.LittleEndian);
		base.Logger.LogDebug("Module coefficient SDO reply: {0} = {1}.", data.SubIndex, coefficient);
		ModuleCoefficientSubIndex subIndex = (ModuleCoefficientSubIndex)data.SubIndex;
		switch (subIndex)
		{
			case ModuleCoefficientSubIndex.Ax:
				_pendingCoefficients.Ax = coefficient;
				break;
			case ModuleCoefficientSubIndex.Bx:
				_pendingCoefficients.Bx = coefficient;
				break;
			case ModuleCoefficientSubIndex.Cx:
				_pendingCoefficients.Cx = coefficient;
				break;
			case ModuleCoefficientSubIndex.Dx:
				_pendingCoefficients.Dx = coefficient;
				break;
			case ModuleCoefficientSubIndex.Ay:
				_pendingCoefficients.Ay = coefficient;
				break;
			case ModuleCoefficientSubIndex.By:
				_pendingCoefficients.By = coefficient;
				break;
			case ModuleCoefficientSubIndex.Cy:
				_pendingCoefficients.Cy = coefficient;
				break;
			case ModuleCoefficientSubIndex.Dy:
				_pendingCoefficients.Dy = coefficient;
				break;
			case ModuleCoefficientSubIndex.Az:
				_pendingCoefficients.Az = coefficient;
				break;
			case ModuleCoefficientSubIndex.Bz:
				_pendingCoefficients.Bz = coefficient;
				break;
			case ModuleCoefficientSubIndex.Cz:
				_pendingCoefficients.Cz = coefficient;
				break;
			case ModuleCoefficientSubIndex.Dz:
				_pendingCoefficients.Dz = coefficient;
				break;
			default:
				// A sub-index that is not listed throws before Handled is set, so the reply is
				// left unhandled and CompleteCommand is never reached.
				throw new ArgumentOutOfRangeException();
			case ModuleCoefficientSubIndex.CommitIndex:
				break;
		}
		args.Handled = true;
		return CompleteCommand(false);
	}
}
