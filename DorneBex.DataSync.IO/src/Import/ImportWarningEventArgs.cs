/*
 * Carries one warning message from an import to the handlers of an event.
 */
using System;

namespace DorneBex.DataSync.IO.Import
{
    public class ImportWarningEventArgs : EventArgs
    {
        public ImportWarningEventArgs(string warning)
        {
            Warning = warning;
        }

        public string Warning { get; }
    }
}
