/*
 * Keeps a fixed-window running mean of doubles. Values are summed until the window fills; after
 * that, each new value replaces the oldest by adjusting the mean incrementally rather than
 * re-summing. Average is null until the window is full.
 */
using System.Collections.Generic;

namespace DorneBex.Gis.Positioning
{
    public class MovingAverage
    {
        private readonly int _numberOfAverages;
        private readonly Queue<double> _values;
        private double _average;
        private double _buildupAverage;
        private int _dataPointCount;

        public MovingAverage( int numberOfAverages )
        {
            _numberOfAverages = numberOfAverages;
            _values = new Queue<double>();
        }

        /// <summary>
        ///     Gets the average of the last "n" number of data points added.
        /// </summary>
        /// <remarks>
        ///     This will return <c>null</c> until the required number of data points are given to the class.
        /// </remarks>
        public double? Average
        {
            get
            {
                if( _numberOfAverages != _dataPointCount )
                    return null;

                return _average;
            }
        }

        public void AddValue( double value )
        {
            if( _dataPointCount != _numberOfAverages )
            {
                ++_dataPointCount;
                _values.Enqueue( value );
                _buildupAverage += value;
                if( _dataPointCount == _numberOfAverages )
                    _average = _buildupAverage / _numberOfAverages;
            }
            else
            {
                var dequeued = _values.Dequeue();
                // With window 3 over 1, 2 and 3 the mean is 2. Adding 6 drops 1: 2 - 1/3 + 6/3 =
                // 3.667, which equals (2+3+6)/3.
                _average = _average - (dequeued / _numberOfAverages) + (value / _numberOfAverages);
                _values.Enqueue( value );
            }
        }

        /// <summary>
        /// Returns to the build-up state, so Average is null again until the window refills.
        /// </summary>
        public void Clear()
        {
            _dataPointCount = 0;
            _average = 0;
            _buildupAverage = 0;
            _values.Clear();
        }
    }
}
