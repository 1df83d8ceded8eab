/*
 * Checks that int metadata built with no base default gives zero, default(int), as its
 * DefaultValue.
 */
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices.Tests;

public class DevicePropertyValueMetaDataTests
{
    [Fact]
    public void DefaultValueWithoutBaseDefaultIsZeroForValueType()
    {
        var metadata = new DevicePropertyValueMetaData<int>();

        Assert.Equal(0, metadata.DefaultValue);
    }
}
