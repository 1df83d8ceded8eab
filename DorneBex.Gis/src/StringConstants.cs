/*
 * Shared string literals: a comma, a CR-LF line ending and a fixed Hemisphere response.
 */
namespace DorneBex.Gis;

public static class StringConstants
{
	public const string Comma = ",";
	public const string CrLf = "\r\n";
	public const string HemisphereFixedResponse = "$>\r\n";
}
