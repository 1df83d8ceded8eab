/*
 * Converts ReceiverUpdateRates to a command string, to hertz and to an interval in milliseconds,
 * and maps milliseconds or hertz back to a rate. FiveSeconds is the one member slower than 1 Hz:
 * it is ".2", 0.2 Hz and 5000 ms. The three forward conversions throw ArgumentOutOfRangeException
 * for any value they do not list.
 */
namespace DorneBex.Gis.Devices;

public static class ReceiverUpdateRateExtensions
{
    #region Public Methods
    public static string AsHemisphereString(this ReceiverUpdateRates rate)
    {
        return rate switch
        {
            ReceiverUpdateRates.Zero => "0",
            ReceiverUpdateRates.One => "1",
            ReceiverUpdateRates.Two => "2",
            ReceiverUpdateRates.Four => "4",
            ReceiverUpdateRates.Five => "5",
            ReceiverUpdateRates.Ten => "10",
            ReceiverUpdateRates.Twenty => "20",
            ReceiverUpdateRates.FiveSeconds => ".2",
            _ => throw new ArgumentOutOfRangeException(nameof(rate), rate, null)
        };
    }

    /// <summary>
    /// Picks the nearest listed rate for an interval by ascending thresholds; for example 300 ms is
    /// not below 225 but is below 350, so it gives Four, and 2000 ms gives FiveSeconds.
    /// </summary>
    public static ReceiverUpdateRates FromMilliseconds(double totalMilliseconds)
    {
        // Zero, negative and over-ten-second intervals all collapse to Zero rather than throwing.
        if (totalMilliseconds <= 0 || totalMilliseconds > 10000)
        {
            return ReceiverUpdateRates.Zero;
        }

        return totalMilliseconds switch
        {
            <= 50 => ReceiverUpdateRates.Twenty,
            < 150 => ReceiverUpdateRates.Ten,
            < 225 => ReceiverUpdateRates.Five,
            < 350 => ReceiverUpdateRates.Four,
            < 700 => ReceiverUpdateRates.Two,
            < 2000 => ReceiverUpdateRates.One,
            _ => ReceiverUpdateRates.FiveSeconds
        };
    }

    public static double ToHz(this ReceiverUpdateRates rate)
    {
        return rate switch
        {
            ReceiverUpdateRates.Zero => 0,
            ReceiverUpdateRates.One => 1,
            ReceiverUpdateRates.Two => 2,
            ReceiverUpdateRates.Four => 4,
            ReceiverUpdateRates.Five => 5,
            ReceiverUpdateRates.Ten => 10,
            ReceiverUpdateRates.Twenty => 20,
            ReceiverUpdateRates.FiveSeconds => 0.2,
            _ => throw new ArgumentOutOfRangeException(nameof(rate), rate, null)
        };
    }

    public static int ToMilliseconds(this ReceiverUpdateRates rate)
    {
        return rate switch
        {
            ReceiverUpdateRates.Zero => 0,
            ReceiverUpdateRates.One => 1000,
            ReceiverUpdateRates.Two => 500,
            ReceiverUpdateRates.Four => 250,
            ReceiverUpdateRates.Five => 200,
            ReceiverUpdateRates.Ten => 100,
            ReceiverUpdateRates.Twenty => 50,
            ReceiverUpdateRates.FiveSeconds => 5000,
            _ => throw new ArgumentOutOfRangeException(nameof(rate), rate, null)
        };
    }

    /// <summary>
    /// Rounds a hertz value down to a listed rate; no branch returns Four or FiveSeconds, so 4 Hz
    /// gives Two and 0.2 Hz gives One, while anything under 0.1, negatives and NaN give Zero
    /// because every comparison fails.
    /// </summary>
    public static ReceiverUpdateRates ToUpdateRate(this double updateRate)
    {
        return updateRate switch
        {
            >= 20 => ReceiverUpdateRates.Twenty,
            >= 10 => ReceiverUpdateRates.Ten,
            >= 5 => ReceiverUpdateRates.Five,
            >= 2 => ReceiverUpdateRates.Two,
            >= .1 => ReceiverUpdateRates.One,
            _ => ReceiverUpdateRates.Zero
        };
    }

    #endregion
}
