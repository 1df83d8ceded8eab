/*
 * Signals a calibration failure; the three constructors mirror Exception's, so a caller can pass a
 * message and wrap the inner exception.
 */
using System;

using DorneBex.Mvvm.ViewModel;

using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Calibration
{
    public class CalibrationException : Exception
    {
        public CalibrationException()
        {
        }

        public CalibrationException(string message)
            : base(message)
        {
        }

        public CalibrationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
