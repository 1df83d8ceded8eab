/*
 * Checks that the emulated grain gage gives load cell 4 a voltage equal to its coefficient share
 * of the emulated weight.
 */
using DorneBex.Core.Timers;
using ELBELIA.Devices.VCG.Emulator.H2;
using Microsoft.Extensions.Logging.Abstractions;

namespace hm.vcg.Tests;

public class GatewayDataProviderBaseTests
{
    [Fact]
    public void LoadCell4VoltageTakesItsShareOfTheWeightByCoefficient()
    {
        var gateway = new H2GrainGageEmulator(string.Empty, new TimerProvider(NullLoggerFactory.Instance), NullLoggerFactory.Instance).Gateway;
        gateway.LoadCell3Coefficient = 1f;
        // With cell 3 at 1, this share is 3 / (1 + 3), so 8 to 8.1 kg gives 6 to 6.075.
        gateway.LoadCell4Coefficient = 3f;

        // The emulated weight is 8 to 8.1 kg; cell 4 carries three quarters of it.
        Assert.InRange(gateway.DataProvider.LoadCell4Voltage, 6f, 6.075f);
    }
}
