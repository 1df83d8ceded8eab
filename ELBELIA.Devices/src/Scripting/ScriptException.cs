/*
 * Exception for script failures; ScriptEngineWrapper.ExecuteAndWrap throws it with the
 * engine-formatted message and keeps the original as InnerException.
 */
using System;

namespace ELBELIA.Devices.Scripting
{
    public class ScriptException : Exception
    {
        public ScriptException() { }

        public ScriptException(string message)
            : base(message)
        {
        }

        public ScriptException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
