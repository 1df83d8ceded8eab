using System;
using System.Text;
using DorneBex.Gis.Nmea;

namespace DorneBex.Gis.Positioning;

/*	Contains the informaiton for a satellite in the sky
	What information can be found about that satellite
 */

public sealed class Satellite
{
    public Satellite(int id, int elevation, int azimuth, int snr, string talker)
    {
        Id = id;
        Elevation = elevation;
        Azimuth = azimuth;
        SignalToNoiseRatio = snr;
        Talker = talker;

        // Initialize Gsid from Talker value before NMEA's $--GSV messages can parsed
        ApplyGnssSystemIdFromTalker();
    }

    public int Azimuth { get; }

    public int Elevation { get; }

    /// <summary>
    /// Valid values for this property are nullable 'GnssSystemId' enum or null.
    /// If null this satellite's Gsid is undetermined.
    /// </summary>
    public GnssSystemId? Gsid { get; set; }

    public int Id { get; }

    public int? SignalId { get; set; }

    public int SignalToNoiseRatio { get; }

    public string Talker { get; }

    public bool? UsedInFix { get; set; }

    /// <summary>
    /// Talkers not listed, such as "GN", leave Gsid as it was, so it stays null at construction.
    /// </summary>
    private void ApplyGnssSystemIdFromTalker()
    {
        // Initialize Gsid from Talker value before NMEA's $--GSV messages can parsed
        Gsid = Talker switch
        {
            "GP" => GnssSystemId.GPS,
            "GL" => GnssSystemId.GLONASS,
            "GB" => GnssSystemId.BEIDOU,
            "GA" => GnssSystemId.GALILEO,
            "GQ" => GnssSystemId.QZSS,
            _ => Gsid,
        };
    }

    /// <summary>
    /// The object type must be exactly Satellite; any other type is never equal.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        return obj is Satellite sat && Equals(sat);
    }

    /// <summary>
    /// Only Id is hashed, because equality can ignore Talker; equal satellites must give equal
    /// hashes.
    /// </summary>
    public override int GetHashCode()
    {
        return Id;
    }

    public int GetPlotXOffset(double radiusMultiplier)
    {
        // Radius grows as the satellite sinks: 90 degrees elevation plots at the centre, 0 at 90
        // times the multiplier.
        double radius = (90 - Elevation) * radiusMultiplier;

        // Azimuth is measured clockwise from north, so sine gives the east offset. With elevation
        // 30, multiplier 2 and azimuth 90, this is 120.
        return (int)(radius * Math.Sin(Azimuth * (Math.PI / 180.0f)));
    }

    public int GetPlotYOffset(double radiusMultiplier)
    {
        double radius = (90 - Elevation) * radiusMultiplier;
        // Cosine gives the north component; the cast truncates toward zero.
        var yOffset = (int)(radius * Math.Cos(Azimuth * (Math.PI / 180.0f)));

        // Invert - because Y is positive going down the window (not a cartesian graph)
        yOffset = -yOffset;
        return yOffset;
    }

    public override string ToString()
    {
        var builder = new StringBuilder();

        builder.Append("ID: " + Id.ToString()).Append(System.Environment.NewLine);
        builder.Append("Talker: " + Talker).Append(System.Environment.NewLine);
        builder.Append(" Elevation: " + Elevation.ToString()).Append(System.Environment.NewLine);
        builder.Append(" Azimuth: " + Azimuth.ToString()).Append(System.Environment.NewLine);
        builder.Append(" SNR: " + SignalToNoiseRatio.ToString()).Append(System.Environment.NewLine);
        builder.Append(" Is In Use: " + UsedInFix.ToString()).Append(System.Environment.NewLine);

        return builder.ToString();
    }

    private bool Equals(Satellite other)
    {
        // A "GN" talker, or a null on either side, matches any talker, so only the Id then decides
        // equality.
        if (Talker != null && other.Talker != null && Talker != other.Talker && Talker != "GN" && other.Talker != "GN")
        {
            return false;
        }

        return Id == other.Id;
    }
}
