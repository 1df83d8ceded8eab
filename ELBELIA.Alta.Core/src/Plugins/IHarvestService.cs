/*
 * Lists harvest buttons and has hooks for entering harvest, which takes a configuration, and for
 * leaving it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins;

public interface IHarvestService
{
    IEnumerable<HarvestButton> HarvestButtons { get; }

    Task OnEnterHarvest(HarvestConfiguration harvestConfiguration);

    Task OnExitHarvest();
}
