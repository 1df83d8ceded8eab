/*
 * Parses a GBS sentence and checks that the satellite number, the bias estimate and its standard
 * deviation come from the fifth, seventh and eighth fields, skipping the 0.000 between them.
 */
using DorneBex.Gis.Nmea;
using Xunit;

namespace DorneBex.Gis.Tests;

public class NmeaStringGbsTests
{
    [Fact]
    public void BiasAndItsStandardDeviationAreReadFromTheirOwnFields()
    {
        Assert.True(NmeaString.TryParseString<NmeaStringGbs>("$GPGBS,015509.00,-0.031,-0.186,0.219,19,0.000,-0.354,6.972*4D", out var gbs));

        Assert.Equal(19, gbs.PrnOfFailedSatellite);
        Assert.Equal(-0.354, gbs.MeasurementErrorEstimate);
        Assert.Equal(6.972, gbs.StandardDeviationOfPosition);
    }
}
