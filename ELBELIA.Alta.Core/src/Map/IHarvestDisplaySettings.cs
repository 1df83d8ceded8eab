/*
 * Three settable show flags for harvest traits, which share one change event.
 */
using System;

namespace ELBELIA.Alta.Map;

public interface IHarvestDisplaySettings
{
    bool ShowMoisture { get; set; }

    bool ShowTestWeight { get; set; }

    bool ShowWeight { get; set; }

    event EventHandler ShowHarvestTraitChanged;
}
