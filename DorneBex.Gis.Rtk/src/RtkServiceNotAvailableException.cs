using System;

namespace DorneBex.Gis.Rtk;

/// <summary>
/// Thrown when the RTK service has no coverage at the requested location.
/// </summary>
public class RtkServiceNotAvailableException : Exception
{
    public RtkServiceNotAvailableException(string message) : base(message)
    {
    }
}
