/*
 * Parses one STR line of an NTRIP source table into string fields, splitting on semicolons and
 * taking the fields by position. A field past the end of the line becomes null. When the field at
 * index 9 is not a number, every field from latitude on is read one position further along.
 */
using System;
using System.Globalization;

namespace DorneBex.Gis.Ntrip;

public class NtripStreamDescriptor
{
    public string? Authentication { get; set; }
    public string? Bitrate { get; set; }
    public string? Carrier { get; set; }
    public string? CompressionAlgorithm { get; set; }
    public string? Country { get; set; }
    public string? Fee { get; set; }
    public string? Format { get; set; }
    public string? FormatDetails { get; set; }
    public string? Generator { get; set; }
    public string? Identifier { get; set; }
    public string? Latitude { get; set; }
    public string? Longitude { get; set; }
    public string? Misc { get; set; }
    public string? MountPoint { get; set; }
    public string? NavSystem { get; set; }
    public string? Network { get; set; }
    public bool NmeaRequired { get; set; }
    public string? Solution { get; set; }

    public static NtripStreamDescriptor FromString(string descriptor)
    {
        var parts = descriptor.Split(';');

        // Only the record type is checked, ignoring case; for example "str;..." passes and
        // "CAS;..." throws.
        if (parts[0].ToUpper() != "STR")
        {
            throw new ArgumentException("Input string is not a valid NTRIP stream descriptor.");
        }

        try
        {
            var descriptorObj = new NtripStreamDescriptor();
            descriptorObj.MountPoint = TryGetPart(parts, 1);
            descriptorObj.Identifier = TryGetPart(parts, 2);
            descriptorObj.Format = TryGetPart(parts, 3);
            descriptorObj.FormatDetails = TryGetPart(parts, 4);
            descriptorObj.Carrier = TryGetPart(parts, 5);
            descriptorObj.NavSystem = TryGetPart(parts, 6);
            descriptorObj.Network = TryGetPart(parts, 7);
            descriptorObj.Country = TryGetPart(parts, 8);

            // Index 9 normally holds latitude. If it does not parse as a number, for example
            // because an extra field sits there, the modifier is 1 and latitude onward come from
            // index 10. A missing index 9 also gives 1.
            var geoIndexModifier = decimal.TryParse(TryGetPart(parts, 9), NumberStyles.Number, CultureInfo.InvariantCulture, out _) ? 0 : 1;

            descriptorObj.Latitude = TryGetPart(parts, 9 + geoIndexModifier);
            descriptorObj.Longitude = TryGetPart(parts, 10 + geoIndexModifier);
            // A missing field is read as "0" before the conversion.
            descriptorObj.NmeaRequired = NtripUtil.GetNmeaRequiredFromString(TryGetPart(parts, 11 + geoIndexModifier) ?? "0");
            descriptorObj.Solution = TryGetPart(parts, 12 + geoIndexModifier);
            descriptorObj.Generator = TryGetPart(parts, 13 + geoIndexModifier);
            descriptorObj.CompressionAlgorithm = TryGetPart(parts, 14 + geoIndexModifier);
            descriptorObj.Authentication = TryGetPart(parts, 15 + geoIndexModifier);
            descriptorObj.Fee = TryGetPart(parts, 16 + geoIndexModifier);
            descriptorObj.Bitrate = TryGetPart(parts, 17 + geoIndexModifier);
            // Misc is the last field whenever any field follows bitrate; with modifier 0 and 20
            // parts, index 19 is used and index 18 is skipped.
            descriptorObj.Misc = parts.Length > (18 + geoIndexModifier) ? TryGetPart(parts, parts.Length - 1) : null;

            return descriptorObj;
        }
        catch (Exception ex)
        {
            // Any failure is rewrapped as the same ArgumentException that a wrong record type
            // raises.
            throw new ArgumentException("Input string is not a valid NTRIP stream descriptor.", ex);
        }
    }

    /// <summary>
    /// Returns null instead of throwing for an index past the end.
    /// </summary>
    private static string? TryGetPart(string[] parts, int index)
    {
        if (index >= parts.Length)
        {
            return null;
        }

        return parts[index];
    }
}
