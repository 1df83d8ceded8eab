/*
 * Event data for a print failure: the items that were not printed and the exception behind it.
 */
using System;
using System.Collections.Generic;

namespace ELBELIA.Devices
{
    public class PrintErrorEventArgs : EventArgs
    {
        public PrintErrorEventArgs(IList<string> failedToPrint, Exception exception)
        {
            FailedToPrint = failedToPrint;
            Exception = exception;
        }

        public Exception Exception { get; }

        /// <summary>
        /// Unlike Exception, handlers can replace this list after construction.
        /// </summary>
        public IList<string> FailedToPrint { get; set; }
    }
}
