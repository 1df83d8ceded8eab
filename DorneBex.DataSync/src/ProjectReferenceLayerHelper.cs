/*
 * Supplies the settings key for reference layers and builds blob paths by joining project id and
 * blob key with a slash, e.g. "p1" and "a.tif" give "p1/a.tif".
 */
using System.Diagnostics.CodeAnalysis;

namespace DorneBex.DataSync
{
    public static class ProjectReferenceLayerHelper
    {
        public const string SettingsKey = "reference-layers";

        public static string GetBlobFullPath(string projectId, string blobKey)
        {
            return $"{projectId}/{blobKey}";
        }

    }
}
