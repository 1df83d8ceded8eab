/*
 * Presents one checkbox per NMEA sentence whose output can be switched on a u-blox port. The
 * configuration keeps no state of its own: it takes its parameter objects from a shared
 * UbloxNmeaConfigurationManager and hands Refresh and Save to that manager. The checkboxes shown
 * here are therefore the same instances the manager reads and updates. UbloxNmeaSentenceParameter
 * ties each sentence to the configuration key that controls it for a given port.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorneBex.Gis.Devices.Ublox.ConfigurationInterface;
using DorneBex.Gis.Properties;
using DorneBex.Gis.Devices.Hemisphere;
using DorneBex.Gis.Devices.Configurations;

namespace DorneBex.Gis.Devices.Ublox;

public class NmeaSentenceConfiguration : ReceiverConfiguration
{
    private readonly UbloxNmeaConfigurationManager _nmeaConfigurationManager;

    public IReadOnlyDictionary<ConfigurationKey, UbloxNmeaSentenceParameter> UbloxNmeaSentenceParameters { get; }

    public NmeaSentenceConfiguration(UbloxNmeaConfigurationManager nmeaConfigurationManager) : base((int)UbloxConfigurationKeys.NmeaSentences)
    {
        _nmeaConfigurationManager = nmeaConfigurationManager;
        DisplayName = Resources.NMEASentences;
        Description = Resources.NMEASentencesDescription;

        UbloxNmeaSentenceParameters = _nmeaConfigurationManager.UbloxNmeaSentenceParameters;

        // Parameters are added in the dictionary's enumeration order, and that order decides the
        // order in which they are listed.
        foreach (var ubloxNmeaSentenceParameter in UbloxNmeaSentenceParameters.Values)
        {
            Parameters.Add(ubloxNmeaSentenceParameter);
        }
    }

    public override async Task Refresh(IGnssReceiver receiver)
    {
        await _nmeaConfigurationManager.RefreshEnabledNmeaSentences(receiver);
    }

    public override async Task Save(IGnssReceiver receiver)
    {
        await _nmeaConfigurationManager.Save(receiver);
    }
}

public class UbloxNmeaSentenceParameter : CheckboxConfigurationParameter
{
    public const uint MsgOutNmeaConfigurationGroup = 0x20910000;

    public UbloxNmeaSentence NmeaSentence { get; }
    public ConfigurationKey ConfigurationKey { get; }

    public UbloxNmeaSentenceParameter(UbloxNmeaSentence nmeaSentence, UbloxMsgOutPort port) : base(null, false)
    {
        NmeaSentence = nmeaSentence;
        ConfigurationKey = CreateConfigurationKey(nmeaSentence, port);
        // The caption is the upper-cased enum name, so Gga becomes GGA.
        DisplayName = nmeaSentence.ToString().ToUpperInvariant();
        Description = GetDescription(nmeaSentence);
    }

    /// <summary>
    /// The key is the group constant plus the sentence's numeric value plus the port's numeric
    /// value. For a sentence valued 3 and a port valued 1, the result is 0x20910004. The enum
    /// values must therefore add up to a distinct offset for each sentence and port pair.
    /// </summary>
    public static ConfigurationKey CreateConfigurationKey(UbloxNmeaSentence nmeaSentence, UbloxMsgOutPort port)
    {
        uint bits = (uint)nmeaSentence;
        bits += (uint)port;
        return MsgOutNmeaConfigurationGroup + bits;
    }

    /// <summary>
    /// A sentence without a listed description throws here, so the constructor fails for it.
    /// </summary>
    private static string GetDescription(UbloxNmeaSentence value) => value switch
    {
        UbloxNmeaSentence.Dtm => Resources.DatumReferenceNmeaMessage,
        UbloxNmeaSentence.Gbs => Resources.GBSNMMEADescription,
        UbloxNmeaSentence.Gga => Resources.GGANmeaDescription,
        UbloxNmeaSentence.Gll => Resources.GllNmeaDescription,
        UbloxNmeaSentence.Gns => Resources.GnsNmeaDescription,
        UbloxNmeaSentence.Grs => Resources.GrsNmeaDescription,
        UbloxNmeaSentence.Gsa => Resources.GSANmeaDescription,
        UbloxNmeaSentence.Gst => Resources.GSTNmeaDescription,
        UbloxNmeaSentence.Gsv => Resources.GSVNmeaDescription,
        UbloxNmeaSentence.Rlm => Resources.RLMNmeaDescription,
        UbloxNmeaSentence.Rmc => Resources.RMCNmeaDescription,
        UbloxNmeaSentence.Vlw => Resources.RRENmeaDescription,
        UbloxNmeaSentence.Vtg => Resources.VTGNmeaDescription,
        UbloxNmeaSentence.Zda => Resources.ZDANmeaDescription,
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null)
    };
}
