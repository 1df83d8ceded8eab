/*
 * Parses one semicolon-separated NET line of an NTRIP source table into a network record.
 * FromString requires the first field to be NET in any letter case and reads the other fields by
 * position. A line with fewer than eight fields throws IndexOutOfRangeException, which
 * NtripSourceTable.FromString catches and logs.
 */
using System;
using DorneBex.Gis.Properties;

namespace DorneBex.Gis.Ntrip;

public class NtripNetworkDescriptor
{
    public static NtripNetworkDescriptor FromString(string descriptor)
    {
        var tokens = descriptor.Split(';');
        if (tokens[0].ToUpper() != "NET")
        {
            throw new ArgumentException(Resources.NtripCasterInvalid);
        }

        // Misc is filled from the last field only when there are more than eight fields. With ten
        // fields the ninth is dropped, and with exactly eight Misc stays null.
        var result = new NtripNetworkDescriptor
        {
            Identifier = tokens[1],
            Operator = tokens[2],
            Authentication = NtripUtil.GetAuthenticationTypeFromString(tokens[3]),
            Fee = NtripUtil.GetFeeRequiredFromString(tokens[4]),
            WebNet = tokens[5],
            WebStr = tokens[6],
            WebReg = tokens[7],
            Misc = tokens.Length > 8 ? tokens[^1] : null
        };
        return result;
    }

    public NTripAuthenticationType Authentication { get; set; }
    public bool Fee { get; set; }
    public string Identifier { get; set; }
    public string Misc { get; set; }
    public string Operator { get; set; }
    public string WebNet { get; set; }
    public string WebReg { get; set; }
    public string WebStr { get; set; }
}
