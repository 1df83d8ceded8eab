/*
 * Pins ActuatorRole's numeric values 10 and 11 to Other and RightHopper1, so stored ordinals
 * decode unchanged.
 */
using ELBELIA.Devices.VCG.Commands;

namespace hm.vcg.Tests;

public class ActuatorRoleTests
{
    [Fact]
    public void StoredOrdinalsOfOtherAndRightHopper1StillDecodeToThem()
    {
        Assert.Equal(ActuatorRole.Other, (ActuatorRole)10);
        Assert.Equal(ActuatorRole.RightHopper1, (ActuatorRole)11);
    }
}
