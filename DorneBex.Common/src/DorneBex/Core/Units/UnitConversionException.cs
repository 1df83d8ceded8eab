/*
 * Exception type for unit conversion failures, with constructors that pass the message and inner
 * exception to Exception.
 */
using System.Xml.Serialization;

namespace DorneBex.Core.Units
{
    [Serializable]
    public class UnitConversionException : Exception
    {
        public UnitConversionException() { }

        public UnitConversionException(string message)
            : base(message) { }

        public UnitConversionException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
