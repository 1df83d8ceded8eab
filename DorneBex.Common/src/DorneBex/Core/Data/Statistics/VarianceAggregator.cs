namespace DorneBex.Core.Data.Statistics;

/// <summary>
/// Tracks count, minimum, maximum, mean and variance of a series of data points.
///
/// Note is is NOT thread-safe. It is the caller's responsibility to serialize calls to AddDataPoint() and Reset()
/// </summary>
public class VarianceAggregator
{
    private double _max;
    private double _mean;
    private double _min;
    private double _sumOfSquares;

    public int DataPointCount { get; private set; }

    public double? Max => DataPointCount == 0 ? null : _max;
    public double? Mean => DataPointCount == 0 ? null : _mean;
    public double? Min => DataPointCount == 0 ? null : _min;

    /// <summary>
    /// With two or fewer points this returns 0, not null, unlike Variance.
    /// </summary>
    public double? StandardDeviation => (DataPointCount > 2 && Variance is not null) ? Math.Sqrt((double)Variance) : 0;

    /// <summary>
    /// Variance is sample variance, dividing by n-1. It is null until three points have been added.
    /// </summary>
    public double? Variance => DataPointCount > 2 ? _sumOfSquares / (DataPointCount - 1) : null;

    public void AddDataPoint(double dataPoint)
    {
        DataPointCount++;
        if (DataPointCount == 1)
        {
            _sumOfSquares = 0;
            _mean = dataPoint;
            _min = dataPoint;
            _max = dataPoint;
            return;
        }

        // Welford's method for calculating variance
        double oldMean = _mean;
        _mean = _mean + (dataPoint - _mean) / DataPointCount;
        // This uses the mean both before and after the update. For the points 2 and 4, the mean
        // goes to 3 and the sum of squares becomes (4-2)*(4-3) = 2.
        _sumOfSquares = _sumOfSquares + (dataPoint - oldMean) * (dataPoint - _mean);
        if (dataPoint < _min)
            _min = dataPoint;
        if (dataPoint > _max)
            _max = dataPoint;
    }

    /// <summary>
    /// After a reset, the first added point sets min, max and mean again, so the zeros written here
    /// are never reported.
    /// </summary>
    public void Reset()
    {
        DataPointCount = 0;
        _mean = 0;
        _sumOfSquares = 0;
        _min = 0;
        _max = 0;
    }
}
