/*
 * Parses one semicolon-separated "CAS" line of an NTRIP source table into a descriptor. Fields 1
 * to 8 are required: host, port, identifier, operator, NMEA flag, country, latitude and longitude.
 * Fields 9 to 11 are optional fallback host, fallback port and misc, and blank ones get null or 0.
 */
using System;
using System.Globalization;

namespace DorneBex.Gis.Ntrip
{
    public class NtripCasterDescriptor
    {
        public string Country { get; set; }
        public string FallbackHost { get; set; }
        public int FallbackPort { get; set; }
        public string Host { get; set; }
        public string Identifier { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Misc { get; set; }
        public bool NmeaSupport { get; set; }
        public string Operator { get; set; }
        public int Port { get; set; }

        /// <summary>
        /// The prefix check ignores case, so "cas" is accepted. Fewer than nine parts throws
        /// IndexOutOfRangeException. Ports parse with the current culture, but coordinates use the
        /// invariant culture, so "48.1" reads the same everywhere. Example:
        /// "CAS;h;2101;id;op;1;X;48.1;11.5" gives FallbackHost null, FallbackPort 0 and Misc null.
        /// </summary>
        public static NtripCasterDescriptor FromString(string descriptor)
        {
            string[] parts = descriptor.Split(';');
            if (parts[0].ToUpper() != "CAS")
            {
                throw new ArgumentException("Input string is not a valid NTRIP caster descriptor.");
            }

            NtripCasterDescriptor caster = new NtripCasterDescriptor()
            {
                Host = parts[1],
                Port = int.Parse(parts[2]),
                Identifier = parts[3],
                Operator = parts[4],
                NmeaSupport = NtripUtil.GetNmeaSupportFromString(parts[5]),
                Country = parts[6],
                Latitude = double.Parse(parts[7], CultureInfo.InvariantCulture),
                Longitude = double.Parse(parts[8], CultureInfo.InvariantCulture),
                FallbackHost = HasStringContent(parts, 9) ? parts[9] : null,
                FallbackPort = HasStringContent(parts, 10) ? int.Parse(parts[10]) : 0,
                Misc = HasStringContent(parts, 11) ? parts[parts.Length - 1] : null
            };

            return caster;
        }

        /// <summary>
        /// Returns false both when the index is past the end and when the field holds only
        /// whitespace.
        /// </summary>
        private static bool HasStringContent(string[] parts, int location)
        {
            return parts.Length > location && !string.IsNullOrWhiteSpace(parts[location]);
        }
    }
}
