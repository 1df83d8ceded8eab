/*
 * Chooses the firmware handler class from the major version the receiver reports for its build.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using JSI = DorneBex.Gis.Devices.Hemisphere.JSI;

namespace DorneBex.Gis.Devices.Geode.BluetoothFirmware.InstalledFirmware;

public static class InstalledFirmwareInfoFactory
{
    /// <summary>
    /// Major 1 maps to V1 and major 2 to V2, and the version object is passed to the handler as is.
    /// A null version, or any other major such as 3.0, throws.
    /// </summary>
    public static IInstalledFirmware Create(Version? version, GnssReceiver receiver, IGeodeHardwareInfoRetriever? geodeInfoRetriever, ILoggerFactory loggerFactory)
    {
        switch (version?.Major)
        {
            case 1:
                return new InstalledFirmwareV1(receiver, version, geodeInfoRetriever, loggerFactory);
            case 2:
                return new InstalledFirmwareV2(receiver, version, geodeInfoRetriever, loggerFactory);
        }

        throw new Exception("Failed to get information about installed firmware.");
    }

    public static async Task<IInstalledFirmware> CreateAsync(GnssReceiver receiver, IGeodeHardwareInfoRetriever? geodeInfoRetriever, ILoggerFactory loggerFactory)
    {
        var version = await GetInstalledVersionAsync(receiver, loggerFactory);
        return Create(version, receiver, geodeInfoRetriever, loggerFactory);
    }

    /// <summary>
    /// Sends a fresh BuildCommand on each attempt, up to maxAttempts (two by default). If every
    /// attempt fails it returns null, which Create then turns into its exception.
    /// </summary>
    private static async Task<Version> GetInstalledVersionAsync(IGnssReceiver receiver, ILoggerFactory loggerFactory, int maxAttempts = 2)
    {
        var attempt = 1;
        while (attempt <= maxAttempts)
        {
            var command = new JSI.BuildCommand(loggerFactory.CreateLogger<JSI.BuildCommand>())
            {
                FailSilently = true
            };
            var succeeded = await receiver.SendCommandWithSilentFailure(command);
            if (succeeded)
            {
                return command.Version;
            }

            attempt++;
        }

        return null;
    }
}
