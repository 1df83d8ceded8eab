/*
 * Checks model strings by substring match, so null gives false. For "GNS3H-01", both IsGns3 and
 * IsGns3H return true, since IsGns3 matches every variant containing the prefix.
 */
namespace DorneBex.Gis.Devices;

public static class GeodeModelNames
{
	public const string GNS3ModelPrefix = "GNS3";
	public const string GNS3MModel = "GNS3M";
	public const string GNS3SModel = "GNS3S";
	public const string GNS3HModel = "GNS3H";

	public static bool IsGns3H(string? model) => model != null && model.Contains(GNS3HModel);

	public static bool IsGns3M(string? model) => model != null && model.Contains(GNS3MModel);

	public static bool IsGns3S(string? model) => model != null && model.Contains(GNS3SModel);

	public static bool IsGns3(string? model) => model != null && model.Contains(GNS3ModelPrefix);
}
