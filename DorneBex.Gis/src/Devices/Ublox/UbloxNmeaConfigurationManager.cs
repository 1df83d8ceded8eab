/*
 * Tracks which NMEA sentences a u-blox receiver outputs on one port, along with its update rate,
 * and writes both back to the receiver. The constructor builds one UbloxNmeaSentenceParameter per
 * available sentence, keyed by its configuration key, and every pending-check change re-runs
 * InvalidateEditableNmea. The Refresh methods read the current values from the receiver.
 * SetUpdateRate swaps in the recommended sentence set for a new rate, and Save writes the rate and
 * the sentences in an order that depends on whether the rate is rising. The static Mapping table,
 * keyed by rate, supplies the recommendations, caps and blocked sentences used throughout.
 */
using System.Collections.Generic;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Ublox.ConfigurationInterface;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox;

/// <summary>
/// u-blox messages <see href="https://content.u-blox.com/sites/default/files/products/u-blox-F9-HPG-1.32_InterfaceDescription_UBX-22008968.pdf">UBX-22008968</see>
/// </summary>
public class UbloxNmeaConfigurationManager
{
    /// <summary>
    /// The configuration group includes the value selected in the GUI.
    /// </summary>
    public const uint MsgOutNmeaConfigurationGroup = 0x20910000;

    /// <summary>
    /// Built once, on first Value access. Every lookup by UpdateRate expects the rate to be one of
    /// its five keys; the dictionary indexer throws KeyNotFoundException for any other.
    /// </summary>
    public static readonly Lazy<Dictionary<ReceiverUpdateRates, SpireUpdateRateMapping>> Mapping = new(CreateMapping);

    /// <summary>
    /// Read as a 16-bit millisecond value in RefreshUpdateRate and written the same way in
    /// SaveUpdateRate.
    /// </summary>
    public static readonly ConfigurationKey UpdateRateConfigurationKey = (ConfigurationKey)0x30210001u;
    /// <summary>
    /// One UbloxNmeaSentenceParameter is created for each entry, so this list fixes the set of keys
    /// in UbloxNmeaSentenceParameters.
    /// </summary>
    public static readonly IReadOnlyList<UbloxNmeaSentence> AvailableNmeaSentences =
    [
        UbloxNmeaSentence.Dtm, UbloxNmeaSentence.Gbs, UbloxNmeaSentence.Gga,
        UbloxNmeaSentence.Gll, UbloxNmeaSentence.Gns, UbloxNmeaSentence.Grs,
        UbloxNmeaSentence.Gsa, UbloxNmeaSentence.Gst, UbloxNmeaSentence.Gsv,
        UbloxNmeaSentence.Rmc, UbloxNmeaSentence.Vtg, UbloxNmeaSentence.Zda
    ];

    /// <summary>
    /// When enabled, sentences in this list are written with an interval of 1; all other sentences
    /// get an interval derived from the update rate.
    /// </summary>
    public static readonly IReadOnlyList<UbloxNmeaSentence> SupportedNmeaSentencesAtHighRates =
    [
        UbloxNmeaSentence.Gga,
        UbloxNmeaSentence.Gns,
        UbloxNmeaSentence.Gst,
        UbloxNmeaSentence.Rmc
    ];

    /// <summary>
    /// Kept so that each command sent can get its own typed logger.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;

    private readonly ILogger<UbloxNmeaConfigurationManager> _logger;
    /// <summary>
    /// Holds the rate last read from or written to the receiver. Save compares it to UpdateRate to
    /// choose the write order.
    /// </summary>
    private ReceiverUpdateRates _savedRate;

    public UbloxNmeaConfigurationManager(UbloxMsgOutPort port, ILoggerFactory loggerFactory)
    {
        Port = port;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<UbloxNmeaConfigurationManager>();
        // Both rates start at One, so Mapping lookups succeed before RefreshUpdateRate has run.
        UpdateRate = ReceiverUpdateRates.One;
        _savedRate = ReceiverUpdateRates.One;

        var parameterDict = new Dictionary<ConfigurationKey, UbloxNmeaSentenceParameter>();
        foreach (var nmeaSentence in AvailableNmeaSentences)
        {
            // Each parameter derives its configuration key from the sentence and the port. That
            // key becomes the dictionary key, so two sentences producing the same key would leave
            // only the later parameter.
            var parameter = new UbloxNmeaSentenceParameter(nmeaSentence, port);
            parameterDict[parameter.ConfigurationKey] = parameter;

            // Keeps editability in step with the pending selection, so reaching or dropping below
            // a rate's cap immediately locks or unlocks the unchecked sentences.
            parameter.PendingIsCheckedChanged += (_, _) => InvalidateEditableNmea();
        }

        UbloxNmeaSentenceParameters = parameterDict;
    }

    /// <summary>
    /// Differently named messages per port (UART = `0x001d`, USB = `1031` and I2C = `0x0025`), but the same value.
    /// <see href="https://content.u-blox.com/sites/default/files/products/documents/u-blox-M8-Hardware-Integration.pdf">5.3.3.1</see>
    /// </summary>
    /// <remarks>
    /// The last three hex char tells us the chosen port <see cref="UbloxMsgOutPort"/>
    /// </remarks>
    public static ConfigurationKey CreateConfigurationKey(UbloxNmeaSentence nmeaSentence, UbloxMsgOutPort port)
        => (ConfigurationKey)(MsgOutNmeaConfigurationGroup + (uint)nmeaSentence + (uint)port);

    public UbloxMsgOutPort Port { get; }

    public IReadOnlyDictionary<ConfigurationKey, UbloxNmeaSentenceParameter> UbloxNmeaSentenceParameters { get; }

    /// <summary>
    /// Changed only by SetUpdateRate and RefreshUpdateRate, and it differs from the saved rate
    /// until Save writes it.
    /// </summary>
    public ReceiverUpdateRates UpdateRate { get; private set; }

    /// <summary>
    /// Reads every sentence key in a single get command and marks a sentence checked when its byte
    /// is non-zero. It then recomputes editability against the current rate's cap.
    /// </summary>
    public async Task RefreshEnabledNmeaSentences(IGnssReceiver receiver)
    {
        var configurationKeys = UbloxNmeaSentenceParameters.Keys.ToArray();

        var cmd = new ConfigurationValueGetCommand(_loggerFactory.CreateLogger<ConfigurationValueGetCommand>(), configurationKeys)
        {
            FailSilently = true
        };
        await receiver.SendCommandWithRetry(cmd).ConfigureAwait(false);

        foreach (var key in configurationKeys)
        {
            UbloxNmeaSentenceParameters[key].IsChecked = cmd.GetByte(key) != 0;
        }

        InvalidateEditableNmea();
    }

    /// <summary>
    /// Reads the rate in milliseconds, converts it, and sets both the saved and the selected rate,
    /// so a following Save sees no pending rate change.
    /// </summary>
    public async Task RefreshUpdateRate(IGnssReceiver receiver)
    {
        var cmd = new ConfigurationValueGetCommand(_loggerFactory.CreateLogger<ConfigurationValueGetCommand>(), [UpdateRateConfigurationKey])
        {
            FailSilently = true
        };
        await receiver.SendCommandWithRetry(cmd).ConfigureAwait(false);

        var rateMs = cmd.GetUInt16(UpdateRateConfigurationKey);
        _savedRate = ReceiverUpdateRateExtensions.FromMilliseconds(rateMs);
        UpdateRate = _savedRate;

        InvalidateEditableNmea();
    }

    /// <summary>
    /// When the rate rises, the sentence set for the new rate is written before the faster rate.
    /// When the rate falls or stays the same, the rate changes before the sentences are written.
    /// The comparison uses the enum's underlying values, and the two writes are separated by a 500
    /// ms pause.
    /// </summary>
    public async Task Save(IGnssReceiver receiver)
    {
        if (UpdateRate > _savedRate)
        {
            _logger.LogDebug("Saving NMEA sentences before update rate. {Previous} hz -> {New} hz.", _savedRate, UpdateRate);
            await SaveNmeaSentences(receiver).ConfigureAwait(false);
            await Task.Delay(500).ConfigureAwait(false);
            await SaveUpdateRate(receiver).ConfigureAwait(false);
        }
        else
        {
            _logger.LogDebug("Saving update rate before NMEA sentences. {Previous} hz -> {New} hz.", _savedRate, UpdateRate);
            await SaveUpdateRate(receiver).ConfigureAwait(false);
            await Task.Delay(500).ConfigureAwait(false);
            await SaveNmeaSentences(receiver).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns early when the rate is unchanged, so the current pending selection survives a
    /// repeated call. Otherwise it replaces the pending selection with the new rate's
    /// recommendations, recomputes editability and clears any blocked sentence. For Ten, Gga, Rmc,
    /// Gns and Gst become pending-checked, and all other sentences are cleared.
    /// </summary>
    public void SetUpdateRate(ReceiverUpdateRates rate)
    {
        if (UpdateRate == rate)
            return;

        UpdateRate = rate;
        ApplyRecommendedNmea();
        InvalidateEditableNmea();

        var mapping = Mapping.Value[UpdateRate];

        if (mapping.DisabledNmeaSentences.Count > 0)
        {
            foreach (var parameter in UbloxNmeaSentenceParameters.Values)
            {
                if (mapping.DisabledNmeaSentences.Contains(parameter.NmeaSentence))
                    parameter.PendingIsChecked = false;
            }
        }
    }

    /// <summary>
    /// Writes the rate in milliseconds to every configuration layer, and only after the command
    /// completes records it as the saved rate.
    /// </summary>
    private async Task SaveUpdateRate(IGnssReceiver receiver)
    {
        // The ushort cast matches the 16-bit read in RefreshUpdateRate.
        var ms = (ushort)UpdateRate.ToMilliseconds();

        var data = new ConfigurationData();
        data.AddData(UpdateRateConfigurationKey, ms);
        // saving to `Ram` only doesn't retain the value on reset
        var cmd = new ConfigurationValueSetCommand(_loggerFactory.CreateLogger<ConfigurationValueSetCommand>(), data, ConfigurationValueSetLayerFlags.All)
        {
            FailSilently = true
        };
        await receiver.SendCommandWithRetry(cmd).ConfigureAwait(false);
        _savedRate = UpdateRate;
    }

    /// <summary>
    /// Writes every sentence key in one set command, so sentences that are unchecked or not
    /// editable are actively switched off rather than left as they were.
    /// </summary>
    private async Task SaveNmeaSentences(IGnssReceiver receiver)
    {
        var data = new ConfigurationData();

        var allKeys = UbloxNmeaSentenceParameters.Keys.ToArray();
        foreach (var key in allKeys)
        {
            byte interval;
            var value = UbloxNmeaSentenceParameters[key];
            // A checked sentence that is not editable is written as 0. At Ten, for instance,
            // InvalidateEditableNmea makes Gsa and Gsv non-editable, so they are saved as disabled
            // even if checked.
            if (value.IsChecked && value.IsEditable)
                interval = GetIntervalForEnabledSentence(value.NmeaSentence);
            else
                interval = 0; // zero disables the message
            data.AddData(key, interval);
        }

        // saving to `Ram` only doesn't retain the value on reset
        var cmd = new ConfigurationValueSetCommand(_loggerFactory.CreateLogger<ConfigurationValueSetCommand>(), data, ConfigurationValueSetLayerFlags.All)
        {
            FailSilently = true
        };
        await receiver.SendCommandWithRetry(cmd).ConfigureAwait(false);
    }

    /// <summary>
    /// For a sentence outside the high-rate list, the rate in Hz is truncated to an int and then
    /// cast to a byte. For example, if ToHz gives 10, the interval is 10 rather than 1.
    /// </summary>
    private byte GetIntervalForEnabledSentence(UbloxNmeaSentence nmea)
    {
        if (!SupportedNmeaSentencesAtHighRates.Contains(nmea))
            // if the nmea sentence is not supported, just output at whatever the highest rate is
            return (byte)(int)UpdateRate.ToHz();

        // otherwise, output each measurement
        return 1;
    }

    /// <summary>
    /// One and Two share the reset defaults and have no cap. Five, Ten and Twenty cap the enabled
    /// count at their recommended count (6, 4 and 2), and Ten and Twenty also block Gsa and Gsv.
    /// </summary>
    private static Dictionary<ReceiverUpdateRates, SpireUpdateRateMapping> CreateMapping() => new()
    {
        [ReceiverUpdateRates.One] = new SpireUpdateRateMapping
        {
            DisabledNmeaSentences = [],
            HasMaximumNmeaLimit = false,
            RecommendedNmeaSentences = SpireResetConfiguration.DefaultNmeaSentences,
            UpdateRate = ReceiverUpdateRates.One
        },
        [ReceiverUpdateRates.Two] = new SpireUpdateRateMapping
        {
            DisabledNmeaSentences = [],
            HasMaximumNmeaLimit = false,
            RecommendedNmeaSentences = SpireResetConfiguration.DefaultNmeaSentences,
            UpdateRate = ReceiverUpdateRates.Two
        },
        [ReceiverUpdateRates.Five] = new SpireUpdateRateMapping
        {
            DisabledNmeaSentences = [],
            HasMaximumNmeaLimit = true,
            RecommendedNmeaSentences =
            [
                UbloxNmeaSentence.Gga,
                UbloxNmeaSentence.Rmc,
                UbloxNmeaSentence.Gns,
                UbloxNmeaSentence.Gst,
                UbloxNmeaSentence.Gsv,
                UbloxNmeaSentence.Gsa
            ],
            UpdateRate = ReceiverUpdateRates.Five
        },
        [ReceiverUpdateRates.Ten] = new SpireUpdateRateMapping
        {
            DisabledNmeaSentences =
            [
                UbloxNmeaSentence.Gsa,
                UbloxNmeaSentence.Gsv
            ],
            HasMaximumNmeaLimit = true,
            RecommendedNmeaSentences =
            [
                UbloxNmeaSentence.Gga,
                UbloxNmeaSentence.Rmc,
                UbloxNmeaSentence.Gns,
                UbloxNmeaSentence.Gst
            ],
            UpdateRate = ReceiverUpdateRates.Ten
        },
        [ReceiverUpdateRates.Twenty] = new SpireUpdateRateMapping
        {
            DisabledNmeaSentences =
            [
                UbloxNmeaSentence.Gsa,
                UbloxNmeaSentence.Gsv
            ],
            HasMaximumNmeaLimit = true,
            RecommendedNmeaSentences =
            [
                UbloxNmeaSentence.Gga,
                UbloxNmeaSentence.Rmc
            ],
            UpdateRate = ReceiverUpdateRates.Twenty
        }
    };

    /// <summary>
    /// Sets PendingIsChecked for every sentence according to whether it appears in the current
    /// rate's recommended list, clearing all others. Each change can re-run InvalidateEditableNmea
    /// through the handler attached in the constructor.
    /// </summary>
    private void ApplyRecommendedNmea()
    {
        var recommendedNmea = Mapping.Value[UpdateRate].RecommendedNmeaSentences;
        foreach (var parameter in UbloxNmeaSentenceParameters.Values)
        {
            parameter.PendingIsChecked = recommendedNmea.Contains(parameter.NmeaSentence);
        }
    }

    /// <summary>
    /// Decides which sentences may be toggled at the current rate. All of them may be toggled when
    /// the rate is uncapped or below its cap; once the cap is reached, only the checked ones may
    /// be; the rate's blocked sentences are excluded in every case.
    /// </summary>
    private void InvalidateEditableNmea()
    {
        var mapping = Mapping.Value[UpdateRate];
        if (!mapping.HasMaximumNmeaLimit)
        {
            // make NMEA parameters editable
            foreach (var parameter in UbloxNmeaSentenceParameters.Values)
            {
                parameter.IsEditable = true;
            }

            return;
        }

        // We're somewhat relying on the assumption that the user
        // is periodically refreshing to ensure PendingIsChecked
        // is always initialized and correct.
        var checkedCount = UbloxNmeaSentenceParameters.Values.Count(p => p.PendingIsChecked);
        // Example at Five (cap 6): with 5 pending-checked, all sentences stay editable. With 6,
        // only those 6 remain editable, so one must be unchecked before another can be checked.
        if (checkedCount < mapping.MaximumNmeaLimit)
        {
            // make NMEA parameters editable
            foreach (var parameter in UbloxNmeaSentenceParameters.Values)
            {
                parameter.IsEditable = true;
            }
        }
        else
        {
            // make only the checked NMEA parameters editable
            foreach (var parameter in UbloxNmeaSentenceParameters.Values)
            {
                parameter.IsEditable = parameter.PendingIsChecked;
            }
        }

        // Applied last, so blocked sentences end up non-editable even when one of the branches
        // above marked them editable.
        if (mapping.DisabledNmeaSentences.Count > 0)
        {
            var disabledSentences = UbloxNmeaSentenceParameters.Values.Where(p => mapping.DisabledNmeaSentences.Contains(p.NmeaSentence));
            foreach (var parameter in disabledSentences)
                parameter.IsEditable = false;
        }
    }
}
