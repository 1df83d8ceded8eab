/*
 * Builds a grain measurement aggregator whose three dependency maps share one Celsius temperature
 * property, feeds it one test weight sample and checks that the averaged dependency value carries
 * that property's units.
 */
using DorneBex.Core.Units;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices.Tests;

public class GrainMeasurementAggregatorTests
{
    [Fact]
    public void AverageDependencyValueIsInThePropertysUnits()
    {
        var temperature = new DeviceProperty("Temperature", "Temperature", null!, new NumericPropertyValueValidator(-40, 60), new DefaultValueFormatter(), new DevicePropertyUnits(Unit.Celsius));
        var dependencies = new Dictionary<DevicePropertyIdentifier, IDeviceProperty> { [new DevicePropertyIdentifier("Temperature")] = temperature };
        var aggregator = new GrainMeasurementAggregator(DevicePropertyUnits.None, dependencies, DevicePropertyUnits.None, dependencies, DevicePropertyUnits.None, dependencies);
        aggregator.SetTestWeightData(56, 1, 1, new Dictionary<DevicePropertyIdentifier, object> { [new DevicePropertyIdentifier("Temperature")] = 20 });

        // Assert.Same checks reference identity, so the average must reuse the property's
        // DevicePropertyUnits instance, not an equal copy.
        var average = aggregator.GetAverageDependencyValue(1, 0, temperature);

        Assert.Same(temperature.DevicePropertyUnits, average!.Units);
    }
}
