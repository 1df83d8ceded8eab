/*
 * Holds the backend address as text, which GetBackendUri parses into a Uri.
 */
using System;

namespace ELBELIA.Alta
{
    public sealed class BackendSettings
    {
        public String Uri { get; set; }
    }
}
