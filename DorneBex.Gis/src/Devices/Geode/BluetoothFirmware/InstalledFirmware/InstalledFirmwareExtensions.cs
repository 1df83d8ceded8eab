using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices.Geode.BluetoothFirmware.InstalledFirmware;

/// <summary>
/// Extensions for <see cref="IInstalledFirmware"/> instances.
/// </summary>
public static class InstalledFirmwareExtensions
{
    /// <summary>
    /// Keep gathering firmware info until provided function returns true or run out of methods to gather info.
    /// </summary>
    /// <param name="firmware">The firmware instance to do update on.</param>
    /// <param name="infoSufficientlyPopulatedFunc">Returns true if info sufficiently populated; otherwise false.</param>
    /// <returns>A <see cref="Task"/> object representing the asynchronous operation.</returns>
    /// <exception cref="Exception">
    /// All possible ways of updating firmware info have failed or threw and the function still doesnt return true.
    /// </exception>
    public static async Task PopulateInfoUntilAsync(this IInstalledFirmware firmware, Func<Task<bool>> infoSufficientlyPopulatedFunc)
    {
        var exceptions = new List<Exception>();

        // Sources are tried in a fixed order: direct query, external source, then the Bluetooth
        // bridge. Checking first avoids any device traffic when details are already complete.
        if (await infoSufficientlyPopulatedFunc())
        {
            return;
        }

        // A failing source does not stop the chain; its exception is kept and the next source is
        // tried.
        await TryOrAppendExceptionAsync(firmware.PopulateInfoAsync, exceptions);
        if (await infoSufficientlyPopulatedFunc())
        {
            return;
        }

        await TryOrAppendExceptionAsync(firmware.PopulateInfoViaExternalSourceAsync, exceptions);
        if (await infoSufficientlyPopulatedFunc())
        {
            return;
        }

        await TryOrAppendExceptionAsync(firmware.PopulateInfoViaBluetoothBridgeAsync, exceptions);
        if (await infoSufficientlyPopulatedFunc())
        {
            return;
        }

        // With no exceptions every source ran but left details missing; a single exception is
        // rethrown as is; two or three are wrapped together so none is lost.
        switch (exceptions.Count)
        {
            case 0:
                throw new Exception("Failed to gather required information.");
            case 1:
                throw exceptions[0];
            default:
                throw new AggregateException("Failed to gather required information.", exceptions);
        }
    }

    /// <summary>
    /// Tries a <see cref="Task"/> returning function and adds any thrown exception to the provided exception enumerable.
    /// </summary>
    /// <param name="func">
    /// The <see cref="Task"/> returning function to try.
    /// </param>
    /// <param name="exceptions">The exception collection to add to.</param>
    /// <returns>A <see cref="Task"/> object representing the asynchronous operation.</returns>
    private static async Task TryOrAppendExceptionAsync(
        Func<Task> func,
        List<Exception> exceptions)
    {
        // Every exception is caught so one failing source cannot block later fallbacks; the caller
        // decides what to throw afterwards.
        try
        {
            await func();
        }
        catch (Exception ex)
        {
            exceptions.Add(ex);
        }
    }
}
