using System;
using System.Collections.Generic;

namespace DorneBex.Gis.Positioning
{
    /// <summary>
    /// Provides a moving average that can properly handle angles crossing a 
    /// reference point. An angle is entered. It is converted to a value on the 
    /// unit circle (the x and y axis). The average of those values is computed. 
    /// Then an arctangent is applied to the average value of the x and y axis 
    /// to convert it to a value in degrees again. 
    /// </summary>
    public class AngularMovingAverage
    {
        /// <summary>
        /// Constructor. 
        /// </summary>
        /// <param name="numberOfAverages">The number of averages to compute.</param>
        public AngularMovingAverage(int numberOfAverages)
        {
            // No range check is made: zero makes the averaging divide by zero once the first angle
            // arrives, and a negative count is never reached by the point count, so Average stays
            // null.
            _numberOfAverages = numberOfAverages;
            _xValues = new Queue<double>();
            _yValues = new Queue<double>();
        }

        /// <summary>
        /// The average in degrees.
        /// </summary>
        public double? Average
        {
            get
            {
                // Average stays null until the window has filled once; after that the point count
                // stays equal to the window size until Clear.
                if (_numberOfAverages == _dataPointCount)
                {
                    // Compute the arctangent and then convert back to degrees.
                    var angleRadians = Math.Atan2(_averageY, _averageX);
                    // Atan2 returns -π to π, so the result runs from -180 to 180 degrees; for
                    // example, averaging 350 and 10 gives about 0, not 180.
                    return angleRadians * 57.29577951308232;
                }

                return null;
            }
        }

        /// <summary>
        /// Add an angle in degrees.
        /// </summary>
        public void AddAngle(double angle)
        {
            // Working on unit vectors keeps wraparound correct: 359 and 1 degrees give x near 1
            // and y near 0, so the mean points north.
            var angleRadians = angle * 0.017453292519943295;
            var newX = Math.Cos(angleRadians);
            var newY = Math.Sin(angleRadians);

            // Once full, the window slides by subtracting the oldest point's share and adding the
            // new one, so each call costs the same regardless of window size.
            if (_dataPointCount == _numberOfAverages)
            {
                // Pop the oldest values off the back for the average computation.
                var oldestX = _xValues.Dequeue();
                // The running averages are updated incrementally, so rounding error can build up
                // over long runs; Clear starts them fresh.
                _averageX -= oldestX / _numberOfAverages;

                // Add the new x, y value points.
                _averageX += newX / _numberOfAverages;
                _xValues.Enqueue(newX);

                var oldestY = _yValues.Dequeue();
                _averageY -= oldestY / _numberOfAverages;

                // Add the new x, y value points.
                _averageY += newY / _numberOfAverages;
                _yValues.Enqueue(newY);
            }
            else // Do a trivial average while we're ramping up.
            {
                // The sums are only divided once the count reaches the window size, so no partial
                // average is ever exposed.
                _dataPointCount++;
                _xValues.Enqueue(newX);
                _buildupAverageX += newX;

                _yValues.Enqueue(newY);
                _buildupAverageY += newY;

                if (_dataPointCount == _numberOfAverages)
                {
                    _averageX = _buildupAverageX / _numberOfAverages;
                    _averageY = _buildupAverageY / _numberOfAverages;
                }
            }
        }

        /// <summary>
        /// Reset the averages.
        /// </summary>
        public void Clear()
        {
            // Both queues and all sums must be reset together, or the first window after a clear
            // would mix in old points.
            _dataPointCount = 0;
            _averageX = 0;
            _averageY = 0;
            _buildupAverageX = 0;
            _buildupAverageY = 0;
            _xValues.Clear();
            _yValues.Clear();
        }

        /// <summary>
        /// The number of averages to compute.
        /// </summary>
        private readonly int _numberOfAverages;

        /// <summary>
        /// The average of the X-values.
        /// </summary>
        private double _averageX;

        /// <summary>
        /// The average of the Y-values.
        /// </summary>
        private double _averageY;

        /// <summary>
        /// Used for the trivial average computation before the buffers are filled.
        /// </summary>
        private double _buildupAverageX;

        /// <summary>
        /// Used for the trivial average computation before the buffers are filled.
        /// </summary>
        private double _buildupAverageY;

        /// <summary>
        /// The number of data points provided.
        /// </summary>
        private int _dataPointCount;

        /// <summary>
        /// Buffer of angles.
        /// </summary>
        private readonly Queue<double> _xValues;

        /// <summary>
        /// Buffer of angles.
        /// </summary>
        private readonly Queue<double> _yValues;
    }
}
