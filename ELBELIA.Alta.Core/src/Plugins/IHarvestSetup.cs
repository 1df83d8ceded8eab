/*
 * Each member takes an IGeoMapStorage and a HarvestSetupPayload. One returns a resume state that
 * may be null, one configures harvest and reports text through messageNotifier, and one builds
 * setup screens from the factories and locator it is given.
 */
using ELBELIA.Alta.Gnss;
using ELBELIA.Devices;
using DorneBex.Mvvm;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins;

public interface IHarvestSetup
{
    Task<HarvestResumeState?> GetResumeState(IGeoMapStorage mapStorage, HarvestSetupPayload payload);

    Task ConfigureHarvest(IGeoMapStorage mapStorage, HarvestSetupPayload payload, Action<string> messageNotifier);

    Task<IReadOnlyList<Alta.Harvest.IHarvestSetupViewProvider>> GetHarvestSetupScreens(IGeoMapStorage mapStorage, HarvestSetupPayload payload, IViewFactory viewFactory, IViewModelLocator viewModelLocator, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory);
}
