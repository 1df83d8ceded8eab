/*
 * Registers MirusPaths.Current as a singleton, so injected consumers get the auto-creating
 * current-version paths.
 */
using DorneBex.Core;
using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.Alta;

[InjectableComposition]
internal static class MirusPathsComposition
{
    public static void Compose(IServiceCollection collection)
    {
        collection.AddSingleton(static _ => MirusPaths.Current);
    }
}
