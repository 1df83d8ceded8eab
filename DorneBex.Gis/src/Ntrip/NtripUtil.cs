using DorneBex.Core;
using DorneBex.Core.IO;
using System;
using System.Net.Security;
using System.Text;

namespace DorneBex.Gis.Ntrip
{
    public static class NtripUtil
    {
        /// <summary>
        /// {0} is the mount point and {1} the host; the GGA forms also put an NMEA sentence after
        /// the blank line that ends the headers.
        /// </summary>
        private const string RequestString = "GET /{0} HTTP/1.1\r\nHost: {1}\r\nUser-Agent: Ntrip DraveRen\r\nAccept: */*\r\nConnection: close\r\n\r\n";
        private const string RequestGgaString = "GET /{0} HTTP/1.1\r\nHost: {1}\r\nUser-Agent: Ntrip DraveRen\r\nConnection: close\r\nAccept: rtk/rtcm, dgps/rtcm\r\n\r\n{2}\r\n";
        private const string RequestAuthString = "GET /{0} HTTP/1.1\r\nHost: {1}\r\nUser-Agent: Ntrip DraveRen\r\nAccept: */*\r\nConnection: close\r\nAuthorization: Basic {2}\r\n\r\n";
        private const string RequestGgaAuthString = "GET /{0} HTTP/1.1\r\nHost: {1}\r\nUser-Agent: Ntrip DraveRen\r\nConnection: close\r\nAccept: rtk/rtcm, dgps/rtcm\r\nAuthorization: Basic {2}\r\n\r\n{3}\r\n";

        /// <summary>
        /// Basic credentials are encoded as ISO-8859-1, apart from the UTF-8 used for the request
        /// text.
        /// </summary>
        private static readonly Encoding AuthTokenEncoding = Encoding.GetEncoding("iso-8859-1");
        private static readonly Encoding RequestEncoding = Encoding.UTF8;

        /// <summary>
        /// Gets the NTrip Authentication type corresponding to the string passed in
        /// </summary>
        /// <param name="str">The string value that represents the NTrip authentication type</param>
        /// <returns>NTripAuthenticationType</returns>
        public static NTripAuthenticationType GetAuthenticationTypeFromString(string str)
        {
            // Case-insensitive; any other letter throws, and a null string throws before the
            // switch.
            switch (str.ToUpper())
            {
                case "N":
                    return NTripAuthenticationType.None;
                case "B":
                    return NTripAuthenticationType.Basic;
                case "D":
                    return NTripAuthenticationType.Digest;
                default:
                    throw new ArgumentException("Invalid stream authentication type.");
            }
        }

        /// <summary>
        /// Gets the NTrip Stream Carrier Info Type corresponding to the string passed in.
        /// </summary>
        /// <param name="str">The string value that represents the NTrip Stream Carrier Info Type</param>
        /// <returns>NTripStreamCarrierInfoType</returns>
        public static NTripStreamCarrierInfoType GetCarrierFromString(string str)
        {
            // int.Parse throws on text that is not a number, apart from the ArgumentException for
            // numbers outside 0 to 3.
            int value = int.Parse(str);
            if (value < 0 || value > 3)
            {
                throw new ArgumentException("Invalid stream carrier info descriptor.");
            }

            return (NTripStreamCarrierInfoType)value;
        }

        /// <summary>
        /// Gets a boolean value indicate if a fee is required.
        /// </summary>
        /// <param name="str">The string value that indicates whether or not</param>
        /// <returns>bool</returns>
        public static bool GetFeeRequiredFromString(string str)
        {
            switch (str.ToUpper())
            {
                case "Y":
                    return true;
                case "N":
                    return false;
                default:
                    throw new ArgumentException("Invalid fee required field.");
            }
        }

        /// <summary>
        /// Gets a boolean value indicate if NMEA support is required based on the string passed in.
        /// </summary>
        /// <param name="str">The string value that indicates whether or not</param>
        /// <returns>bool</returns>
        public static bool GetNmeaRequiredFromString(string str)
        {
            // Only 0 or 1 is accepted; 1 means NMEA is required.
            int value = int.Parse(str);
            if (value < 0 || value > 1)
            {
                throw new ArgumentException("Invalid stream authentication type.");
            }

            return value == 1;
        }

        /// <summary>
        /// Gets a boolean value indicate if NMEA support is supported based on the string passed in.
        /// </summary>
        /// <param name="str">The string value that indicates whether or not</param>
        /// <returns>bool</returns>
        public static bool GetNmeaSupportFromString(string str)
        {
            switch (int.Parse(str))
            {
                case 0:
                    return false;
                case 1:
                    return true;
                default:
                    throw new ArgumentException("Invalid NMEA support value."); 
            }
        }

        /// <summary>
        /// Gets the NTrip Stream Solution Type corresponding to the string passed in.
        /// </summary>
        /// <param name="str">The string value that represents the NTrip Stream Solution Type</param>
        /// <returns>NTripStreamSolution</returns>
        public static NTripStreamSolution GetSolutionFromString(string str)
        {
            // 0 maps to a single base and 1 to a network solution; any other value throws.
            int value = int.Parse(str);
            if (value < 0 || value > 1)
            {
                throw new ArgumentException("Invalid stream authentication type.");
            }

            return value == 0 ? NTripStreamSolution.SingleBase : NTripStreamSolution.Network;
        }

        /// <summary>
        /// Decodes <paramref name="count"/> bytes from <paramref name="offset"/> (the rest of the
        /// buffer when count is negative) as ASCII text.
        /// </summary>
        public static string ExtractString(byte[] buffer, int offset = 0, int count = -1)
        {
            return Encoding.ASCII.GetString(buffer, offset, count < 0 ? buffer.Length - offset : count);
        }

        /// <summary>
        /// True for a caster's success reply: "ICY 200 OK" (NTRIP 1) or an HTTP 200 status line
        /// (NTRIP 2).
        /// </summary>
        public static bool HasValidResponse(string response)
        {
            return response.StartsWith(ICYResponses.Response200, StringComparison.Ordinal)
                   || response.StartsWith("HTTP/1.1 200", StringComparison.Ordinal)
                   || response.StartsWith("HTTP/1.0 200", StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Status lines of NTRIP 1 casters.
    /// </summary>
    public static class ICYResponses
    {
        public const string Response200 = "ICY 200 OK";
    }
}
