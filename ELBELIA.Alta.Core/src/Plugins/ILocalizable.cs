/*
 * Changes locale, given the locale name as a string.
 */
namespace ELBELIA.Alta.Plugins;

public interface ILocalizable
{
    void SetLocale(string localeName);
}
