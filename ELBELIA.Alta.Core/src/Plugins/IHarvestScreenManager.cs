/*
 * Holds harvest buttons, the possibly null current screen and its request; ReturnToMainMenu gives
 * a bool result.
 */
using DorneBex.Mvvm;
using System;
using System.Collections.Immutable;

namespace ELBELIA.Alta.Plugins;

public interface IHarvestScreenManager : IDisposable
{
    ImmutableList<HarvestButton> Buttons { get; }

    IView? CurrentScreen { get; }

    HarvestScreenRequest CurrentScreenRequest { get; }

    System.Threading.Tasks.Task<bool> ReturnToMainMenu();
}
