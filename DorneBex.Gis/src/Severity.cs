/*
 * Severity levels. Normal is listed first, so it is the default value.
 */
namespace DorneBex.Gis;

public enum Severity
{
	Normal,
	Warning,
	Error,
	Success
}
