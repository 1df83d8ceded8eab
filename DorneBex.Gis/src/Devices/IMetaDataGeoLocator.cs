/*
 * A geolocator that also exposes key/value metadata for its last position.
 */
using System.Collections.Generic;

namespace DorneBex.Gis.Devices;

public interface IMetaDataGeoLocator : IGeoLocator
{
	Dictionary<string, object> LastPositionMetaData { get; }
}
