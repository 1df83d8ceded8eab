/*
 * Immutable set of identifier labels: a range and row display name, a plot id display name, and a
 * name plus display name for each of three identifiers. The constructor stores every value as
 * given and checks none of them for null or empty.
 */
namespace ELBELIA.Devices;

public class IdentifierConfiguration
{
    public IdentifierConfiguration(string rangeRowDisplayName, string stdPlotIdDisplayName, string id1Name, string id1DisplayName,
        string id2Name, string id2DisplayName, string id3Name, string id3DisplayName)
    {
        RangeRowDisplayName = rangeRowDisplayName;
        StdPlotIdDisplayName = stdPlotIdDisplayName;
        Id1Name = id1Name;
        Id1DisplayName = id1DisplayName;
        Id2Name = id2Name;
        Id2DisplayName = id2DisplayName;
        Id3Name = id3Name;
        Id3DisplayName = id3DisplayName;
    }

    public string Id1DisplayName { get; }

    public string Id1Name { get; }

    public string Id2DisplayName { get; }

    public string Id2Name { get; }

    public string Id3DisplayName { get; }

    public string Id3Name { get; }

    public string RangeRowDisplayName { get; }

    public string StdPlotIdDisplayName { get; }
}
