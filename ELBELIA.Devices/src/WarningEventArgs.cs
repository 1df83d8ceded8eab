/*
 * Event data for a warning: a message, plus an optional caption, numeric code and severity that
 * handlers may change.
 */
using System;

namespace ELBELIA.Devices
{
    public class WarningEventArgs : EventArgs
    {
        public WarningEventArgs(string message)
        {
            Message = message;
        }

        public WarningEventArgs(string message, string caption, int? warningCode = new int?())
        {
            Message = message;
            Caption = caption;
            WarningCode = warningCode;
        }

        public WarningEventArgs(string message, string caption, WarningCodes warningCode)
        {
            Message = message;
            Caption = caption;
            // Stores the enum's underlying number, so both the enum and int overloads put the code
            // in the same field.
            WarningCode = (int?)warningCode;
        }

        public string Caption { get; set; }

        public string Message { get; }
        
        public Severity Severity { get; set; }

        public int? WarningCode { get; set; }
    }
}
