/*
 * Maps each SBAS network to the satellite PRNs it broadcasts on, through a fixed set of shared
 * instances.
 */
namespace DorneBex.Gis.Devices;

/// <summary>
/// The satellite PRNs each SBAS network broadcasts on.
/// </summary>
public sealed class SbasCluster
{
    public static readonly SbasCluster Egnos = new(SBAS.EGNOS, 120, 124, 126);
    public static readonly SbasCluster Gagan = new(SBAS.GAGAN, 127);
    public static readonly SbasCluster Msas = new(SBAS.MSAS, 129, 137);
    public static readonly SbasCluster Sdcm = new(SBAS.SDCM, 125, 140, 141);
    public static readonly SbasCluster Span = new(SBAS.SouthPAN, 122);
    public static readonly SbasCluster Waas = new(SBAS.WAAS, 133, 135, 138);

    /// <summary>
    /// The list of all six clusters, for lookups such as finding which network a tracked PRN
    /// belongs to.
    /// </summary>
    public static readonly IReadOnlyList<SbasCluster> SbasClusters = [Egnos, Gagan, Msas, Sdcm, Span, Waas];

    /// <summary>
    /// The constructor is private, so the six static clusters are the only instances.
    /// </summary>
    private SbasCluster(SBAS sbasCode, params int[] prnCodes)
    {
        SbasCode = sbasCode;
        PrnCodes = prnCodes;
    }

    public SBAS SbasCode { get; }

    public IReadOnlyList<int> PrnCodes { get; }
}
