using System.Globalization;
using System.Text;

namespace DorneBex.Gis.Nmea;

/// <summary>
/// Builds arrays of valid NMEA 0183 sentences for simulating GNSS fix data.
/// </summary>
internal static class NmeaSentenceBuilder
{
    // Fake visible satellites (id, elevation, azimuth, SNR) used to fill the GSA and GSV sentences.
    private static readonly (int id, int elevation, int azimuth, int snr)[] SatelliteSlots =
    {
        (1,  70,  30, 45), (2,  55, 120, 42), (3,  40, 210, 38),
        (4,  35, 290, 36), (5,  25,  60, 33), (6,  20, 150, 30),
        (7,  15, 240, 28), (8,  10, 330, 25), (9,   5,  90, 22)
    };

    /// <summary>
    /// Builds a set of NMEA sentences representing a complete position fix:
    /// GGA, RMC, GSA, and one or more GSV sentences.
    /// </summary>
    /// <param name="latitude">Latitude in decimal degrees (negative = South).</param>
    /// <param name="longitude">Longitude in decimal degrees (negative = West).</param>
    /// <param name="altitudeMeters">Altitude above MSL in meters.</param>
    /// <param name="utcTime">Fix time in UTC.</param>
    /// <param name="satellites">Number of satellites used in fix (default 9).</param>
    /// <param name="hdop">Horizontal dilution of precision (default 1.01).</param>
    public static string[] BuildPositionUpdate(
        double latitude,
        double longitude,
        double altitudeMeters,
        DateTime utcTime,
        int satellites = 9,
        double hdop = 1.01)
    {
        // The count is limited to 1 through 9, the number of satellite slots, so GSA and GSV never
        // index past the table.
        if (satellites < 1) satellites = 1;
        else if (satellites > SatelliteSlots.Length) satellites = SatelliteSlots.Length;

        // PDOP and VDOP are fixed multiples of HDOP; for example, hdop 1.01 gives PDOP 1.6867 and
        // VDOP 1.3433, shown as 1.7 and 1.3.
        var pdop = hdop * 1.67;
        var vdop = hdop * 1.33;

        var sentences = new List<string>();
        sentences.Add(BuildGga(latitude, longitude, altitudeMeters, utcTime, satellites, hdop));
        sentences.Add(BuildRmc(latitude, longitude, utcTime));
        sentences.Add(BuildGsa(satellites, pdop, hdop, vdop));
        sentences.AddRange(BuildGsv(satellites));
        return sentences.ToArray();
    }

    // ---------------------------------------------------------------------------
    // Sentence builders
    // ---------------------------------------------------------------------------

    private static string BuildGga(double lat, double lon, double alt, DateTime time, int satellites, double hdop)
    {
        // Fix quality is 1 and the geoid separation is a fixed 0.5 M. The altitude is written with
        // one decimal place.
        var body = string.Format(CultureInfo.InvariantCulture,
            "GPGGA,{0},{1},{2},1,{3:D2},{4:F1},{5:F1},M,0.5,M,,",
            FormatTime(time), FormatLatitude(lat), FormatLongitude(lon),
            satellites, hdop, alt);
        return AppendChecksum("$" + body);
    }

    private static string BuildRmc(double lat, double lon, DateTime time)
    {
        // Speed and course are both 0.0, and the status is A (valid).
        var body = string.Format(CultureInfo.InvariantCulture,
            "GPRMC,{0},A,{1},{2},0.0,0.0,{3},,,A",
            FormatTime(time), FormatLatitude(lat), FormatLongitude(lon),
            FormatDate(time));
        return AppendChecksum("$" + body);
    }

    private static string BuildGsa(int satellites, double pdop, double hdop, double vdop)
    {
        // 3D fix ($GPGSA field[2]=3); up to 12 PRN slots, remainder left empty
        var sb = new StringBuilder("$GPGSA,A,3");
        // There are always 12 PRN fields; unused ones are left empty so the field count stays
        // fixed.
        for (var i = 0; i < 12; i++)
        {
            sb.Append(',');
            if (i < satellites)
                sb.Append(SatelliteSlots[i].id.ToString(CultureInfo.InvariantCulture));
        }
        sb.AppendFormat(CultureInfo.InvariantCulture, ",{0:F1},{1:F1},{2:F1}", pdop, hdop, vdop);
        return AppendChecksum(sb.ToString());
    }

    private static IEnumerable<string> BuildGsv(int satellites)
    {
        // This rounds up to 4 satellites per sentence; for example, 9 satellites give 3 sentences
        // holding 4, 4 and 1.
        var totalSentences = (satellites + 3) / 4;
        for (var sentNum = 1; sentNum <= totalSentences; sentNum++)
        {
            var sb = new StringBuilder();
            sb.AppendFormat(CultureInfo.InvariantCulture, "$GPGSV,{0},{1},{2}", totalSentences, sentNum, satellites);
            var start = (sentNum - 1) * 4;
            var end = Math.Min(start + 4, satellites);
            for (var i = start; i < end; i++)
            {
                var (id, elevation, azimuth, snr) = SatelliteSlots[i];
                sb.AppendFormat(CultureInfo.InvariantCulture, ",{0:D2},{1:D2},{2:D3},{3:D2}", id, elevation, azimuth, snr);
            }
            yield return AppendChecksum(sb.ToString());
        }
    }

    /// <summary>Appends the standard NMEA checksum (*XX) to a sentence that starts with '$'.</summary>
    private static string AppendChecksum(string sentence)
    {
        // The string passed in includes the '$'; the checksum is written as two uppercase hex
        // digits.
        return string.Format(CultureInfo.InvariantCulture, "{0}*{1:X2}", sentence, NmeaString.CalculateChecksum(sentence));
    }

    private static string FormatTime(DateTime utc)
    {
        // Hundredths of a second come out in two digits; for example, 12:34:56.789 becomes
        // 123456.78.
        return utc.ToString("HHmmss.ff", CultureInfo.InvariantCulture);
    }

    private static string FormatDate(DateTime utc)
    {
        return utc.ToString("ddMMyy", CultureInfo.InvariantCulture);
    }

    /// <summary>Formats latitude as DDMM.MMMMMMM,N/S</summary>
    private static string FormatLatitude(double lat)
    {
        var hemisphere = lat >= 0 ? 'N' : 'S';
        var abs = Math.Abs(lat);
        var degrees = (int)abs;
        // The fractional degrees become minutes; for example, 52.5 gives 5230.0000000,N.
        var minutes = (abs - degrees) * 60.0;
        return string.Format(CultureInfo.InvariantCulture, "{0:D2}{1:00.0000000},{2}", degrees, minutes, hemisphere);
    }

    /// <summary>Formats longitude as DDDMM.MMMMMMM,E/W</summary>
    private static string FormatLongitude(double lon)
    {
        var hemisphere = lon >= 0 ? 'E' : 'W';
        var abs = Math.Abs(lon);
        var degrees = (int)abs;
        var minutes = (abs - degrees) * 60.0;
        // Longitude degrees are padded to three digits; for example, -4.25 gives 00415.0000000,W.
        return string.Format(CultureInfo.InvariantCulture, "{0:D3}{1:00.0000000},{2}", degrees, minutes, hemisphere);
    }
}
