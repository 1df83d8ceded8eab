/*
 * Maps a receiver's SBAS settings to pick-list and checkbox parameters for display and back.
 * SbasConfiguration reads one PRN scan-mask key and shows it as a single SBAS system choice, or
 * Auto when the mask is zero or matches no single system. On save it rebuilds the mask from the
 * chosen system's PRN list. SbasPrnScanMaskExtensions converts between mask flags and PRN numbers
 * 120 to 158 through two lookup tables. SbasSettingsConfiguration reads and writes three boolean
 * keys in one get or set command each, one checkbox parameter per key.
 */
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Devices.Ublox.ConfigurationInterface;
using DorneBex.Gis.Devices.Hemisphere;
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DorneBex.Gis.Devices.Ublox;

/// <summary>
/// One pick-list parameter, shown as an SBAS system and stored on the receiver as a bit mask of
/// PRNs.
/// </summary>
public class SbasConfiguration : ReceiverConfiguration
{
    private readonly ILogger<SbasConfiguration> _logger;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Both Refresh and Save use this one key, read as a 64-bit unsigned mask.
    /// </summary>
    public static readonly ConfigurationKey ConfigurationKey = ConfigurationKey.SbasPrnScanMask;

    public SbasConfiguration(ILoggerFactory loggerFactory)
        : base(5)
    {
        _loggerFactory = loggerFactory;
        _logger = _loggerFactory.CreateLogger<SbasConfiguration>();
        DisplayName = Resources.SBAS;
        Description = Resources.SBASDescription;

        // The parameter is created with this configuration as its parent and then registered in
        // Parameters, so it is part of the parameter list this configuration exposes.
        Parameter = new SbasParameter(this);
        Parameters.Add(Parameter);
    }

    public SbasParameter Parameter { get; }

    /// <summary>
    /// Selects the cluster whose PRNs are fully enabled in the receiver's mask, and falls back to
    /// Auto for a zero mask or an ambiguous one.
    /// </summary>
    public override async Task Refresh(IGnssReceiver receiver)
    {
        var cmd = new ConfigurationValueGetCommand(_loggerFactory.CreateLogger<ConfigurationValueGetCommand>(), [ConfigurationKey]) { FailSilently = true };
        await receiver.SendCommandWithRetry(cmd).ConfigureAwait(false);

        // The command is sent with FailSilently set, so this value comes from whatever the reply
        // produced; a zero here covers both a stored zero mask and any case where GetUInt64
        // returns zero.
        var mask = cmd.GetUInt64(ConfigurationKey);

        // A zero mask is what Save writes for Auto, so it is read back as Auto.
        if (mask == 0)
        {
            Parameter.Select(SBAS.Auto);
            return;
        }

        var prns = ((SbasPrnScanMask)mask).GetPrns();

        // A cluster counts only if every one of its PRNs is set; extra bits in the mask do not
        // exclude it. For a mask with bits 120, 123 and 126, a cluster listing 120 and 123
        // matches, while one listing 120 and 127 does not.
        var clustersWithEnabledPrns = SbasCluster.SbasClusters.Where(cluster =>
            cluster.PrnCodes.All(prn => prns.Contains(prn))
        ).ToList();

        // Exactly one match gives an unambiguous choice. Zero matches, or a mask that covers two
        // whole clusters, shows Auto instead.
        if (clustersWithEnabledPrns.Count == 1)
        {
            Parameter.Select(clustersWithEnabledPrns[0].SbasCode);
        }
        else
        {
            Parameter.Select(SBAS.Auto);
        }
    }

    /// <summary>
    /// Writes the selection back as a mask. This is the reverse of Refresh, so saving a cluster and
    /// refreshing selects that cluster again, unless another cluster's PRNs are all contained in
    /// the same mask.
    /// </summary>
    public override async Task Save(IGnssReceiver receiver)
    {
        if (Parameter.SelectedItem is null)
        {
            _logger.LogWarning("No option selected to save");
            return;
        }

        var data = new ConfigurationData();
        // The selected item's Item holds the SBAS enum value that the pick list was built from.
        var sbasCluster = (SBAS)Parameter.SelectedItem.Item;
        if (sbasCluster == SBAS.Auto)
        {
            // Zero is the value Refresh maps to Auto.
            data.AddData(ConfigurationKey, 0);
        }
        else
        {
            // First throws if SbasClusters has no entry for the chosen code. Every selectable
            // value other than Auto therefore needs a cluster; None never reaches this line
            // because IsEligible excludes it.
            var cluster = SbasCluster.SbasClusters.First(cluster => cluster.SbasCode == sbasCluster);
            // For U-Blox Protocol 27+ devices
            data.AddData(ConfigurationKey, (ulong)SbasPrnScanMaskExtensions.GetPrnScanMask(cluster.PrnCodes));
        }

        // The All layer flag applies the values through a single set command; this method does not
        // inspect the command's outcome.
        var command = new ConfigurationValueSetCommand(_loggerFactory.CreateLogger<ConfigurationValueSetCommand>(), data, ConfigurationValueSetLayerFlags.All) { FailSilently = true };
        await receiver.SendCommandWithRetry(command).ConfigureAwait(false);
    }
}

/// <summary>
/// Pick list over the SBAS enum. Each system's description lists its PRN codes.
/// </summary>
public class SbasParameter(ReceiverConfiguration parent) : EnumPickListConfigurationParameter<SBAS>(parent)
{
    protected override string GetDescription(SBAS value)
    {
        // PRNs are joined with the current UI culture's list separator. For PRNs 120 and 123 and a
        // separator of ";", the text inserted into the format string is "120;123". An enum value
        // not named here throws.
        var description = value switch
        {
            SBAS.Auto => Resources.AutoSBASDescription,
            SBAS.EGNOS => string.Format(Resources.EgnosDescription, string.Join(System.Globalization.CultureInfo.CurrentUICulture.TextInfo.ListSeparator, SbasCluster.Egnos.PrnCodes)),
            SBAS.GAGAN => string.Format(Resources.GaganDescription, string.Join(System.Globalization.CultureInfo.CurrentUICulture.TextInfo.ListSeparator, SbasCluster.Gagan.PrnCodes)),
            SBAS.MSAS => string.Format(Resources.MsasDescription, string.Join(System.Globalization.CultureInfo.CurrentUICulture.TextInfo.ListSeparator, SbasCluster.Msas.PrnCodes)),
            SBAS.SDCM => string.Format(Resources.SdcmDescription, string.Join(System.Globalization.CultureInfo.CurrentUICulture.TextInfo.ListSeparator, SbasCluster.Sdcm.PrnCodes)),
            SBAS.SouthPAN => string.Format(Resources.SpanDescription, string.Join(System.Globalization.CultureInfo.CurrentUICulture.TextInfo.ListSeparator, SbasCluster.Span.PrnCodes)),
            SBAS.WAAS => string.Format(Resources.WAASDescription, string.Join(System.Globalization.CultureInfo.CurrentUICulture.TextInfo.ListSeparator, SbasCluster.Waas.PrnCodes)),
            SBAS.None => Resources.SbasNoneDescription,
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        };
        return description;
    }

    protected override string GetDisplayValue(SBAS type) => type.ToString();
    /// <summary>
    /// None stays in the enum but is never offered, so a user can only pick Auto or a named system.
    /// </summary>
    protected override bool IsEligible(PickListItem value, SBAS enumValue) => enumValue != SBAS.None;
}

/// <summary>
/// Converts both ways between SbasPrnScanMask flags and PRN numbers 120 to 158.
/// </summary>
public static class SbasPrnScanMaskExtensions
{
    private static IReadOnlyDictionary<SbasPrnScanMask, int> _prnLookupTable;
    /// <summary>
    /// Each table is built on first access and then cached in its backing field for later calls.
    /// </summary>
    private static IReadOnlyDictionary<SbasPrnScanMask, int> PrnLookupTable => _prnLookupTable ?? (_prnLookupTable = CreatePrnLookupTable());
    private static IReadOnlyDictionary<int, SbasPrnScanMask> _reversePrnLookupTable;
    private static IReadOnlyDictionary<int, SbasPrnScanMask> ReversePrnLookupTable => _reversePrnLookupTable ?? (_reversePrnLookupTable = CreateReversePrnLookupTable());

    /// <summary>
    /// Flag to PRN number: 39 entries, one per PRN from 120 to 158. It must hold the same pairs as
    /// the reverse table, or a round trip through GetPrns and GetPrnScanMask changes the mask.
    /// </summary>
    private static Dictionary<SbasPrnScanMask, int> CreatePrnLookupTable()
    {
        Dictionary<SbasPrnScanMask, int> table = new Dictionary<SbasPrnScanMask, int>();
        table.Add(SbasPrnScanMask.Prn120, 120);
        table.Add(SbasPrnScanMask.Prn121, 121);
        table.Add(SbasPrnScanMask.Prn122, 122);
        table.Add(SbasPrnScanMask.Prn123, 123);
        table.Add(SbasPrnScanMask.Prn124, 124);
        table.Add(SbasPrnScanMask.Prn125, 125);
        table.Add(SbasPrnScanMask.Prn126, 126);
        table.Add(SbasPrnScanMask.Prn127, 127);
        table.Add(SbasPrnScanMask.Prn128, 128);
        table.Add(SbasPrnScanMask.Prn129, 129);
        table.Add(SbasPrnScanMask.Prn130, 130);
        table.Add(SbasPrnScanMask.Prn131, 131);
        table.Add(SbasPrnScanMask.Prn132, 132);
        table.Add(SbasPrnScanMask.Prn133, 133);
        table.Add(SbasPrnScanMask.Prn134, 134);
        table.Add(SbasPrnScanMask.Prn135, 135);
        table.Add(SbasPrnScanMask.Prn136, 136);
        table.Add(SbasPrnScanMask.Prn137, 137);
        table.Add(SbasPrnScanMask.Prn138, 138);
        table.Add(SbasPrnScanMask.Prn139, 139);
        table.Add(SbasPrnScanMask.Prn140, 140);
        table.Add(SbasPrnScanMask.Prn141, 141);
        table.Add(SbasPrnScanMask.Prn142, 142);
        table.Add(SbasPrnScanMask.Prn143, 143);
        table.Add(SbasPrnScanMask.Prn144, 144);
        table.Add(SbasPrnScanMask.Prn145, 145);
        table.Add(SbasPrnScanMask.Prn146, 146);
        table.Add(SbasPrnScanMask.Prn147, 147);
        table.Add(SbasPrnScanMask.Prn148, 148);
        table.Add(SbasPrnScanMask.Prn149, 149);
        table.Add(SbasPrnScanMask.Prn150, 150);
        table.Add(SbasPrnScanMask.Prn151, 151);
        table.Add(SbasPrnScanMask.Prn152, 152);
        table.Add(SbasPrnScanMask.Prn153, 153);
        table.Add(SbasPrnScanMask.Prn154, 154);
        table.Add(SbasPrnScanMask.Prn155, 155);
        table.Add(SbasPrnScanMask.Prn156, 156);
        table.Add(SbasPrnScanMask.Prn157, 157);
        table.Add(SbasPrnScanMask.Prn158, 158);
        return table;
    }

    /// <summary>
    /// PRN number to flag, the inverse of CreatePrnLookupTable. A PRN missing from it makes
    /// GetPrnScanMask throw KeyNotFoundException.
    /// </summary>
    private static IReadOnlyDictionary<int, SbasPrnScanMask> CreateReversePrnLookupTable()
    {
        Dictionary<int, SbasPrnScanMask> table = new Dictionary<int, SbasPrnScanMask>();
        table.Add(120, SbasPrnScanMask.Prn120);
        table.Add(121, SbasPrnScanMask.Prn121);
        table.Add(122, SbasPrnScanMask.Prn122);
        table.Add(123, SbasPrnScanMask.Prn123);
        table.Add(124, SbasPrnScanMask.Prn124);
        table.Add(125, SbasPrnScanMask.Prn125);
        table.Add(126, SbasPrnScanMask.Prn126);
        table.Add(127, SbasPrnScanMask.Prn127);
        table.Add(128, SbasPrnScanMask.Prn128);
        table.Add(129, SbasPrnScanMask.Prn129);
        table.Add(130, SbasPrnScanMask.Prn130);
        table.Add(131, SbasPrnScanMask.Prn131);
        table.Add(132, SbasPrnScanMask.Prn132);
        table.Add(133, SbasPrnScanMask.Prn133);
        table.Add(134, SbasPrnScanMask.Prn134);
        table.Add(135, SbasPrnScanMask.Prn135);
        table.Add(136, SbasPrnScanMask.Prn136);
        table.Add(137, SbasPrnScanMask.Prn137);
        table.Add(138, SbasPrnScanMask.Prn138);
        table.Add(139, SbasPrnScanMask.Prn139);
        table.Add(140, SbasPrnScanMask.Prn140);
        table.Add(141, SbasPrnScanMask.Prn141);
        table.Add(142, SbasPrnScanMask.Prn142);
        table.Add(143, SbasPrnScanMask.Prn143);
        table.Add(144, SbasPrnScanMask.Prn144);
        table.Add(145, SbasPrnScanMask.Prn145);
        table.Add(146, SbasPrnScanMask.Prn146);
        table.Add(147, SbasPrnScanMask.Prn147);
        table.Add(148, SbasPrnScanMask.Prn148);
        table.Add(149, SbasPrnScanMask.Prn149);
        table.Add(150, SbasPrnScanMask.Prn150);
        table.Add(151, SbasPrnScanMask.Prn151);
        table.Add(152, SbasPrnScanMask.Prn152);
        table.Add(153, SbasPrnScanMask.Prn153);
        table.Add(154, SbasPrnScanMask.Prn154);
        table.Add(155, SbasPrnScanMask.Prn155);
        table.Add(156, SbasPrnScanMask.Prn156);
        table.Add(157, SbasPrnScanMask.Prn157);
        table.Add(158, SbasPrnScanMask.Prn158);
        return table;
    }

    /// <summary>
    /// Tests every defined enum value against the mask and maps each set flag to its PRN through
    /// PrnLookupTable. The output follows Enum.GetValues order, which is ascending by underlying
    /// value: Prn123|Prn120 gives [120, 123].
    /// </summary>
    public static List<int> GetPrns(this SbasPrnScanMask prnScanMask)
    {
        return Enum.GetValues(typeof(SbasPrnScanMask)).Cast<SbasPrnScanMask>().Where(v => prnScanMask.HasFlag(v)).Select((SbasPrnScanMask v) =>
        {
            return PrnLookupTable[v];
        }).ToList();
    }

    /// <summary>
    /// ORs the flag of each PRN into the result. An empty list gives 0, which Refresh reads as
    /// Auto. Duplicate PRNs leave the mask unchanged, and a PRN outside 120 to 158 throws.
    /// </summary>
    public static SbasPrnScanMask GetPrnScanMask(IEnumerable<int> prns)
    {
        var currentMask = (SbasPrnScanMask)0;
        foreach (var prn in prns)
        {
            currentMask |= ReversePrnLookupTable[prn];
        }
        return currentMask;
    }
}

/// <summary>
/// Three independent on/off SBAS options, each stored under its own receiver key.
/// </summary>
public class SbasSettingsConfiguration : ReceiverConfiguration
{
    public static readonly ConfigurationKey UseTestModeKey = ConfigurationKey.SbasUseTestMode;
    public static readonly ConfigurationKey UseRangingKey = ConfigurationKey.SbasUseRanging;
    public static readonly ConfigurationKey UseIntegrityKey = ConfigurationKey.SbasUseIntegrity;
    private readonly ILoggerFactory _loggerFactory;

    public SbasSettingsConfiguration(ILoggerFactory loggerFactory) : base(6)
    {
        _loggerFactory = loggerFactory;
        DisplayName = Resources.SBASServices;
        Description = Resources.SBASServicesDescription;

        UseTestModeParameter = new SbasSettingsConfigurationParameter(SbasSettingsConfigurationEnum.UseTestMode);
        UseRangingParameter = new SbasSettingsConfigurationParameter(SbasSettingsConfigurationEnum.UseRanging);
        UseIntegrityParameter = new SbasSettingsConfigurationParameter(SbasSettingsConfigurationEnum.UseIntegrity);
        Parameters.Add(UseTestModeParameter);
        Parameters.Add(UseRangingParameter);
        Parameters.Add(UseIntegrityParameter);
    }

    public SbasSettingsConfigurationParameter UseIntegrityParameter { get; }
    public SbasSettingsConfigurationParameter UseRangingParameter { get; }
    public SbasSettingsConfigurationParameter UseTestModeParameter { get; }

    public override async Task Refresh(IGnssReceiver receiver)
    {
        // All three keys are fetched in a single command. The order of the keys in this request
        // does not matter, because each value is then read back by its key.
        var cmd = new ConfigurationValueGetCommand(_loggerFactory.CreateLogger<ConfigurationValueGetCommand>(), [UseTestModeKey, UseIntegrityKey, UseRangingKey]) { FailSilently = true };
        await receiver.SendCommandWithRetry(cmd).ConfigureAwait(false);

        // Each checkbox takes whatever GetBoolean returns for its key.
        UseTestModeParameter.IsChecked = cmd.GetBoolean(UseTestModeKey);
        UseRangingParameter.IsChecked = cmd.GetBoolean(UseRangingKey);
        UseIntegrityParameter.IsChecked = cmd.GetBoolean(UseIntegrityKey);
    }

    /// <summary>
    /// Always writes all three keys together, even when only one checkbox changed.
    /// </summary>
    public override async Task Save(IGnssReceiver receiver)
    {
        var data = new ConfigurationData();
        data.AddData(UseTestModeKey, UseTestModeParameter.IsChecked);
        data.AddData(UseRangingKey, UseRangingParameter.IsChecked);
        data.AddData(UseIntegrityKey, UseIntegrityParameter.IsChecked);

        var command = new ConfigurationValueSetCommand(_loggerFactory.CreateLogger<ConfigurationValueSetCommand>(), data, ConfigurationValueSetLayerFlags.All) { FailSilently = true };
        await receiver.SendCommandWithRetry(command).ConfigureAwait(false);
    }
}

#region IConfigurationParameter Partial Implementations

/// <summary>
/// Checkbox for one SBAS setting. Its label and help text are fixed when it is constructed.
/// </summary>
public class SbasSettingsConfigurationParameter : CheckboxConfigurationParameter
{
    public SbasSettingsConfigurationParameter(SbasSettingsConfigurationEnum sbasSetting) : base(null, false, "ON", "OFF")
    {
        SbasSetting = sbasSetting;
        DisplayName = GetDisplayName(sbasSetting);
        Description = GetDescription(sbasSetting);
    }

    public SbasSettingsConfigurationEnum SbasSetting { get; }

    /// <summary>
    /// A setting with no case here gets an empty description instead of an exception.
    /// </summary>
    private static string GetDescription(SbasSettingsConfigurationEnum value) => value switch
    {
        SbasSettingsConfigurationEnum.UseTestMode => Resources.SbasSettings_UseTestModeDescription,
        SbasSettingsConfigurationEnum.UseRanging => Resources.SbasSettings_RangingDescription,
        SbasSettingsConfigurationEnum.UseIntegrity => Resources.SbasSettings_IntegrityDescription,
        _ => string.Empty,
    };

    /// <summary>
    /// A setting with no case here gets an empty display name.
    /// </summary>
    private static string GetDisplayName(SbasSettingsConfigurationEnum value) => value switch
    {
        SbasSettingsConfigurationEnum.UseTestMode => Resources.SbasSettings_UseTestMode,
        SbasSettingsConfigurationEnum.UseRanging => Resources.SbasSettings_Ranging,
        SbasSettingsConfigurationEnum.UseIntegrity => Resources.SbasSettings_Integrity,
        _ => string.Empty,
    };
}
#endregion
