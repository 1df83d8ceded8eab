/*
 * Supplies read-only lists of custom traits and harvest traits. It resolves a Trait for a device
 * property either as a data source or as a dependency, through ValueTask methods. CustomizeTrait
 * carries DevicePropertyTraitCustomizationEventArgs.
 */
using ELBELIA.Devices.DeviceProperties;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Map;

public interface ITraitProvider
{
    IReadOnlyList<Trait> CustomTraits { get; }

    IReadOnlyList<Trait> HarvestTraits { get; }

    ValueTask<Trait> GetTraitForDataSource(IDeviceProperty dataSourceProperty);

    ValueTask<Trait> GetTraitForDependency(IDeviceProperty dependencyProperty);

    event EventHandler<DevicePropertyTraitCustomizationEventArgs> CustomizeTrait;
}
