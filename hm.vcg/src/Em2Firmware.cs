/*
 * Loads EM2 firmware images made of a 120-byte ASCII header followed by payload data, and exposes
 * the payload as 500-byte frames. The header is matched first against a short "EM2 Firmware V
 * x.y.z day month year" line and then against an INFOTAG line with separate date and time;
 * ParseVersion and ParseBuildDate turn the captures into a Version and a DateTime. FromFile reads
 * the header and then the remaining bytes, while ExtractVersion reads the header only. Parse
 * failures surface as InvalidFirmwareException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG.Properties;

namespace ELBELIA.Devices.VCG
{
    public class Em2Firmware : IFirmware
    {
        /// <summary>
        /// 0x1f4 is 500 bytes per frame.
        /// </summary>
        private const int FrameSize = 0x1f4;

        protected const int HeaderSize = 120; //120bytes

        /// <summary>
        /// Captures: group 1 version, group 2 build date, group 3 build time.
        /// </summary>
        private static readonly Regex InfoTagRegex = new Regex(":INFOTAG:\\s+M2_VERSION:(.*)BDATE:(.*)BTIME:(.*)", RegexOptions.Compiled);

        /// <summary>
        /// Captures: group 1 version (the dots are unescaped, so any character matches there),
        /// group 2 a date of the form day, word, number; this format has no time.
        /// </summary>
        private static readonly Regex SimpleInfoTagRegex = new Regex(@"/\s+EM2\sFirmware\sV\s(\d+.\d+.\d+)\s+(\d+\s\w+\s\d+)", RegexOptions.Compiled);

        private static readonly Regex MultipleSpacesRegex = new Regex("[ ]{2,}", RegexOptions.Compiled);

        /// <summary>
        /// Tells a month name from a day number so dates may be either "Mar 5 2021" or "5 Mar
        /// 2021".
        /// </summary>
        private static readonly Regex IsTextRegex = new Regex("^[a-zA-Z]+$", RegexOptions.Compiled);

        public Em2Firmware(byte[] firmwareData, Version version, DateTime buildDate)
        {
            Data = firmwareData;
            Version = version;
            BuildDate = buildDate;
        }

        public DateTime BuildDate { get; }

        public byte[] Data { get; }

        public Version Version { get; }

        /// <summary>
        /// Builds a new queue on each call; the last frame holds the remainder, e.g. 1200 bytes
        /// give frames of 500, 500 and 200, and empty data gives an empty queue.
        /// </summary>
        public Queue<byte[]> GetFrames()
        {
            Queue<byte[]> frames = new Queue<byte[]>();
            int currentFrameSize = FrameSize;
            int bytesRead = 0;
            while (bytesRead < Data.Length)
            {
                int bytesRemaining = Data.Length - bytesRead;
                if (bytesRemaining < currentFrameSize)
                {
                    currentFrameSize = bytesRemaining;
                }

                frames.Enqueue(Data.SubArray(bytesRead, currentFrameSize));
                bytesRead += currentFrameSize;
            }

            return frames;
        }
        public static FirmwareVersion ExtractVersion(string firmwarePath)
        {
            if (string.IsNullOrEmpty(firmwarePath))
            {
                throw new ArgumentNullException(nameof(firmwarePath));
            }

            if (!File.Exists(firmwarePath))
            {
                throw new FileNotFoundException(Resources.The_firmware_file_does_not_exist_, firmwarePath);
            }

            using (var stream = new FileStream(firmwarePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var reader = new BinaryReader(stream))
                {
                    // Only the 120 header bytes are read; the payload is not loaded.
                    return GetFirmwareVersionFromHeader(reader);
                }
            }
        }


        public static Em2Firmware FromFile(string firmwarePath)
        {
            if (string.IsNullOrEmpty(firmwarePath))
            {
                throw new ArgumentNullException(nameof(firmwarePath));
            }

            if (!File.Exists(firmwarePath))
            {
                throw new FileNotFoundException(Resources.The_firmware_file_does_not_exist_, firmwarePath);
            }

            using (var stream = new FileStream(firmwarePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var reader = new BinaryReader(stream))
                {
                    var version = GetFirmwareVersionFromHeader(reader);
                    // The reader is already positioned after the header, so this reads everything
                    // from byte 120 to the end of the file.
                    var firmwareData = reader.ReadBytes((int)(reader.BaseStream.Length - HeaderSize));

                    return new Em2Firmware(firmwareData, version.Version, version.BuildDateTime.GetValueOrDefault());
                }
            }
        }

        protected static DateTime ParseBuildDate(string dateString, string timeString)
        {
            // Runs of spaces collapse to one so a padded date like "Mar  5 2021" still splits into
            // exactly three parts.
            string[] dateComponents = MultipleSpacesRegex.Replace(dateString, " ").Split(' ');
            if (dateComponents.Length != 3)
            {
                throw new InvalidFirmwareException("The build date is invalid.");
            }

            string[] timeComponents = timeString.Split(':');
            int year;
            int month;
            int day;
            int hour;
            int minutes;
            int seconds;

            DateTime dt;
            try
            {
                // The year is always the third part; the month is parsed with en-US "MMM", so
                // names like "Mar" are expected.
                year = int.Parse(dateComponents[2]);
                if (IsTextRegex.IsMatch(dateComponents[0]))
                {
                    //its a date time string M/d
                    dt = DateTime.ParseExact(dateComponents[0], "MMM", new CultureInfo("en-US"));
                    month = dt.Month;
                    day = int.Parse(dateComponents[1]);
                }
                else
                {
                    dt = DateTime.ParseExact(dateComponents[1], "MMM", new CultureInfo("en-US"));
                    month = dt.Month;
                    day = int.Parse(dateComponents[0]);
                }
                hour = 0;
                minutes = 0;
                seconds = 0;
                // A time other than three colon-separated parts, including the empty string passed
                // for the short header, leaves the time at midnight; "14:02:33" gives 14, 2, 33.
                if (timeComponents.Length == 3)
                {
                    hour = int.Parse(timeComponents[0]);
                    minutes = int.Parse(timeComponents[1]);
                    seconds = int.Parse(timeComponents[2]);
                }

                // Only FormatException is wrapped; an impossible date such as 31 Feb makes the
                // DateTime constructor throw ArgumentOutOfRangeException instead.
                dt = new DateTime(year, month, day, hour, minutes, seconds);
            }
            catch (FormatException e)
            {
                throw new InvalidFirmwareException("The build date or time is invalid.", e);
            }

            return dt;
        }

        protected static Version ParseVersion(string versionString)
        {
            try
            {
                string[] versionComponent = versionString.Split('.');
                if (versionComponent.Length != 3)
                {
                    throw new InvalidFirmwareException("The version number is invalid.");
                }

                var major = int.Parse(versionComponent[0]);
                var minor = int.Parse(versionComponent[1]);
                var build = int.Parse(versionComponent[2]);
                return new Version(major, minor, build);
            }
            catch (FormatException e)
            {
                throw new InvalidFirmwareException("The version number is invalid.", e);
            }
        }

        private static FirmwareVersion GetFirmwareVersionFromHeader(BinaryReader reader)
        {
            // Leaves the reader positioned at byte 120, which FromFile relies on for reading the
            // payload.
            var bytes = reader.ReadBytes(HeaderSize);

            var str = Encoding.ASCII.GetString(bytes);

            // Trailing NUL padding and whitespace are removed before matching.
            str = str.TrimEnd('\0').Trim();

            var match = SimpleInfoTagRegex.Match(str);

            // Stays empty for the short header format, so its build time becomes midnight.
            var altTime = string.Empty;

            if (!match.Success)
            {
                match = InfoTagRegex.Match(str);
                if (!match.Success)
                {
                    throw new InvalidFirmwareException(Resources.The_info_tag_was_invalid_);
                }
                altTime = match.Groups[3].Captures[0].Value.Trim();
            }

            var firmwareVersion = ParseVersion(match.Groups[1].Captures[0].Value.Trim());
            var buildDateTime = ParseBuildDate(match.Groups[2].Captures[0].Value.Trim(), altTime);

            return new FirmwareVersion(firmwareVersion, buildDateTime, FirmwareReleaseType.Release);
        }
    }
}
