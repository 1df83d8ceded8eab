using DorneBex.Gis.Devices.Geode;
using DorneBex.Gis.Devices.Geode.BluetoothFirmware;

namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// Set up before a firmware update runs; the pick delegate is required and the hardware-info
/// retriever is optional.
/// </summary>
public interface IFirmwareUpdateConfiguration
{
    /// <summary>
    /// [optional] if not set firmware update process will get the GeodeHardwareInfo itself
    /// </summary>
    void SetGeodeInfoRetriever(IGeodeHardwareInfoRetriever geodeInfoRetriever);

    /// <summary>
    /// [required] pick firmware action to let user select firmware file throughout the UI if needed
    /// </summary>
    /// <param name="pickFirmwareDelegate"></param>
    void SetPickFirmwareDelegate(Func<Task<GeodeBluetoothFirmware?>> pickFirmwareDelegate);

    /// <summary>
    /// Delegate the update process can await when the user needs troubleshooting help.
    /// </summary>
    void SetTroubleshootDelegate(Func<Task> troubleshootDelegate);
}
