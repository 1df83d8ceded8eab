/*
 * Reads a device's list of grain types over SDO and publishes three lists: the types the device
 * reports, the GrainModel enum values it does not report, and both merged.
 * QueryGrainTypeInformation drives the exchange by reading the count, then one model identifier
 * per slot, then up to four name parts per slot. Replies come back through ProcessSdoReply, which
 * fills a per-slot working tuple array and copies finished values into the GrainTypeInformation
 * list that the properties expose. Each SDO sub-index carries the slot number in its high nibble
 * and the field code in its low nibble. Name-part reads go one at a time, and each waits on a
 * TaskCompletionSource that ParseNamePart completes with whether another part follows.
 */
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.DeviceProperties;
using static ELBELIA.Devices.VCG.VCG.Sdo;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ELBELIA.Devices.VCG.Commands
{
    public class MoistureGrainTypeDiscoverySdoCommands : SDOCommand<IVCGDevice, MoistureGrainTypeDiscovery>
    {
        /// <summary>
        /// Raised only at the end of a full device read, when the supported or unsupported property
        /// now holds a different object reference than before that read.
        /// </summary>
        public event EventHandler? GrainTypeInformationListsChanged;

        public MoistureGrainTypeDiscoverySdoCommands(IVCGDevice grainGageDevice, ILoggerFactory loggerFactory) : base(Sdo.MoistureGrainTypeDiscoveryIndex, (int)H2VCGCommandKeys.MoistureGrainTypeDiscovery, grainGageDevice, loggerFactory)
        {
            Timeout = 2000;

            // The 0..15 range keeps every slot number, from 1 up to the count, inside the four-bit
            // high nibble of the sub-index used for per-slot reads.
            SupportedGrainTypeCountProperty = RegisterProperty<uint>(MoistureGrainTypeDiscovery.SupportedGrainTypeCount, nameof(SupportedGrainTypeCountProperty),
                                                                     Properties.Resources.MoistureGrainTypeDiscoverySdoCommands_Supported_Grain_Model_Count, null, null, false,
                                                                     new NumericPropertyValueValidator<uint>(0, 15), NumericValueFormatter.Default, null, 0u)
                                                    .AsDiagnostic(ReservedPropertyGroupings.MoistureCategory)
                                                    .AsInfo(ReservedPropertyGroupings.SensorInfo);

            // The three list properties use keys counted down from byte.MaxValue and are never
            // sent as sub-indices. Each one's query delegate is QueryGrainTypeInformation, so
            // querying any of them refreshes all three.
            SupportedGrainTypeInformationProperty = RegisterProperty<IEnumerable<GrainTypeInformation>>((MoistureGrainTypeDiscovery)byte.MaxValue, nameof(SupportedGrainTypeInformationProperty),
                                                                                                        Properties.Resources.MoistureGrainTypeDiscoverySdoCommands_Supported_Grain_Models,
                                                                                                        null, QueryGrainTypeInformation,
                                                                                                        false, new NoOpDevicePropertyValueValidator<IReadOnlyList<GrainTypeInformation>>(), new GrainTypeInformationListFormatter())
                                                    .AsDiagnostic(ReservedPropertyGroupings.MoistureCategory)
                                                    .AsInfo(ReservedPropertyGroupings.SensorInfo);
            UnsupportedGrainTypeInformationProperty = RegisterProperty<IEnumerable<GrainTypeInformation>>((MoistureGrainTypeDiscovery)byte.MaxValue - 1, nameof(UnsupportedGrainTypeInformationProperty),
                                                                                                        Properties.Resources.MoistureGrainTypeDiscoverySdoCommands_Unsupported_Grain_Models,
                                                                                                        null, QueryGrainTypeInformation,
                                                                                                        false, new NoOpDevicePropertyValueValidator<IReadOnlyList<GrainTypeInformation>>(), new GrainTypeInformationListFormatter())
                                                    .AsDiagnostic(ReservedPropertyGroupings.MoistureCategory)
                                                    .AsInfo(ReservedPropertyGroupings.SensorInfo);
            AvailableGrainTypeInformationProperty = RegisterProperty<IEnumerable<GrainTypeInformation>>((MoistureGrainTypeDiscovery)byte.MaxValue - 2, nameof(AvailableGrainTypeInformationProperty),
                                                                                                        Properties.Resources.MoistureGrainTypeDiscoverySdoCommands_Available_Grain_Models,
                                                                                                        null, QueryGrainTypeInformation,
                                                                                                        false, new NoOpDevicePropertyValueValidator<IReadOnlyList<GrainTypeInformation>>(), new GrainTypeInformationListFormatter())
                                                    .AsDiagnostic(ReservedPropertyGroupings.MoistureCategory)
                                                    .AsInfo(ReservedPropertyGroupings.SensorInfo);

            // The count sorts first, and the three lists share the next position.
            SupportedGrainTypeCountProperty.SortOrder = 1;
            SupportedGrainTypeInformationProperty.SortOrder = 2;
            UnsupportedGrainTypeInformationProperty.SortOrder = 2;
            AvailableGrainTypeInformationProperty.SortOrder = 2;
        }

        public DeviceProperty<uint> SupportedGrainTypeCountProperty { get; }

        public DeviceProperty<IEnumerable<GrainTypeInformation>> SupportedGrainTypeInformationProperty { get; }
        public DeviceProperty<IEnumerable<GrainTypeInformation>> UnsupportedGrainTypeInformationProperty { get; }
        public DeviceProperty<IEnumerable<GrainTypeInformation>> AvailableGrainTypeInformationProperty { get; }

        public uint SupportedGrainModelCount => SupportedGrainTypeCountProperty.Value;

        public IEnumerable<GrainTypeInformation> SupportedGrainTypeInformation => SupportedGrainTypeInformationProperty.Value;

        public IEnumerable<GrainTypeInformation> UnsupportedGrainTypeInformation => UnsupportedGrainTypeInformationProperty.Value;

        public IEnumerable<GrainTypeInformation> AvailableGrainTypeInformation => AvailableGrainTypeInformationProperty.Value;

        (GrainModel model, string? name1, string? name2, string? name3, string? name4)[]? _supportedGrainTypeInformationWorkingCache;
        /// <summary>
        /// Result list with one entry per slot. Its entries are updated in place as replies arrive,
        /// and it is kept between queries so that later queries can skip reading the device again.
        /// </summary>
        List<GrainTypeInformation>? _supportedGrainTypeInformationCache;
        /// <summary>
        /// Enum-derived list of every known grain type, built once on first query and reused as the
        /// universe for the unsupported and available lists.
        /// </summary>
        IEnumerable<GrainTypeInformation>? _enumGrainTypeInformationCache;
        /// <summary>
        /// Set only while a name-part read is pending. ParseNamePart completes it with true when
        /// another part of the same name should be requested.
        /// </summary>
        TaskCompletionSource<bool>? _queryNextNamePartEvent;

        /// <summary>
        /// Reallocates both caches when either is missing or the count changed, and otherwise keeps
        /// the existing entries. Because a full query nulls the working array at its end, every
        /// full query starts from fresh caches. For a count of 3 this makes three (0, null, null,
        /// null, null) tuples and three new GrainTypeInformation objects.
        /// </summary>
        void TryAllocateResultCaches(int count)
        {
            if (_supportedGrainTypeInformationCache is null ||
                _supportedGrainTypeInformationWorkingCache is null ||
                _supportedGrainTypeInformationCache.Count != count)
            {
                _supportedGrainTypeInformationWorkingCache = new (GrainModel, string?, string?, string?, string?)[count];
                _supportedGrainTypeInformationCache = new(count);

                for (int i = 0; i < count; i++)
                {
                    // Model 0 marks a slot whose identifier has not arrived yet; ProcessSdoReply
                    // waits until no slot is 0 before copying models over.
                    _supportedGrainTypeInformationWorkingCache[i] = (0, null, null, null, null);
                    _supportedGrainTypeInformationCache.Add(new());
                }
            }
        }

        /// <summary>
        /// Picks one of three paths: reuse cached results, publish an empty supported list when the
        /// device reports zero types, or read every slot from the device.
        /// </summary>
        private async Task QueryGrainTypeInformation()
        {
            // Kept so the end of a full read can tell by reference whether the published lists
            // were replaced.
            var oldSupported = SupportedGrainTypeInformation;
            var oldUnsupported = UnsupportedGrainTypeInformation;

            if (_enumGrainTypeInformationCache is null)
            {
                var grainModelEnumValues = ((GrainModel[])Enum.GetValues(typeof(GrainModel))).Cast<GrainModel>();
                var names = grainModelEnumValues.Select(v => v.GetInvariantName());

                // Enum.GetValues returns values in unsigned order, so a defined 0 comes first;
                // SkipWhile drops only those leading zero entries.
                _enumGrainTypeInformationCache = grainModelEnumValues.Zip(names, (value, invariantName) => (value, invariantName))
                                                                     .SkipWhile(p => p.value == 0)//Skip the invalid value
                                                                     .Select(p => new GrainTypeInformation(p.value, p.invariantName))
                                                                     .ToList();
            }

            // If the device still reports 0 after this query, the count branch below publishes an
            // empty supported list.
            if (SupportedGrainModelCount is 0)
            {
                await SupportedGrainTypeCountProperty.QueryPropertyValue();
            }

            // Cached results are reused when the list length matches the count and the first slot
            // has a model. This holds after a full read, because that read nulls only the working
            // array and keeps the result list.
            if (_supportedGrainTypeInformationCache is not null && 
                _supportedGrainTypeInformationCache.Count == SupportedGrainModelCount && 
                _supportedGrainTypeInformationCache.First().GrainModel is not 0)
            {
                // Except and Union compare entries with GrainTypeInformation's own equality.
                var unsupported = _enumGrainTypeInformationCache.Except(_supportedGrainTypeInformationCache);
                IEnumerable<GrainTypeInformation>? available;

                if (!unsupported.Any())
                {
                    // With nothing unsupported, the unsupported list becomes WithNone applied to
                    // the empty sequence, and the available list is just the supported list.
                    unsupported = unsupported.WithNone().ToList();
                    available = _supportedGrainTypeInformationCache;
                }
                else
                {
                    // The available list merges the supported and unsupported entries, sorted by
                    // GrainModel value.
                    available = _supportedGrainTypeInformationCache.Union(unsupported).OrderBy(i => i.GrainModel);
                }

                await SupportedGrainTypeInformationProperty.TrySetValueAsync(_supportedGrainTypeInformationCache).ConfigureAwait(false);
                await UnsupportedGrainTypeInformationProperty.TrySetValueAsync(unsupported).ConfigureAwait(false);
                await AvailableGrainTypeInformationProperty.TrySetValueAsync(available).ConfigureAwait(false);
            }
            else if (SupportedGrainModelCount is 0)
            {
                // With zero supported types, every enum-derived entry is published as both
                // unsupported and available.
                _supportedGrainTypeInformationCache = Array.Empty<GrainTypeInformation>().WithNone().ToList();
                await SupportedGrainTypeInformationProperty.TrySetValueAsync(_supportedGrainTypeInformationCache).ConfigureAwait(false);
                await UnsupportedGrainTypeInformationProperty.TrySetValueAsync(_enumGrainTypeInformationCache).ConfigureAwait(false);
                await AvailableGrainTypeInformationProperty.TrySetValueAsync(_enumGrainTypeInformationCache).ConfigureAwait(false);
            }
            else
            {
                // Full read: model identifiers for all slots first, then names, so that each
                // slot's entry has its model before its name is filled.
                TryAllocateResultCaches((int)SupportedGrainModelCount);

                for (byte grainTypeRequestIndex = 1; grainTypeRequestIndex <= SupportedGrainModelCount; grainTypeRequestIndex++)
                {
                    byte subIndex = (byte)MoistureGrainTypeDiscovery.GrainTypeModelIdentifier;
                    // Slot number in the high nibble: slot 3 gives 0x30 ORed with the field code,
                    // which ProcessSdoReply splits back apart.
                    subIndex |= (byte)(grainTypeRequestIndex << 4);
                    await Read(subIndex);
                }

                for (byte grainTypeRequestIndex = 1; grainTypeRequestIndex <= SupportedGrainModelCount; grainTypeRequestIndex++)
                {
                    bool moreData = true;
                    // Parts are read in order and the loop stops early once ParseNamePart reports
                    // the last part, so a short name costs fewer reads.
                    for (byte namePart = (byte)MoistureGrainTypeDiscovery.NamePart1; namePart <= (byte)MoistureGrainTypeDiscovery.NamePart4 && moreData; namePart++)
                    {
                        // A new source is created before each Read so the reply to this part
                        // completes this wait and not an earlier one.
                        _queryNextNamePartEvent = new TaskCompletionSource<bool>();
                        byte subIndex = namePart;
                        subIndex |= (byte)(grainTypeRequestIndex << 4);
                        await Read(subIndex);
                        moreData = await _queryNextNamePartEvent.Task;
                    }
                }
                // Cleared so that a later reply passing through ParseNamePart finds no pending
                // source.
                _queryNextNamePartEvent = null;

                await SupportedGrainTypeInformationProperty.TrySetValueAsync(_supportedGrainTypeInformationCache).ConfigureAwait(false);

                var unsupported = _enumGrainTypeInformationCache.Except(_supportedGrainTypeInformationCache);
                // Union of the supported list with every enum entry, ordered by model, so
                // device-reported entries come first among equal items.
                var available = _supportedGrainTypeInformationCache.Union(_enumGrainTypeInformationCache).OrderBy(i => i.GrainModel);
                await UnsupportedGrainTypeInformationProperty.TrySetValueAsync(unsupported).ConfigureAwait(false);
                await AvailableGrainTypeInformationProperty.TrySetValueAsync(available).ConfigureAwait(false);

                // After this, ProcessSdoReply ignores every reply except the count until the next
                // full read reallocates the array.
                _supportedGrainTypeInformationWorkingCache = null;

                // Only references are compared; two lists with equal contents but different
                // objects still raise the event.
                if (!ReferenceEquals(SupportedGrainTypeInformation, oldSupported) ||
                    !ReferenceEquals(UnsupportedGrainTypeInformation, oldUnsupported))
                {
                    GrainTypeInformationListsChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Decodes the reply's sub-index, stores the value in the matching cache slot, then marks
        /// the reply handled and completes the pending command.
        /// </summary>
        protected override async ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
        {
            var msg = args.Data;
            // For sub-index 0x32 the field code is 2 and the slot is 3.
            var subIndex = (MoistureGrainTypeDiscovery)(msg.SubIndex & 0xF);
            var grainTypeRequestIndex = (msg.SubIndex & 0xF0) >> 4;

            // Per-slot replies are dropped without being marked handled when no full read is in
            // progress.
            if (subIndex is not MoistureGrainTypeDiscovery.SupportedGrainTypeCount && _supportedGrainTypeInformationWorkingCache is null)
            {
                return;
            }

            // The && binds before the ||, so a count reply always passes. A per-slot reply passes
            // only when its slot lies in 1..count; any other reply skips the switch but is still
            // marked handled below.
            if (grainTypeRequestIndex > 0 && grainTypeRequestIndex <= SupportedGrainModelCount || subIndex is MoistureGrainTypeDiscovery.SupportedGrainTypeCount)
            {
                switch (subIndex)
                {
                    case MoistureGrainTypeDiscovery.SupportedGrainTypeCount:
                        // The count arrives as a big-endian 32-bit value.
                        await SupportedGrainTypeCountProperty.TrySetValueAsync(EndianAwareBitConverter.ToUInt32(msg.Data, endianness: Endianness.BigEndian), true).ConfigureAwait(false);
                        break;
                    case MoistureGrainTypeDiscovery.GrainTypeModelIdentifier:
                        GrainModel model = (GrainModel)EndianAwareBitConverter.ToUInt32(msg.Data, endianness: Endianness.BigEndian);
                        // Slots are numbered from 1 on the wire and from 0 in the caches.
                        _supportedGrainTypeInformationWorkingCache![grainTypeRequestIndex - 1].model = model;

                        // The copy into the result list happens on the reply that fills the last
                        // zero slot, so no published entry shows a half-updated set of models.
                        if (_supportedGrainTypeInformationWorkingCache!.All(i => i.model is not 0))
                        {
                            for (int i = 0; i < SupportedGrainModelCount; i++)
                            {
                                _supportedGrainTypeInformationCache![i].GrainModel = _supportedGrainTypeInformationWorkingCache![i].model;
                            }
                        }
                        break;
                    case MoistureGrainTypeDiscovery.NamePart1:
                    case MoistureGrainTypeDiscovery.NamePart2:
                    case MoistureGrainTypeDiscovery.NamePart3:
                    case MoistureGrainTypeDiscovery.NamePart4:
                        ParseNamePart(subIndex, grainTypeRequestIndex, msg.Data);
                        break;
                    default:
                        // An unknown field code is logged and returned from without marking the
                        // reply handled or completing the command.
                        Logger.LogError($"Received invalid or unsupported {nameof(MoistureGrainTypeDiscovery)} SDO sub-index: {msg.SubIndex}");
                        return;
                }
            }

            args.Handled = true;
            await CompleteCommand();
        }

        /// <summary>
        /// Stores one ASCII name part for a slot. Once the final part is seen, it joins all parts
        /// into the entry's InvariantName and signals the waiting query loop.
        /// </summary>
        void ParseNamePart(MoistureGrainTypeDiscovery subIndex, int grainTypeRequestIndex, byte[] data)
        {
            string dataValue = Encoding.ASCII.GetString(data);
            int pos = grainTypeRequestIndex - 1;

            // A part is final if its last byte is NUL, which means the name ended inside this
            // part, or if it is part 4. A part like "ABCDEFGH" with no NUL lets the next part be
            // requested.
            bool isLast = dataValue.Last() == '\0' || subIndex == MoistureGrainTypeDiscovery.NamePart4;

            // Trailing NUL padding is removed first, then surrounding whitespace, so a space at
            // the edge of a part is dropped too.
            dataValue = dataValue.Trim('\0').Trim();

            switch (subIndex)
            {
                case MoistureGrainTypeDiscovery.NamePart1:
                    _supportedGrainTypeInformationWorkingCache![pos].name1 = dataValue;
                    break;
                case MoistureGrainTypeDiscovery.NamePart2:
                    _supportedGrainTypeInformationWorkingCache![pos].name2 = dataValue;
                    break;
                case MoistureGrainTypeDiscovery.NamePart3:
                    _supportedGrainTypeInformationWorkingCache![pos].name3 = dataValue;
                    break;
                case MoistureGrainTypeDiscovery.NamePart4:
                    _supportedGrainTypeInformationWorkingCache![pos].name4 = dataValue;
                    break;
            }

            if (isLast)
            {
                // Parts are joined with no separator, and a part that was never read is null,
                // which string concatenation treats as empty. "ABCD", "EF", null and null give
                // "ABCDEF".
                _supportedGrainTypeInformationCache![pos].InvariantName = _supportedGrainTypeInformationWorkingCache![pos].name1 +
                                                                          _supportedGrainTypeInformationWorkingCache![pos].name2 +
                                                                          _supportedGrainTypeInformationWorkingCache![pos].name3 +
                                                                          _supportedGrainTypeInformationWorkingCache![pos].name4;
            }

            // Passes true while more parts follow, so the query loop requests the next part or
            // moves on to the next slot.
            _queryNextNamePartEvent?.TrySetResult(!isLast);
        }
    }
}
