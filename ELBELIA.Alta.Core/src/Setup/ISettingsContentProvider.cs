/*
 * Looks up content for a setting by its name; the result may be null.
 */
namespace ELBELIA.Alta.Setup
{
    public interface ISettingsContentProvider
    {
        object? GetContent(string settingName);

    }
}
