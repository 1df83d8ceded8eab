/*
 * A firmware image with its raw bytes and version. GetFrames returns the image as a first-in,
 * first-out queue of byte frames.
 */
using ELBELIA.Devices.VCG.Commands;
using System.Collections.Generic;

namespace ELBELIA.Devices.VCG
{
	public interface IFirmware
	{
		byte[] Data { get; }
		System.Version Version { get; }
		Queue<byte[]> GetFrames();
	}
}
