/*
 * Looks up a setting's description by setting name and language code; the result may be null.
 */
namespace ELBELIA.Devices.DeviceProperties;

public interface IDescriptionProvider
{
    string? GetDescription(string settingName, string languageCode);
}
