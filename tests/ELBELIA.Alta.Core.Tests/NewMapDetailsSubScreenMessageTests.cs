/*
 * Checks that NewMapFourRowMessage.Create, given a route URI naming NewMapFourRow, sets RouteName
 * to that name with its case kept.
 */
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.Core.Tests;

public class NewMapDetailsSubScreenMessageTests
{
    [Fact]
    public void FourRowScreenMessageIsCreatedFromItsRoute()
    {
        var message = NewMapFourRowMessage.Create(new Uri("alta://NewMapFourRow"));

        Assert.Equal("NewMapFourRow", message.RouteName);
    }
}
