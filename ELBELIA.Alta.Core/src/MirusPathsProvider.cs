/*
 * Exposes the static current and previous-version MirusPaths through IMirusPathsProvider, as one
 * singleton that the interface registration forwards to.
 */
using DorneBex.Core;
using MirusPaths = ELBELIA.Alta.MirusPaths;

namespace ELBELIA.Alta;

[Injectable(InjectAs.Singleton)]
[Injectable<IMirusPathsProvider>(InjectAs.ForwardSingleton)]
internal sealed class MirusPathsProvider : IMirusPathsProvider
{
    public MirusPaths Current => MirusPaths.Current;
    public MirusPaths PreviousVersion => MirusPaths.Previous;
}
