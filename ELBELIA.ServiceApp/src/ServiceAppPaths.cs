/*
 * Resolves the service application's data folders from a root, by default "ServiceApp" under
 * MirusPaths.AllaLixDataRoot.
 */
using ELBELIA.Alta;

using DorneBex.Core.IO;

namespace ELBELIA.ServiceApp;

public class ServiceAppPaths
{

    /// <summary>
    /// The property body runs on every access, so each read of Current creates a new Lazy and a new
    /// instance.
    /// </summary>
    private static Lazy<ServiceAppPaths> LazyDefault => new(() => new ServiceAppPaths(MirusPaths.AllaLixDataRoot.Combine("ServiceApp")));
    public enum SpecialPaths
    {
        Logs
    }
    public static ServiceAppPaths Current => LazyDefault.Value;
    public DirectoryPath ApplicationDataRoot { get; }


    public ServiceAppPaths(DirectoryPath root)
    {
        ApplicationDataRoot = root;
    }

    /// <summary>
    /// Logs maps to a "Logs" folder under the root passed through Touch; any other enum value
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public DirectoryPath GetSpecialPath(SpecialPaths mirusSpecialPaths)
    {
        return mirusSpecialPaths switch
        {
            SpecialPaths.Logs => ApplicationDataRoot.Combine("Logs").Touch(),
            _ => throw new ArgumentOutOfRangeException(nameof(mirusSpecialPaths), mirusSpecialPaths, null)
        };
    }
}
