/*
 * Parses an RMC sentence whose magnetic variation 003.1 is marked W and checks that it comes back
 * as -3.1.
 */
using DorneBex.Gis.Nmea;
using Xunit;

namespace DorneBex.Gis.Tests;

public class NmeaStringRmcTests
{
    [Fact]
    public void WesterlyMagneticVariationIsNegative()
    {
        Assert.True(NmeaString.TryParseString<NmeaStringRmc>("$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6A", out var rmc));

        Assert.Equal(-3.1, rmc.MagneticVariation);
    }
}
