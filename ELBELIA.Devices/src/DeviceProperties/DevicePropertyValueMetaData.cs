/*
 * Typed view of the base metadata: DefaultValue is converted to T with Convert.ChangeType, or is
 * default(T) when unset.
 */
using System;
using DorneBex.Core.Units;

namespace ELBELIA.Devices.DeviceProperties;

public class DevicePropertyValueMetaData<T> : DevicePropertyValueMetadata
{
    public new T DefaultValue => base.DefaultValue == null ? default : (T)Convert.ChangeType(base.DefaultValue, typeof(T));

    public DevicePropertyValueMetaData()
    {
    }
}
