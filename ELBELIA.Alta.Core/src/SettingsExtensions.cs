/*
 * Parses the backend address text from settings into a new Uri on each call.
 */
using System;

namespace ELBELIA.Alta
{
    public static class SettingsExtensions
    {
        public static Uri GetBackendUri(this ISettings settings) => new Uri(settings.BackendSettings.Uri);
    }
}
