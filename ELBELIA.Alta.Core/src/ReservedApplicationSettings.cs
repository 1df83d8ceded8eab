/*
 * Reads and writes the developer-mode flag as a text setting under the key DeveloperMode.
 */
namespace ELBELIA.Alta;

public static class ReservedApplicationSettings
{
    public static bool GetDeveloperModeEnabled( this IApplicationSettingsProvider provider )
    {
        string? value = provider.TryReadSetting( "DeveloperMode" );

        if ( value is null )
            return false;

        // Only "true" in any casing counts, so "TRUE" gives true and "yes" gives false.
        return String.Compare( value, "true", StringComparison.OrdinalIgnoreCase ) is 0;
    }

    public static void SetDeveloperModeEnabled( this IApplicationSettingsProvider provider, bool value )
    {
        provider.WriteSetting( "DeveloperMode", value ? "true" : "false" );
    }
}
