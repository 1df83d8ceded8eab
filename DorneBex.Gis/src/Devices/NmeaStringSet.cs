/*
 * Gathers NMEA sentences into one set, and wraps each one with its UTC, receive and insertion
 * times. Most sentence types keep a single latest message per source. GSV, GSA and GNS keep a
 * growing list per source. Every add or merge goes through InvalidateSetTimestamps, which moves
 * the set's own TimeStamp and ReceiveTime forward, and staleness is judged against those set-level
 * times. Combine merges another set into this one, keeps the newer entries, and then prunes
 * entries that trail the set by a second of UTC time or two seconds of receive or insertion time.
 */
namespace DorneBex.Gis.Devices;

using System.Collections.Immutable;
using Nmea;

public class NmeaStringSet
{
    /// <summary>
    /// Holds one message per source. Add overwrites a source's entry, while CombineSingleSetStrings
    /// keeps whichever entry has the later Timestamps.
    /// </summary>
    private readonly Dictionary<NmeaMessageSource, NmeaSetMessage> _singleSetStrings = new();
    /// <summary>
    /// Created lazily by AddOther or CombineMultiSetStrings and set back to null by Clear, so every
    /// reader checks for null first.
    /// </summary>
    private Dictionary<NmeaMessageSource, List<NmeaSetMessage>>? _multiSetStrings;
    /// <summary>
    /// Reset to the current UTC time by each InvalidateSetTimestamps call. It feeds TimeSinceAdd,
    /// ProcessingTime and the insertion-time fallback in staleness checks.
    /// </summary>
    private DateTime _currentSetTime = DateTime.UtcNow;

    public string? StartMessage { get; private set; }

    /// <summary>
    /// Each multi-set source adds one to the count however many messages its list holds, because
    /// Values.Count counts lists.
    /// </summary>
    public int MessageCount => (_singleSetStrings.Count) + (_multiSetStrings?.Values.Count ?? 0);

    /// <summary>
    /// Sorts by receive time, with entries lacking one first under the default nullable comparer,
    /// and yields only the talker and message identifier of each sentence, not the full text.
    /// </summary>
    public IEnumerable<string> OrderedMessages =>
        AllMessages
            .OrderBy(s => s.Timestamps.ReceiveTime)
            .Select(t => t.NmeaString.RawString)
            .Select(t =>
                {
                    var components = t.GetComponents();
                    return components.Talker.ToString() + t.GetComponents().Message.ToString();
                });

    private IEnumerable<NmeaSetMessage> AllMessages
    {
        get
        {
            // ToList makes a fresh list, so adding the multi-set entries below leaves the
            // dictionary untouched.
            var allMessages = _singleSetStrings.Values.ToList();
            if (_multiSetStrings != null)
            {
                foreach (var nmeaMessages in _multiSetStrings.Values)
                {
                    if (nmeaMessages.Count > 0)
                    {
                        allMessages.Add(nmeaMessages.First()); // since they are ordered with added last
                    }
                }
            }

            return allMessages;
        }
    }

    /// <summary>
    /// Unlike AllMessages, this includes every message of each multi-set list, with all single-set
    /// strings first.
    /// </summary>
    public IEnumerable<RawNmeaString> AllStrings
    {
        get
        {
            var messages = new List<RawNmeaString>();
            foreach (var setMessage in _singleSetStrings.Values)
            {
                messages.Add(setMessage.NmeaString.RawString);
            }

            if (_multiSetStrings != null)
            {
                foreach (var nmeaMessages in _multiSetStrings.Values)
                {
                    foreach (var nmeaMessage in nmeaMessages)
                    {
                        messages.Add(nmeaMessage.NmeaString.RawString);
                    }
                }
            }

            return messages;
        }
    }

    public NmeaStringGbs? Gbs => Get<NmeaStringGbs>();

    public NmeaStringGga? Gga => Get<NmeaStringGga>();

    public NmeaStringGll? Gll => Get<NmeaStringGll>();

    public IReadOnlyList<NmeaStringGns> Gns => GetMultiple<NmeaStringGns>();

    public IReadOnlyList<NmeaStringGsa> Gsa => GetMultiple<NmeaStringGsa>();

    public NmeaStringGst? Gst => Get<NmeaStringGst>();

    public IReadOnlyList<NmeaStringGsv> Gsv => GetMultiple<NmeaStringGsv>();

    /// <summary>
    /// Returns every message held in the multi-set lists, and an empty list rather than null when
    /// there are none.
    /// </summary>
    public IReadOnlyList<NmeaString>? Other
    {
        get
        {
            var otherMessages = new List<NmeaString>();
            if (_multiSetStrings != null)
            {
                foreach (var nmeaMessages in _multiSetStrings.Values)
                {
                    otherMessages.AddRange(nmeaMessages.Select(msg => msg.NmeaString));
                }
            }

            return otherMessages;
        }
    }

    public NmeaStringPjsi? Pjsi => Get<NmeaStringPjsi>();
    public DateTime? ReceiveTime { get; internal set; }

    public NmeaStringRmc? Rmc => Get<NmeaStringRmc>();

    public NmeaStringRre? Rre => Get<NmeaStringRre>();

    /// <summary>
    /// Time since the last add or merge, or since construction if nothing has been added.
    /// </summary>
    public TimeSpan TimeSinceAdd => DateTime.UtcNow - _currentSetTime;

    /// <summary>
    /// Null while ReceiveTime is null; otherwise the gap between the set's receive time and its
    /// last update.
    /// </summary>
    public TimeSpan? ProcessingTime => _currentSetTime - ReceiveTime;

    public DateTime? TimeStamp { get; internal set; }

    public NmeaStringVtg? Vtg => Get<NmeaStringVtg>();

    /// <summary>
    /// Example: this set at 12:00:02 UTC and the incoming set at 12:00:01 differ by one second, so
    /// the result is true. An incoming set that is later, or that lacks a timestamp, gives false.
    /// </summary>
    internal bool IsTooFarAheadOf(NmeaStringSet? incoming)
    {
        if (!TimeStamp.HasValue || incoming?.TimeStamp == null)
        {
            return false;
        }

        var timeDiff = TimeStamp.Value - incoming.TimeStamp.Value;
        return timeDiff.TotalSeconds >= 1;
    }

    /// <summary>
    /// Uses the first pair of clocks that both sides have: UTC time with a one-second limit, then
    /// receive time with two seconds, then insertion time with two seconds. Example: a set UTC of
    /// 10:00:05 and a message UTC of 10:00:04 differ by exactly one second, so the message is
    /// stale. A newer message gives a negative difference and is never stale.
    /// </summary>
    private static bool IsStale(Timestamps timestamp, Timestamps currentTimes)
    {
        var comparisonTimeUtc = currentTimes.UtcTime;
        if (timestamp.UtcTime.HasValue && comparisonTimeUtc.HasValue)
        {
            var timeOlderUtc = comparisonTimeUtc.Value - timestamp.UtcTime.Value;
            return timeOlderUtc.TotalSeconds >= 1;
        }

        var comparisonReceiveTime = currentTimes.ReceiveTime;
        if (timestamp.ReceiveTime.HasValue && comparisonReceiveTime.HasValue)
        {
            var timeOlderReceive = comparisonReceiveTime.Value - timestamp.ReceiveTime.Value;
            return timeOlderReceive.TotalSeconds >= 2;
        }

        var timeOlder = currentTimes.SetTime - timestamp.SetTime;
        return timeOlder.TotalSeconds >= 2;
    }

    /// <summary>
    /// Only NmeaTimeString sentences carry a UTC time. Others get a null UtcTime, so staleness
    /// falls back to receive or insertion time, and they sort below timed entries.
    /// </summary>
    private static NmeaSetMessage ToSetMessage(NmeaString message, DateTime? receiveTime)
    {
        var utcTime = (message as NmeaTimeString)?.UtcTime;
        var timestamps = new Timestamps(utcTime, receiveTime, DateTime.UtcNow);
        return new NmeaSetMessage(message, timestamps);
    }

    public void Add(NmeaString nmea, DateTime? receiveTime = null)
    {
        // The first sentence added to an empty set, or the first after Clear, names the set's
        // start message.
        if (StartMessage == null || ((_singleSetStrings.Count == 0) && ((_multiSetStrings == null) || (_multiSetStrings?.Count == 0))))
        {
            // set the start message
            var rawStringComponents = nmea.RawString.GetComponents();
            StartMessage = rawStringComponents.Message.ToString();
        }

        // These types are kept as per-source lists, so repeated sentences from one source build up
        // instead of replacing each other.
        if (nmea is NmeaStringGsv or NmeaStringGsa or NmeaStringGns)
        {
            AddOther(nmea, receiveTime);
            return;
        }
        
        var key = nmea.NmeaMessageSource;
        var msgTimestamp = ToSetMessage(nmea, receiveTime);
        // Overwrites unconditionally: the most recently added message for a source wins even if
        // its timestamps are older.
        _singleSetStrings[key] = msgTimestamp;
        InvalidateSetTimestamps(msgTimestamp);
    }

    public void AddOther(NmeaString? other, DateTime? receiveTime = null)
    {
        if (other is null)
            return;

        // Messages are appended in arrival order, so index 0 is the oldest message in each list.
        _multiSetStrings ??= new();
        var source = other.NmeaMessageSource;
        var newTimestamps = ToSetMessage(other, receiveTime);
        if (_multiSetStrings.ContainsKey(source))
        {
            _multiSetStrings[source].Add(newTimestamps);
        }
        else
        {
            _multiSetStrings.Add(source, [newTimestamps]);
        }

        InvalidateSetTimestamps(newTimestamps);
    }

    /// <summary>
    /// Leaves _currentSetTime untouched, so TimeSinceAdd still measures from the last add before
    /// clearing.
    /// </summary>
    public void Clear()
    {
        TimeStamp = null;
        ReceiveTime = null;
        _singleSetStrings.Clear();
        _multiSetStrings = null;
        StartMessage = null;
    }

    /// <summary>
    /// Singles are merged first because each merged message moves the set's TimeStamp and
    /// ReceiveTime forward, and the multi-set staleness checks that follow are judged against those
    /// updated times. A null argument only prunes stale entries.
    /// </summary>
    public void Combine(NmeaStringSet? stringSet)
    {
        if (stringSet == null)
        {
            RemoveStaleKeys();
            return;
        }

        StartMessage = stringSet.StartMessage;
        CombineSingleSetStrings(stringSet);
        CombineMultiSetStrings(stringSet);
    }

    /// <summary>
    /// Matches the exact runtime type, so a subclass of T is not returned. If several entries share
    /// that type, the first in dictionary enumeration order wins; null means there is none.
    /// </summary>
    public T? Get<T>()
        where T: NmeaString
    {
        foreach (var kvp in _singleSetStrings)
        {
            if (kvp.Value.NmeaString.GetType() == typeof(T))
            {
                return (T)kvp.Value.NmeaString;
            }
        }

        return null;
    }

    /// <summary>
    /// A list counts only when its first message is a T, and then only its T messages are taken.
    /// The result is a new list, empty when nothing matches.
    /// </summary>
    public IReadOnlyList<T> GetMultiple<T>()
        where T: NmeaString
    {
        var msgs = new List<T>();
        if (_multiSetStrings == null)
        {
            return msgs;
        }

        foreach (var (_, nmeaMessages) in _multiSetStrings)
        {
            if ((nmeaMessages?.Count > 0) && (nmeaMessages[0].NmeaString is T))
            {
                msgs.AddRange(nmeaMessages.Select(t => t.NmeaString).OfType<T>());
            }
        }

        return msgs;
    }

    public void RemoveStaleKeys()
    {
        if (_multiSetStrings != null)
        {
            RemoveStaleKeys(_multiSetStrings);
        }

        RemoveStaleKeys(_singleSetStrings);
    }

    private void CombineMultiSetStrings(NmeaStringSet other)
    {
        var otherMultiSetMessages = other._multiSetStrings;
        if (otherMultiSetMessages != null)
        {
            var thisMultiSetMessages = _multiSetStrings ?? (_multiSetStrings = new());
            foreach (var kvp in otherMultiSetMessages)
            {
                var otherMessages = kvp.Value;
                if (otherMessages == null || otherMessages.Count == 0)
                {
                    continue;
                }
                
                // A whole list is skipped when its newest message is already stale against this
                // set's times.
                var latestOtherMessage = otherMessages.Last();
                var latestOtherTimestamp = latestOtherMessage.Timestamps;
                if (IsStale(latestOtherTimestamp))
                {
                    continue;
                }

                foreach (var nextOtherMessage in otherMessages)
                {
                    var msgSource = nextOtherMessage.NmeaString.NmeaMessageSource;
                    if (thisMultiSetMessages.ContainsKey(msgSource))
                    {
                        // Replaces this set's list when it is empty or when the other list's
                        // newest message is later than this list's first, oldest entry. The other
                        // set's list object itself is stored, so both sets then share it.
                        if ((thisMultiSetMessages[msgSource].Count == 0) || (latestOtherTimestamp > thisMultiSetMessages[msgSource][0].Timestamps))
                        {
                            thisMultiSetMessages[msgSource] = otherMessages;
                        }
                    }
                    else
                    {
                        thisMultiSetMessages.Add(msgSource, otherMessages);
                    }
                }
            }
        }

        // Pruning afterwards drops lists that were already here and now trail the merged times.
        RemoveStaleKeys(_multiSetStrings);
    }

    private void CombineSingleSetStrings(NmeaStringSet other)
    {
        var otherSetMessages = other._singleSetStrings;
        foreach (var setMessage in otherSetMessages.Values)
        {
            var key = setMessage.NmeaString.NmeaMessageSource;
            // TryAdd inserts new sources. For an existing source, the entry with the later
            // Timestamps is kept, comparing UTC first, then receive time, then insertion time.
            if (!_singleSetStrings.TryAdd(key, setMessage))
            {
                if (_singleSetStrings[key].Timestamps < setMessage.Timestamps)
                {
                    _singleSetStrings[key] = setMessage;
                }
            }

            // Runs for every incoming message, kept or not, so the set's TimeStamp can advance
            // from a message that lost the comparison.
            InvalidateSetTimestamps(setMessage);
        }

        RemoveStaleKeys(_singleSetStrings);
    }

    /// <summary>
    /// TimeStamp is taken when unset or when the message's UTC time is later, and a null UTC time
    /// never wins that comparison. ReceiveTime follows the message whenever TimeStamp was replaced
    /// or ReceiveTime was still unset. Example: with the set at 10:00:01, a message at 10:00:03
    /// sets both fields, while a message at 10:00:00 sets neither unless ReceiveTime was unset.
    /// </summary>
    private void InvalidateSetTimestamps(NmeaSetMessage? message)
    {
        var messageTimestamps = message?.Timestamps;
        var updateReceiveTime = ReceiveTime == null;
        if (TimeStamp == null || messageTimestamps?.UtcTime > TimeStamp)
        {
            TimeStamp = messageTimestamps?.UtcTime;
            updateReceiveTime = true;
        }

        if (updateReceiveTime)
        {
            ReceiveTime = messageTimestamps?.ReceiveTime;
        }

        _currentSetTime = DateTime.UtcNow;
    }

    private bool IsStale(Timestamps timestamp)
    {
        // The reference times are the set's current TimeStamp, ReceiveTime and last update time.
        var currentTimes = new Timestamps(TimeStamp, ReceiveTime, _currentSetTime);
        return IsStale(timestamp, currentTimes);
    }

    private bool IsStale(NmeaSetMessage msg)
    {
        return IsStale(msg.Timestamps);
    }

    private void RemoveStaleKeys(Dictionary<NmeaMessageSource, NmeaSetMessage>? singleSetMessages)
    {
        if (singleSetMessages == null)
        {
            return;
        }

        // Stale keys are gathered first and removed in a second pass, so the dictionary is not
        // changed while it is enumerated.
        List<NmeaMessageSource>? staleKeys = new();
        foreach (var key in singleSetMessages.Keys)
        {
            var setMessage = singleSetMessages[key];
            if (IsStale(setMessage))
            {
                staleKeys.Add(key);
            }
        }

        foreach (var key in staleKeys)
        {
            singleSetMessages.Remove(key);
        }
    }

    private void RemoveStaleKeys(Dictionary<NmeaMessageSource, List<NmeaSetMessage>>? multiSetMessages)
    {
        if (multiSetMessages == null)
        {
            return;
        }

        List<NmeaMessageSource> staleKeys = new();
        foreach (var (key, nmeaMessages) in multiSetMessages)
        {
            // One stale message drops the whole source list, and break stops checking that list
            // once one is found.
            foreach (var nmeaMessage in nmeaMessages)
            {
                if (IsStale(nmeaMessage))
                {
                    staleKeys.Add(key);
                    break;
                }
            }
        }

        foreach (var key in staleKeys)
        {
            multiSetMessages.Remove(key);
        }
    }

    /// <summary>
    /// Orders by UTC time, then receive time, then insertion time. Nullable.Compare puts a missing
    /// value below any present one, so an entry without UTC time is older than any entry with one.
    /// </summary>
    private record Timestamps(DateTime? UtcTime, DateTime? ReceiveTime, DateTime SetTime) : IComparable, IComparable<Timestamps>
    {
        public DateTime? ReceiveTime { get; } = ReceiveTime;
        public DateTime SetTime { get; } = SetTime;
        public DateTime? UtcTime { get; } = UtcTime;

        public int CompareTo(object? obj)
        {
            if (obj is null)
            {
                return 1;
            }

            if (ReferenceEquals(this, obj))
            {
                return 0;
            }

            if (obj is not Timestamps other)
            {
                throw new ArgumentException("Object must be of type Timestamps");
            }

            return CompareTo(other);
        }

        public int CompareTo(Timestamps? other)
        {
            if (ReferenceEquals(this, other))
                return 0;

            if (other == null)
                return 1;

            var nmeaTimeCompare = Nullable.Compare(UtcTime, other.UtcTime);
            if (nmeaTimeCompare != 0)
                return nmeaTimeCompare;

            var receiveTimeCompare = Nullable.Compare(ReceiveTime, other.ReceiveTime);
            if (receiveTimeCompare != 0)
                return receiveTimeCompare;

            return SetTime.CompareTo(other.SetTime);
        }

        /// <summary>
        /// Comparer&lt;Timestamps&gt;.Default handles null operands and otherwise calls
        /// CompareTo(Timestamps).
        /// </summary>
        public static bool operator >(Timestamps left, Timestamps right)
        {
            return Comparer<Timestamps>.Default.Compare(left, right) > 0;
        }

        public static bool operator >=(Timestamps left, Timestamps right)
        {
            return Comparer<Timestamps>.Default.Compare(left, right) >= 0;
        }

        public static bool operator <(Timestamps left, Timestamps right)
        {
            return Comparer<Timestamps>.Default.Compare(left, right) < 0;
        }

        public static bool operator <=(Timestamps left, Timestamps right)
        {
            return Comparer<Timestamps>.Default.Compare(left, right) <= 0;
        }
    }

    /// <summary>
    /// Pairs a parsed sentence with the timestamps captured when it entered a set.
    /// </summary>
    private record NmeaSetMessage(NmeaString NmeaString, Timestamps Timestamps);
}
