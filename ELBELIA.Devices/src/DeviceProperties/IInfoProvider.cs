/*
 * Exposes read-only device information properties grouped into categories.
 */
using DorneBex.Core.Units;
using System.Collections.Generic;

namespace ELBELIA.Devices.DeviceProperties;

public interface IInfoProvider
{
    IReadOnlyList<CategorizedPropertyContainer<IDeviceProperty>> Info { get; }
}
