/*
 * Puts a value into [0, n) and gives the signed bearing difference in [-180, 180).
 */
namespace DorneBex.Core.Data.Statistics;

public static class CustomMath
{
    public static double PositiveModulo(double a, double n) => ((a % n) + n) % n;

    public static double SmallestSignedAngleBetweenTwoBearings(double a, double b) =>
        PositiveModulo(b - a + 180, 360) - 180;
}
