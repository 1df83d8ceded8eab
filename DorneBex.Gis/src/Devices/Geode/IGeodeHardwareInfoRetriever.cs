/*
 * Looks up Geode hardware information from a GPS serial number, with a nullable result.
 */
using System.Threading.Tasks;
using DorneBex.Gis.Devices.Geode;

namespace DorneBex.Gis.Devices.Geode;

public interface IGeodeHardwareInfoRetriever
{
	Task<GeodeHardwareInfoModel?> GetGeodeHardwareInfo(string gpsSerialNumber);
}
