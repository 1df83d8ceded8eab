/*
 * Exception type with the four usual constructors: none, message, message with inner exception,
 * and the protected SerializationInfo constructor that pairs with the Serializable attribute for
 * deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace DorneBex.Gis.Rtk;

[Serializable]
public class RtkLicenseLimitReachedException : Exception
{
    public RtkLicenseLimitReachedException()
    {
    }

    public RtkLicenseLimitReachedException(string message) : base(message)
    {
    }

    public RtkLicenseLimitReachedException(string message, Exception innerException) : base(message, innerException)
    {
    }

    protected RtkLicenseLimitReachedException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
