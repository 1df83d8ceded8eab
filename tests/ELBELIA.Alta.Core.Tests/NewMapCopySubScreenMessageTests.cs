/*
 * Checks that CopyMapMessage.Create, given a route URI naming CopyMap, sets RouteName to that name
 * with its case kept.
 */
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.Core.Tests;

public class NewMapCopySubScreenMessageTests
{
    [Fact]
    public void CopyMapScreenMessageIsCreatedFromItsRoute()
    {
        var message = CopyMapMessage.Create(new Uri("alta://CopyMap"));

        Assert.Equal("CopyMap", message.RouteName);
    }
}
