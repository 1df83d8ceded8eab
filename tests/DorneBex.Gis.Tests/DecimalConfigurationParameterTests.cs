/*
 * Checks that a DecimalConfigurationParameter reports the DecimalEntry parameter type.
 */
using DorneBex.Gis.Devices.Configurations;
using Xunit;

namespace DorneBex.Gis.Tests;

public class DecimalConfigurationParameterTests
{
    [Fact]
    public void IsShownWithTheDecimalEditor()
    {
        Assert.Equal(ConfigurationParameterType.DecimalEntry, new DecimalConfigurationParameter(0.5).Type);
    }
}
