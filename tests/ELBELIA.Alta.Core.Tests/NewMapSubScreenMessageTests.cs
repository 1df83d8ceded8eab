/*
 * Checks that Close(true) on a NewMapFourRowMessage raises CloseRequested with event args whose
 * RefreshAllMaps is true. The last constructor argument is null!, and Close still completes with
 * it.
 */
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.Core.Tests;

public class NewMapSubScreenMessageTests
{
    [Fact]
    public async Task CloseAskingToRefreshAllMapsPassesTheRequestOn()
    {
        var message = new NewMapFourRowMessage("Trial 7", "north field", CreateMapStorageLocation.Local, null!);
        NewMapAsyncEventArgs? closed = null;
        message.CloseRequested += (_, e) => closed = e;

        await message.Close(true);

        Assert.True(closed!.RefreshAllMaps);
    }
}
