/*
 * Carries a calibration step's result, either a next state or an error message with its exception;
 * each constructor leaves the other members null.
 */
using System;

using ELBELIA.Devices.Calibration;

namespace ELBELIA.Alta.Calibration
{
    public class CalibrationStateTransition : ICalibrationStateTransition
    {
        public CalibrationStateTransition(ICalibrationState nextState)
        {
            NextState = nextState;
        }

        public CalibrationStateTransition(string errorMessage, Exception exception)
        {
            ErrorMessage = errorMessage;
            Exception = exception;
        }

        public string ErrorMessage { get; }

        public Exception Exception { get; }

        public ICalibrationState NextState { get; }
    }
}
