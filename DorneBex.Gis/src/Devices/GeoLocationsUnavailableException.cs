/*
 * Exception raised when no position source can be obtained; the constructors only forward the
 * message and inner exception to Exception.
 */
namespace DorneBex.Gis.Devices;

public class GeoLocationsUnavailableException : Exception
{
    public GeoLocationsUnavailableException()
    {
    }
    public GeoLocationsUnavailableException(string message) : base(message)
    {
    }
    public GeoLocationsUnavailableException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
