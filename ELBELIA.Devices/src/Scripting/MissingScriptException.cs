/*
 * Serializable exception type for a missing script, offering only the standard empty, message and
 * message-with-inner-exception constructors.
 */
using System;

namespace ELBELIA.Devices.Scripting
{
    [Serializable]
    public class MissingScriptException : Exception
    {
        public MissingScriptException()
        {
        }

        public MissingScriptException(string message)
            : base(message)
        {
        }

        public MissingScriptException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
