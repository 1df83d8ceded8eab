/*
 * Exposes a read-only list of data-source properties, each with its own enabled flag.
 */
using DorneBex.Core.Units;
using System.Collections.Generic;

namespace ELBELIA.Devices.DeviceProperties;

public interface IDataSourcesProvider
{
    IReadOnlyList<IDataSourceProperty> DataSources { get; }
}
