/*
 * A device with an optional observer count and a trait list. WedgeData takes a position, a trait
 * and the existing data and returns a WedgeResponse.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using System.Collections.Generic;
using System.Windows;

namespace ELBELIA.Alta.Plugins;

public interface IObservationWedge : IDevice
{
    int? ObserverCount { get; }

    IList<Trait> Traits { get; }

    void FetchData();

    WedgeResponse WedgeData(DataPosition position, Trait trait, object existingData);
}
