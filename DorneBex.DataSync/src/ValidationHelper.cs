using System.IO;
using System.Linq;

namespace DorneBex.DataSync;

public static class ValidationHelper
{
	/// <summary>
	/// Tiff and jpeg files have a lower size limit for cloud uploads because they are rendered as tiles, which increases download sizes
	/// </summary>
	private static readonly string[] LowTierSizeFileTypes = [".tif", ".tiff", ".jpg", ".jpeg"];

	/// <summary>
	/// Validates a reference layer file against the cloud upload size limits.
	/// </summary>
	/// <returns>True if the layer passes validation and False if it must be refused for upload</returns>
	public static bool ReferenceLayerWithinLimits(long fileSizeInBytes, string fileName, out string error)
	{
		var fileTypeExtension = Path.GetExtension(fileName);
		// One MiB in bytes. Every limit below is a multiple of it, so the image tier is 40 *
		// 1,048,576 = 41,943,040 bytes.
		var bytesPerMegabyte = 1024 * 1024;
		// Arms are tried in order. An mbtiles file never reaches the 150 MB default, and the
		// image-tier check runs before the default. Extensions are matched exactly, so ".TIF" does
		// not equal ".tif".
		var (isValid, validationError) = fileTypeExtension switch
		{
			// MBTiles are vector
			// Larger mbtiles files take a very long time on local io to parse so we give them a high limit.
			".mbtiles" or ".mbtile" => fileSizeInBytes > (330 * bytesPerMegabyte)
				? (false, GetCloudUploadLimitMessage(fileTypeExtension, 300))
				: (true, string.Empty),
			// only the tiff or jpeg limit is 40 MB, for anything else use the default limit of 150MB
			_ when LowTierSizeFileTypes.Contains(fileTypeExtension) && fileSizeInBytes > (40 * bytesPerMegabyte) => (false, GetCloudUploadLimitMessage(fileTypeExtension, 40)),
			// default limit for all other file types
			_ when fileSizeInBytes > 150 * bytesPerMegabyte => (false, "File must be less than 150 MB limit"),
			// otherwise it was within all the limits
			_ => (true, string.Empty)
		};
		// A passing file gets an empty string as its error, never null.
		error = validationError;
		return isValid;
	}

	private static string GetCloudUploadLimitMessage(string fileTypeExtension, int sizeInMB) => $"{fileTypeExtension} is over the {sizeInMB} MB cloud upload limit. You can still transfer it to a different device and import it locally into the project.";
}
