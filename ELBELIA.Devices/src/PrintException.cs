/*
 * Exception type for print failures, with the standard empty, message and
 * message-with-inner-exception constructors.
 */
using System;

namespace ELBELIA.Devices
{
    public class PrintException : Exception
    {
        public PrintException()
        {
        }

        public PrintException(string message)
            : base(message)
        {
        }

        public PrintException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
