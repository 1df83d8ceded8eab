using ELBELIA.Devices.Firmware;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using ELBELIA.Devices.VCG.Properties;

namespace ELBELIA.Devices.VCG;

/// <summary>
/// Stores Firmware to be loaded to the VCG.
/// </summary>
public class VCGFirmware : IFirmware {
	/// <summary>
	/// The current info tag takes 142 characters and the legacy one 120, so a current tag is 22
	/// characters longer.
	/// </summary>
	private const int InfoTagSize = 142;
	private const int LegacyInfoTagSize = 120;

	private static readonly Regex InfoTagRegex = new Regex(
		@":INFOTAG:(.*)PROD:(.*)SUBP:(.*)MAJV:(.*)MINV:(.*)PATCHV:(.*)BDATE:(.*)BTIME:(.*)BTYPE:(.*):INFOTAG:",
		RegexOptions.Compiled);

	/// <summary>
	/// Contains the legacy infotag for backwards compatibility of GG firmware
	/// </summary>
	private static readonly Regex LegacyInfoTagRegex = new(
		@":INFOTAG:(.*)PROD:(.*)MAJV:(.*)MINV:(.*)BDATE:(.*)BTIME:(.*)BTYPE:(.*):INFOTAG:",
		RegexOptions.Compiled);

	/// <summary>
	/// Collapsing runs of spaces lets a space padded day such as "Mar  5 2020" split into exactly
	/// three parts.
	/// </summary>
	private static readonly Regex MultipleSpacesRegex = new Regex("[ ]{2,}", RegexOptions.Compiled);

	/// <summary>
	/// Cache
	/// </summary>
	public static readonly Dictionary<string, VCGFirmware> Cache = new Dictionary<string, VCGFirmware>();

	/// <summary>
	/// Constructor
	/// </summary>
	/// <param name="version">The firmware version</param>
	/// <param name="buildDate">When the firmware was built</param>
	/// <param name="compiledDate">When the firmware was compiled</param>
	/// <param name="buildType">The build designation</param>
	/// <param name="data">The firmware data</param>
	public VCGFirmware(Version version, DateTime buildDate, DateTime compiledDate, BuildType buildType, byte[] data) {
		Version = version;
		BuildDate = buildDate;
		CompiledDate = compiledDate;
		BuildType = buildType;
		Data = data;
	}

	/// <summary>
	/// When the firmware was built (not compiled)
	/// </summary>
	public DateTime BuildDate { get; }

	/// <summary>
	/// The build designation
	/// </summary>
	public BuildType BuildType { get; }

	/// <summary>
	/// In VCGMasterIf.h there is the compileTimestamp.  This timestamp is the same everytime you compile the one file - but changes if other files in the project are changed.
	/// The timestamp increments if we actually change something in the controller.
	/// </summary>
	public DateTime CompiledDate { get; }

	/// <summary>
	/// The module the firmware is meant for
	/// </summary>
	public FirmwareModuleTarget Module
		=> Product != FirmwareProductType.GrainGage || SubProductNumber is < 0 or > 2
			? FirmwareModuleTarget.Generic
			: (FirmwareModuleTarget)SubProductNumber;

	/// <summary>
	/// The product the firmware is meant for
	/// </summary>
	public FirmwareProductType Product { get; private set; }

	/// <summary>
	/// The sub product number from the info tag
	/// </summary>
	public int SubProductNumber { get; private set; }

	/// <summary>
	/// Returns frames from the firmware
	/// </summary>
	/// <returns></returns>
	public Queue<byte[]> GetFrames() {
		var frames = new Queue<byte[]>();
		var index = 0;
		while (index < Data.Length) {
			// Each frame starts with a two byte big endian length that excludes those two bytes,
			// so 0x00 0x10 gives a 18 byte frame; the image must end exactly on a frame boundary
			// or the header read or SubArray runs past the end.
			var size = ((Data[index] << 8) | Data[index + 1]) + 2;
			frames.Enqueue(Data.SubArray(index, size));
			index += size;
		}

		return frames;
	}

	/// <summary>
	/// Returns the firmware
	/// </summary>
	public byte[] Data { get; }

	/// <summary>
	/// The firmware version
	/// </summary>
	public Version Version { get; }

	/// <summary>
	/// Extracts the info tag from the given firmware file.
	/// </summary>
	/// <param name="firmwarePath">Path to a firmware file.</param>
	/// <exception cref="FileNotFoundException">The firmware file could not be found.</exception>
	/// <exception cref="InvalidFirmwareException">The firmware file is invalid.</exception>
	/// <returns>The info tag contained in the file provided.</returns>
	public static InfoTag ExtractInfo(string firmwarePath) {
		if (string.IsNullOrEmpty(firmwarePath))
			throw new ArgumentNullException(nameof(firmwarePath));

		if (!File.Exists(firmwarePath))
			throw new FileNotFoundException(Resources.VCGFirmware_ExtractVersion_The_firmware_file_does_not_exist_,
				firmwarePath);

		using var fileStream = new FileStream(firmwarePath, FileMode.Open, FileAccess.Read, FileShare.Read);
		using var reader = new StreamReader(fileStream);
		// read the info tag
		var infoTag = new char[InfoTagSize];
		// The first 120 characters are read first; the tag is then completed if needed.
		reader.Read(infoTag, 0, LegacyInfoTagSize);
		// A legacy tag ends with "G:" at positions 118 and 119, the tail of ":INFOTAG:"; otherwise
		// the 22 remaining characters of the longer tag are read.
		if (infoTag[118] != 'G' || infoTag[119] != ':')
			reader.Read(infoTag, LegacyInfoTagSize, 22);
		var infoTagString = new string(infoTag);

		return ParseInfoTag(infoTagString);
	}

	/// <summary>
	/// Extracts the firmware version from the given firmware file.
	/// </summary>
	/// <param name="firmwarePath">Path to a firmware file.</param>
	/// <exception cref="FileNotFoundException">The firmware file could not be found.</exception>
	/// <exception cref="InvalidFirmwareException">The firmware file is invalid.</exception>
	/// <returns>The firmware version contained in the file provided.</returns>
	public static FirmwareVersion ExtractVersion(string firmwarePath) {
		if (string.IsNullOrEmpty(firmwarePath))
			throw new ArgumentNullException(nameof(firmwarePath));

		if (!File.Exists(firmwarePath))
			throw new FileNotFoundException(Resources.VCGFirmware_ExtractVersion_The_firmware_file_does_not_exist_,
				firmwarePath);

		using var fileStream = new FileStream(firmwarePath, FileMode.Open, FileAccess.Read, FileShare.Read);
		using var reader = new StreamReader(fileStream);
		// read the info tag
		var infoTag = new char[InfoTagSize];
		reader.Read(infoTag, 0, LegacyInfoTagSize);
		if (infoTag[118] != 'G' || infoTag[119] != ':')
			reader.Read(infoTag, LegacyInfoTagSize, 22);
		var infoTagString = new string(infoTag);
		var tag = ParseInfoTag(infoTagString);

		return new FirmwareVersion(tag.Version, tag.BuildType.ToReleaseType());
	}

	/// <summary>
	/// Loads the firmware file for a module that is not yet connected
	/// </summary>
	/// <param name="firmwarePath">The fullfilename</param>
	/// <exception cref="InvalidFirmwareException">The firmware file is invalid.</exception>
	/// <returns>The loaded firmware.</returns>
	public static VCGFirmware FromFile(string firmwarePath) {
		if (string.IsNullOrEmpty(firmwarePath))
			throw new ArgumentNullException(nameof(firmwarePath));

		if (!File.Exists(firmwarePath))
			throw new FileNotFoundException(Resources.VCGFirmware_ExtractVersion_The_firmware_file_does_not_exist_,
				firmwarePath);

		// The cache is keyed by the path string as given, so the same file under another path form
		// is loaded again.
		lock (Cache)
			if (Cache.ContainsKey(firmwarePath))
				return Cache[firmwarePath];
		// On a cache miss the lock is released while the file is read, so two threads may both
		// load it; the second insert is skipped and the first cached copy wins.
		using var fileStream = new FileStream(firmwarePath, FileMode.Open, FileAccess.Read, FileShare.Read);
		using var reader = new StreamReader(fileStream);
		// read the info tag
		var infoTag = new char[InfoTagSize];
		// This tag reading repeats ExtractInfo; the reader is left right after the tag, where the
		// hex data starts.
		reader.Read(infoTag, 0, LegacyInfoTagSize);
		if (infoTag[118] != 'G' || infoTag[119] != ':')
			reader.Read(infoTag, LegacyInfoTagSize, 22);
		var infoTagString = new string(infoTag);
		var tag = ParseInfoTag(infoTagString);
		var bytes = new List<byte>();
		var bytePair = new char[2];
		// The rest of the file is read as hex text, two characters per byte; a trailing odd
		// character throws InvalidFirmwareException and a non hex pair makes byte.Parse throw.
		int read;
		while ((read = reader.Read(bytePair, 0, 2)) > 0) {
			if (read < 2)
				throw new InvalidFirmwareException("The firmware data was invalid.");
			var b = byte.Parse(new string(bytePair), NumberStyles.HexNumber, CultureInfo.CurrentCulture);
			bytes.Add(b);
		}

		var data = bytes.ToArray();
		// Product and SubProductNumber have private setters, so they can only be set here.
		var firmware = new VCGFirmware(tag.Version, tag.Timestamp, tag.CompileTimestamp, tag.BuildType, data) {
			Product = (FirmwareProductType)tag.ProductNumber, SubProductNumber = tag.SubProductNumber
		};
		lock (Cache)
			if (!Cache.ContainsKey(firmwarePath))
				Cache.Add(firmwarePath, firmware);
		return firmware;
	}

	private static DateTime ParseBuildDate(string dateString, string timeString) {
		// The build date is expected as "month day year", such as "Mar 15 2020".
		var dateParts = MultipleSpacesRegex.Replace(dateString, " ").Split(' ');
		if (dateParts.Length != 3)
			throw new InvalidFirmwareException(Resources.VCGFirmware_ParseBuildDate_The_build_date_is_invalid_);

		var timeParts = timeString.Split(':');
		if (timeParts.Length != 3)
			throw new InvalidFirmwareException(Resources.VCGFirmware_ParseBuildDate_The_build_time_is_invalid_);

		DateTime result;
		try {
			var year = int.Parse(dateParts[2], CultureInfo.InvariantCulture);
			// The month name is parsed with en-US names so the result does not depend on the
			// current culture.
			var month = DateTime.ParseExact(dateParts[0], "MMM", new CultureInfo("en-US")).Month;
			var day = int.Parse(dateParts[1], CultureInfo.InvariantCulture);
			var hours = int.Parse(timeParts[0], CultureInfo.InvariantCulture);
			var minutes = int.Parse(timeParts[1], CultureInfo.InvariantCulture);
			var seconds = int.Parse(timeParts[2], CultureInfo.InvariantCulture);
			// An out of range part such as month 13 or hour 25 throws ArgumentOutOfRangeException,
			// which this catch does not wrap.
			result = new DateTime(year, month, day, hours, minutes, seconds);
		} catch (FormatException e) {
			throw new InvalidFirmwareException(Resources.VCGFirmware_ParseBuildDate_The_build_date_or_time_is_invalid_,
				e);
		}
		return result;
	}

	private static BuildType ParseBuildType(string buildTypeString) {
		try {
			var buildType = int.Parse(buildTypeString, CultureInfo.InvariantCulture);
			return (BuildType)Enum.ToObject(typeof(BuildType), buildType);
		} catch (FormatException e) {
			throw new InvalidFirmwareException(Resources.VCGFirmware_ParseBuildType_The_build_type_is_invalid_, e);
		}
	}

	private static DateTime ParseCompiledDate(string compiledDateString) {
		var dateParts = MultipleSpacesRegex.Replace(compiledDateString, " ").Split(' ');
		// The compiled date is expected as five parts, "weekday month day time year", such as "Sun
		// Mar 15 10:20:30 2020"; the weekday is ignored.
		if (dateParts.Length != 5)
			throw new InvalidFirmwareException(Resources.VCGFirmware_ParseCompiledDate_The_compiled_date_was_invalid_);

		var timeParts = dateParts[3].Split(':');
		if (timeParts.Length != 3)
			throw new InvalidFirmwareException(Resources.VCGFirmware_ParseCompiledDate_The_compiled_time_was_invalid_);

		DateTime result;
		try {
			var year = int.Parse(dateParts[4], CultureInfo.InvariantCulture);
			var month = DateTime.ParseExact(dateParts[1], "MMM", new CultureInfo("en-US")).Month;
			var day = int.Parse(dateParts[2], CultureInfo.InvariantCulture);
			var hours = int.Parse(timeParts[0], CultureInfo.InvariantCulture);
			var minutes = int.Parse(timeParts[1], CultureInfo.InvariantCulture);
			var seconds = int.Parse(timeParts[2], CultureInfo.InvariantCulture);
			result = new DateTime(year, month, day, hours, minutes, seconds);
		} catch (FormatException e) {
			throw new InvalidFirmwareException(Resources.VCGFirmware_ParseCompiledDate_The_compiled_date_is_invalid_, e);
		}
		return result;
	}

	private static InfoTag ParseInfoTag(string tag) {
		var match = InfoTagRegex.Match(tag);
		// A Match always reports every group of the pattern, so this count does not tell whether
		// the match succeeded; a failed match gives empty captures and Captures[0] then throws.
		if (match.Groups.Count != 10)
			return ParseLegacyInfoTag(tag);

		var compiledDate = ParseCompiledDate(match.Groups[1].Captures[0].Value.Trim());
		var version = ParseVersion(match.Groups[4].Captures[0].Value.Trim(), match.Groups[5].Captures[0].Value.Trim(),
			match.Groups[6].Captures[0].Value.Trim());
		// Unlike the other groups, these read the group value directly, which is empty rather than
		// throwing when the group did not match.
		var productNumber = ParseProductNumber(match.Groups[2].Value.Trim());
		var subProductNumber = ParseProductNumber(match.Groups[3].Value.Trim());
		var buildDate = ParseBuildDate(match.Groups[7].Captures[0].Value.Trim(), match.Groups[8].Captures[0].Value.Trim());
		var buildType = ParseBuildType(match.Groups[9].Captures[0].Value.Trim());
		return new InfoTag(buildType, productNumber, subProductNumber, buildDate, version, compiledDate);
	}

	/// <summary>
	/// The legacy info tag for backwards compatibility
	/// </summary>
	/// <param name="tag"></param>
	/// <returns></returns>
	private static InfoTag ParseLegacyInfoTag(string tag) {
		var match = LegacyInfoTagRegex.Match(tag);
		if (match.Groups.Count != 8)
			throw new InvalidFirmwareException("The info tag was invalid.");
		var compiledDate = ParseCompiledDate(match.Groups[1].Captures[0].Value.Trim());
		// The legacy tag has no patch field, so the patch number becomes 0.
		var version = ParseVersion(match.Groups[3].Captures[0].Value.Trim(), match.Groups[4].Captures[0].Value.Trim());
		var productNumber = ParseProductNumber(match.Groups[2].Value.Trim());
		// This reads group 3, the major version, so legacy tags get the major version as the sub
		// product number.
		var subProductNumber = ParseProductNumber(match.Groups[3].Value.Trim());
		var buildDate = ParseBuildDate(match.Groups[5].Captures[0].Value.Trim(), match.Groups[6].Captures[0].Value.Trim());
		var buildType = ParseBuildType(match.Groups[7].Captures[0].Value.Trim());
		return new InfoTag(buildType, productNumber, subProductNumber, buildDate, version, compiledDate);
	}

	private static int ParseProductNumber(string productNumberString) {
		try {
			return int.Parse(productNumberString, CultureInfo.InvariantCulture);
		} catch (FormatException e) {
			throw new InvalidFirmwareException(Resources.VCGFirmware_ParseProductNumber_The_product_number_is_invalid_,
				e);
		}
	}

	private static int ParseSubProductNumber(string subProductNumberString) {
		try {
			return int.Parse(subProductNumberString, CultureInfo.InvariantCulture);
		} catch (FormatException e) {
			throw new InvalidFirmwareException(
				Resources.VCGFirmware_ParseSubProductNumber_The_sub_product_number_is_invalid_, e);
		}
	}

	/// <summary>
	/// A null patch string becomes 0, so the result always has three parts.
	/// </summary>
	private static Version ParseVersion(string majorString, string minorString, string? patchString = null) {
		try {
			var major = int.Parse(majorString, CultureInfo.InvariantCulture);
			var minor = int.Parse(minorString, CultureInfo.InvariantCulture);
			// Only FormatException is turned into InvalidFirmwareException; values too large for
			// an int throw OverflowException, and negative values make the Version constructor
			// throw.
			var patch = patchString == null ? 0 : int.Parse(patchString, CultureInfo.InvariantCulture);
			return new Version(major, minor, patch);
		} catch (FormatException e) {
			throw new InvalidFirmwareException(Resources.VCGFirmware_ParseVersion_The_version_number_is_invalid_, e);
		}
	}

	/// <summary>
	/// The information stored in the info tag of a firmware file
	/// </summary>
	/// <param name="buildType">The build designation</param>
	/// <param name="productNumber">The product number</param>
	/// <param name="subProductNumber">The sub product number</param>
	/// <param name="timestamp">When the firmware was built</param>
	/// <param name="version">The firmware version</param>
	/// <param name="compileTimestamp">When the firmware was compiled</param>
	public struct InfoTag(
		BuildType buildType,
		int productNumber,
		int subProductNumber,
		DateTime timestamp,
		System.Version version,
		DateTime compileTimestamp) {
		/// <summary>
		/// In VCGMasterIf.h there is the compileTimestamp.  This timestamp is the same everytime you compile the one file - but changes if other files in the project are changed.
		/// The timestamp increments if we actually change something in the controller.
		/// </summary>
		public readonly DateTime CompileTimestamp = compileTimestamp, Timestamp = timestamp;
		/// <summary>
		/// The product and sub product numbers
		/// </summary>
		public readonly int ProductNumber = productNumber, SubProductNumber = subProductNumber;
		/// <summary>
		/// The firmware version
		/// </summary>
		public readonly System.Version Version = version;
		/// <summary>
		/// The build designation.
		/// </summary>
		public readonly BuildType BuildType = buildType;
	}
}
