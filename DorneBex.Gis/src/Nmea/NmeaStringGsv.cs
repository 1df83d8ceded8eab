/*
 * Parses a GSV satellites-in-view sentence. The first three fields give the batch size, this
 * message's place in the batch and the count of satellites in view. The remaining fields are read
 * as repeating groups of ID, elevation, azimuth and SNR, and each complete group becomes a
 * Satellite. A single field left over after the last group is read as a hexadecimal signal ID and
 * stamped on every satellite from this message.
 */
using System.Collections.ObjectModel;
using DorneBex.Gis.Positioning;

namespace DorneBex.Gis.Nmea;

public sealed class NmeaStringGsv : NmeaString
{
    /// <summary>
    /// Satellites are added only at the end of ParseData, once the signal ID is known, and parsing
    /// appends to this list rather than replacing it.
    /// </summary>
    private readonly List<Satellite> _satellitesInView;

    public NmeaStringGsv(RawNmeaString rawNmeaString) : base(rawNmeaString)
    {
        _satellitesInView = [];
    }

    /// <summary>
    /// Current message 
    /// </summary>
    public int? MessageNumber
    {
        get;
        private set;
    }

    /// <summary>
    /// Total number of messages in this batch
    /// </summary>
    public int? NumberOfMessages
    {
        get;
        private set;
    }

    /// <summary>
    /// Total number of satellites in view
    /// </summary>
    public int? NumberOfSatellitesInView
    {
        get;
        private set;
    }

    /// <summary>
    /// Signal ID
    /// </summary>
    public int? SignalId
    {
        get;
        private set;
    }

    /// <summary>
    /// The satellites that are currently in view and the data associated with them.
    /// </summary>
    public ReadOnlyCollection<Satellite> SatellitesInView => new(_satellitesInView);

    /// <inheritdoc/>
    protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
    {
        var pendingSats = new List<Satellite>();
        // Tracks the position within the current four-field group. Cases 0 to 2 advance it and
        // skip to the next field, and the SNR field resets it to 0.
        int pendingType = 0; // 0 - Satellite ID, 1 - elevation, 2 - Azimuth, 3 - SNR
        int? pendingId = null;
        int? pendingElevation = null;
        int? pendingAzimuth = null;
        
        // Keeps the final field so a trailing signal ID can be read after the loop. For example,
        // "$GNGSV,1,1,00,1*75" has data 1,1,00,1, so index 3 leaves pendingType at 1 and SignalId
        // becomes 1, with no satellites.
        StringSpanSplitValue last = default;
        foreach (var item in nmeaComponents.SplitData())
        {
            last = item;

            switch (item.Index)
            {
                case 0:
                    NumberOfMessages = item.Data.ParseNmeaInt();
                    break;
                case 1:
                    MessageNumber = item.Data.ParseNmeaInt();
                    break;
                case 2:
                    NumberOfSatellitesInView = item.Data.ParseNmeaInt();
                    break;
                default:
                {
                    switch (pendingType)
                    {
                        case 0: // SatId
                            pendingId = item.Data.ParseNmeaInt();
                            pendingType++;
                            continue;
                        case 1: // elevation
                            pendingElevation = item.Data.ParseNmeaInt();
                            pendingType++;
                            continue;
                        case 2: // azimuth
                            pendingAzimuth = item.Data.ParseNmeaInt();
                            pendingType++;
                            continue;
                            case 3: // SNR
                                break;
                        default:
                            continue;
                    }

                    // SNR 
                    var snr = item.Data.ParseNmeaInt();
                    pendingType = 0;

                    // A group missing its ID, elevation or azimuth is dropped, though its SNR
                    // field still ends the group. A missing SNR is stored as -1.
                    if (pendingId is {} id && pendingElevation is {} elevation && pendingAzimuth is {} azimuth)
                    {
                        var sat = new Satellite(id, elevation, azimuth, snr ?? -1, RawString.GetComponents().Talker.ToString());
                        pendingSats.Add(sat);
                    }
                    break;
                }
            }
        }

        // signal ID (if provided)
        SignalId = pendingType == 1 ? last.Data.ParseNmeaIntHex() : null;
        // Satellites are built before the signal ID is known, so it is copied onto each one here
        // before it is exposed.
        foreach (var sat in pendingSats)
        {
            sat.SignalId = SignalId;
            _satellitesInView.Add(sat);
        }
    }
}
