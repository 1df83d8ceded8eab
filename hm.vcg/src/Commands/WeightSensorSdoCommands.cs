/*
 * Maps a weight sensor's SDO sub-indexes onto device properties and settings, decodes the sensor's
 * SDO replies into them, and changes which of them the parent device shows when the grain gage
 * type changes. The constructor registers every value once, with its sub-index, validator,
 * formatter, units and info or diagnostic groupings. ProcessSdoReply turns the first four bytes of
 * a reply into the matching property's value, then marks the reply handled and completes the
 * pending command. CompleteSdoWriteCommand follows writes of some sub-indexes with a read of a
 * value derived from them. OnGrainGageTypeChanged first unregisters a shared set of entries and
 * resets the evacuation delay range, then registers entries again and swaps validators per gage
 * type.
 */
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.DeviceProperties;
using static ELBELIA.Devices.VCG.VCG.Sdo;
using DorneBex.Core;
using DorneBex.Core.Extensions;
using DorneBex.Core.Units;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    /// <summary>
    /// Bound to Sdo.WeightSensorIndex through the base class, so every read and reply here
    /// addresses sub-indexes of that one SDO index, cast to and from the WeightSensor enum.
    /// </summary>
    public class WeightSensorSdoCommands: SDOCommand<IVCGDevice, WeightSensor>, IGrainGageTypeMonitor
    {
        /// <summary>
        /// Passes the weight sensor index and the WeightSdo command key to the base, then registers
        /// each property or setting against its WeightSensor sub-index. Some registrations also
        /// chain AsInfo or AsDiagnostic, which OnGrainGageTypeChanged later removes or adds again.
        /// </summary>
        public WeightSensorSdoCommands(IVCGDevice grainGageDevice, ILoggerFactory loggerFactory)
            : base(Sdo.WeightSensorIndex, (int)H2VCGCommandKeys.WeightSdo, grainGageDevice, loggerFactory)
        {
            // Given RetrieveMinimumWeightThreshold as its query function, so a query issues a
            // device read and the value arrives through the MinWeightThreshold case of
            // ProcessSdoReply; writes of ChamberHeadRoom or FullBucketWeight also trigger that
            // read.
            MinimumWeightThreshold = RegisterProperty<double>(WeightSensor.MinWeightThreshold, nameof(MinimumWeightThreshold), ELBELIA.Devices.Properties.Resource.MinimumWeightThreshold,
                ELBELIA.Devices.Properties.Resource.MinimumWeightThreshold_Description, RetrieveMinimumWeightThreshold, false, GrainGageDataUnits.WeightDataSourceValidator, GrainGageDataUnits.WeightDataSourceFormatter, GrainGageDataUnits.WeightDataSourceUnits, 900)
                .AsInfo(ReservedPropertyGroupings.ChamberInfoGrouping);

            // The reply for this sub-index is decoded as a 32-bit integer in ProcessSdoReply
            // before it is set on this double setting.
            FullChamberWeight = RegisterSetting<double, int>(WeightSensor.FullChamberWeight, nameof(FullChamberWeight), ELBELIA.Devices.Properties.Resource.FullChamberWeightProperty, 
                ELBELIA.Devices.Properties.Resource.FullChamberWeightDescription, null, true, GrainGageDataUnits.WeightDataSourceValidator, GrainGageDataUnits.WeightDataSourceFormatter, GrainGageDataUnits.WeightDataSourceUnits, 1770)
                .AsInfo(ReservedPropertyGroupings.ChamberInfoGrouping);

            // Limited to 1 through 4 load cells. ResetGrainGageSettings unregisters it as a
            // setting, and only the Generic gage type registers it again.
            LoadCellCount = RegisterSetting<int>(WeightSensor.LoadCellCount, nameof(LoadCellCount), ELBELIA.Devices.Properties.Resource.AnalogLoadCellCountPropertyDisplayName, 
                Properties.Resources.WeightSensorSdoCommands_WeightSensorSdoCommands_Number_of_loadcells_included_in_the_weight_total, ReservedPropertyGroupings.WeightSensorGrouping,
                    null, true, new NumericPropertyValueValidator(1, 4), new NumericValueFormatter()).AsInfo(ReservedPropertyGroupings.SensorInfo);

            // Accepts 800 to 2500 ms in steps of 100; the Generic gage type replaces this
            // validator with one allowing up to 6000 ms.
            WeighTime = RegisterSetting<int>(WeightSensor.WeighTime, nameof(WeighTime), ELBELIA.Devices.Properties.Resource.WeighTime, ELBELIA.Devices.Properties.Resource.WeighTime_Description, ReservedPropertyGroupings.WeightSensorGrouping, null, false,
                new NumericPropertyValueValidator(800, 2500) {IncrementSize = 100}, new NumericValueFormatter(), new DevicePropertyUnits(Unit.Milliseconds), 1000);

            // The reply is read as an integer and any value of 1 or more becomes true, so 0 or a
            // negative value reads as disabled.
            SlopeAndMotionCompensationEnabled = RegisterSetting<bool>(WeightSensor.SlopeAndMotionEnabled, nameof(SlopeAndMotionCompensationEnabled), ELBELIA.Devices.Properties.Resource.AnalogSlopeAndMotionCompensationPropertyDisplayName,
                ELBELIA.Devices.Properties.Resource.SlopeAndMotionCompensationEnabled_Description, ReservedPropertyGroupings.WeightSensorGrouping, null, false, null, new EnableDisableBooleanFormatter(), null, true);

            // Coefficient replies are decoded as single-precision floats, unlike the
            // integer-encoded weights.
            LoadCell1Coefficient = RegisterSetting<double>(WeightSensor.LoadCell1Coefficient, nameof(LoadCell1Coefficient), ELBELIA.Devices.Properties.Resource.AnalogLoadCell1CoefficientPropertyDisplayName, Properties.Resources.WeightSensorSdoCommands_WeightSensorSdoCommands_LoadCell1Coefficient,
                ReservedPropertyGroupings.WeightSensorGrouping, null, false, VCGProperties.DefaultFloatValidator, VCGProperties.DefaultFloatFormatter).AsInfo(ReservedPropertyGroupings.SensorInfo);

            LoadCell2Coefficient = RegisterSetting<double>(WeightSensor.LoadCell2Coefficient, nameof(LoadCell2Coefficient), ELBELIA.Devices.Properties.Resource.AnalogLoadCell2CoefficientPropertyDisplayName, Properties.Resources.WeightSensorSdoCommands_WeightSensorSdoCommands_LoadCell2Coefficient,
                ReservedPropertyGroupings.WeightSensorGrouping, null, false, VCGProperties.DefaultFloatValidator, VCGProperties.DefaultFloatFormatter).AsInfo(ReservedPropertyGroupings.SensorInfo);

            // Registered without an info grouping here; the Generic gage type adds it as a setting
            // and as sensor info.
            LoadCell4Coefficient = RegisterSetting<double>(WeightSensor.LoadCell4Coefficient, nameof(LoadCell4Coefficient),
                ELBELIA.Devices.Properties.Resource.AnalogLoadCell4CoefficientPropertyDisplayName, Properties.Resources.WeightSensorSdoCommands_WeightSensorSdoCommands_LoadCell3Coefficient, ReservedPropertyGroupings.WeightSensorGrouping,
                null, false, VCGProperties.DefaultFloatValidator, VCGProperties.DefaultFloatFormatter);

            // The validator allows 0 to 32767; the reply is decoded as a 32-bit integer.
            WeightTareWarningThreshold = RegisterSetting<double, int>(WeightSensor.WeightTareWarningThreshold, nameof(WeightTareWarningThreshold), ELBELIA.Devices.Properties.Resource.AnalogWeightTareWarningPropertyDisplayName,
                ELBELIA.Devices.Properties.Resource.WeightTareWarningThreshold_Description, ReservedPropertyGroupings.WeightSensorGrouping,
                false, new DecimalPropertyValueValidator(0, 32767, 3), VCGProperties.DefaultFloatFormatter, GrainGageDataUnits.WeightDataSourceUnits, 227);

            // Accepts 1 to 20 Hz and is grouped under system settings rather than the weight
            // sensor grouping; the Generic gage type unregisters it.
            RealTimeStreamingRate = RegisterSetting<int>(WeightSensor.RealTimeStreamingRate, nameof(RealTimeStreamingRate), ELBELIA.Devices.Properties.Resource.RegisterProperties_Real_Time_Streaming_Rate_DisplayName,
                ELBELIA.Devices.Properties.Resource.The_rate_at_which_real_time_weight_readings_are_made_during_harvest_Description, VCGPropertyGroups.SystemSettings, null, true,
                new NumericPropertyValueValidator(1, 20), null, new DevicePropertyUnits(Unit.Hertz), 20);

            // This first range of 1000 to 30000 ms is replaced by OverrideEvecautionDelay on each
            // type change and on each evacuation delay reply, and again by the ELWS and Generic
            // cases.
            EvacuationDelay = RegisterSetting<int>(WeightSensor.EvacuationDelay, nameof(EvacuationDelay), ELBELIA.Devices.Properties.Resource.H2Device_EvacuationTime,
                ELBELIA.Devices.Properties.Resource.Evacuation_Time_Description, ReservedPropertyGroupings.WeightSensorGrouping, null, false, new NumericPropertyValueValidator(1000, 30000) {IncrementSize = 100},
                units: VCGProperties.Milliseconds , defaultValue: 3000);

            // The display name is the shared QTare description with " PW" appended. The raw reply
            // is divided by 10000, so a raw 12345 is shown as 1.2345.
            QTarePW = RegisterProperty<double>(WeightSensor.QTare, nameof(QTarePW), ELBELIA.Devices.Properties.Resource.AnalogQTarePropertyDescription + " PW", formatter: VCGProperties.DefaultFloatFormatter).AsInfo(ReservedPropertyGroupings.SensorInfo).AsDiagnostic(ReservedPropertyGroupings.WeightCategory);

            // Same encoding and scaling as QTarePW, labeled " TW" and placed in the test weight
            // diagnostic category.
            QTareTW = RegisterProperty<double>(WeightSensor.QTareTW, nameof(QTareTW), ELBELIA.Devices.Properties.Resource.AnalogQTarePropertyDescription + " TW", formatter: VCGProperties.DefaultFloatFormatter)
                .AsInfo(ReservedPropertyGroupings.SensorInfo).AsDiagnostic(ReservedPropertyGroupings.TestWeightCategory);

            // Decoded from the reply as a single-precision float.
            SlopeAndMotion1GValue = RegisterSetting<double>(WeightSensor.SlopeAndMotion1GValue, nameof(SlopeAndMotion1GValue), ELBELIA.Devices.Properties.Resource.AnalogSlopeAndMotion1GVoltagePropertyDescription, ELBELIA.Devices.Properties.Resource.AnalogSlopeAndMotion1GVoltagePropertyDescription,  ReservedPropertyGroupings.WeightSensorGrouping,
                null, true, VCGProperties.DefaultFloatValidator, VCGProperties.DefaultFloatFormatter, new DevicePropertyUnits(Unit.Millivolts, Unit.Volts, Unit.Volts)).AsDiagnostic(ReservedPropertyGroupings.WeightCategory).AsInfo(ReservedPropertyGroupings.SensorInfo);

            // Unlike the other registrations, AsInfo here is also given the Device. The reply is
            // decoded as a float, not as an integer.
            WeightTare = RegisterProperty<double>(WeightSensor.WeightTare, nameof(WeightTare), ELBELIA.Devices.Properties.Resource.AnalogWeightTarePropertyDescription,
                validator: GrainGageDataUnits.WeightDataSourceValidator, formatter: GrainGageDataUnits.WeightDataSourceFormatter, units: GrainGageDataUnits.WeightDataSourceUnits,
                defaultValue: 0).AsInfo(Device, ReservedPropertyGroupings.SensorInfo).AsDiagnostic(ReservedPropertyGroupings.WeightCategory);

            // Accepts 0 to 100 percent in steps of 5, default 25. A completed write of it triggers
            // a fresh read of the minimum weight threshold.
            ChamberHeadRoom = RegisterSetting<int>(WeightSensor.ChamberHeadRoom, nameof(ChamberHeadRoom), ELBELIA.Devices.Properties.Resource.ChamberHeadRoom,
                ELBELIA.Devices.Properties.Resource.ChamberHeadRoomDescription, ReservedPropertyGroupings.WeightSensorGrouping, null, false, new NumericPropertyValueValidator(0, 100) {IncrementSize = 5},
                units: VCGProperties.Percent, defaultValue: 25);

            // Read on demand through RetrieveTripWeightThreshold and reread after each
            // TripCapacity write. A negative reply raises a device warning but is still passed on
            // to this property.
            WeightTripThreshold = RegisterProperty<double>(WeightSensor.WeightTripThreshold, nameof(WeightTripThreshold), Properties.Resources.WeightSensorSdoCommands_WeightSensorSdoCommands_Trip_Weight_Threshold, queryFunc: RetrieveTripWeightThreshold,
                validator: new DecimalPropertyValueValidator(0, 45000, 2), formatter: new DecimalValueFormatter(4, 2), units: GrainGageDataUnits.WeightDataSourceUnits).AsInfo(ReservedPropertyGroupings.ChamberInfoGrouping).AsDiagnostic(ReservedPropertyGroupings.LevelCategory);

            // Accepts 0 to 1500 ms in steps of 100.
            ImpactDelay = RegisterSetting<int>(WeightSensor.ImpactDelay, nameof(ImpactDelay), ELBELIA.Devices.Properties.Resource.Impact_Delay_DisplayName, ELBELIA.Devices.Properties.Resource.The_time_after_the_isolation_gate_opens_before_a_weight_trip_is_allowed_to_occur_Discription,
                null, null, false, new NumericPropertyValueValidator(0, 1500) {IncrementSize = 100}, units: VCGProperties.Milliseconds);

            // A completed write of this setting triggers a fresh read of the minimum weight
            // threshold, the same as ChamberHeadRoom.
            FullBucketWeight = RegisterSetting<double, int>(WeightSensor.FullBucketWeight, nameof(FullBucketWeight), ELBELIA.Devices.Properties.Resource.FullBucketWeightProperty, 
                ELBELIA.Devices.Properties.Resource.FullBucketWeightDescription, null, true, GrainGageDataUnits.WeightDataSourceValidator, GrainGageDataUnits.WeightDataSourceFormatter, GrainGageDataUnits.WeightDataSourceUnits, 9000)
                .AsInfo(ReservedPropertyGroupings.ChamberInfoGrouping);

            // Accepts 10 to 150 percent in steps of 10, default 25. A completed write triggers a
            // fresh read of WeightTripThreshold.
            TripCapacity = RegisterSetting<int>(WeightSensor.TripCapacity, nameof(TripCapacity), ELBELIA.Devices.Properties.Resource.TripCapacity,
                ELBELIA.Devices.Properties.Resource.TripCapacityDescription, ReservedPropertyGroupings.WeightSensorGrouping, null, false, new NumericPropertyValueValidator(10, 150) {IncrementSize = 10},
                units: VCGProperties.Percent, defaultValue: 25).AsInfo(ReservedPropertyGroupings.ChamberInfoGrouping);
        }

        /// <summary>
        /// These get-only properties are assigned once in the constructor. Later code changes only
        /// their registration on the parent and their validators, never the instances.
        /// </summary>
        public DeviceSetting<int> ChamberHeadRoom { get; }
        public DeviceSetting<int> EvacuationDelay { get; }
        public DeviceSetting<double> FullBucketWeight { get; }
        public DeviceSetting<double> FullChamberWeight { get; }
        public DeviceSetting<int> ImpactDelay { get; }
        public DeviceSetting<double> LoadCell1Coefficient { get; }
        public DeviceSetting<double> LoadCell2Coefficient { get; }
        public DeviceSetting<double> LoadCell4Coefficient { get; }
        public DeviceProperty<int> LoadCellCount { get; }
        public DeviceProperty<double> MinimumWeightThreshold { get; }
        public DeviceProperty<double> QTarePW { get; }
        public DeviceProperty<double> QTareTW { get; }
        public DeviceSetting<int> RealTimeStreamingRate { get; }
        public DeviceSetting<double> SlopeAndMotion1GValue { get; }
        public DeviceSetting<bool> SlopeAndMotionCompensationEnabled { get; }
        public DeviceSetting<int> TripCapacity { get; }
        public DeviceSetting<int> WeighTime { get; }
        public DeviceProperty<double> WeightTare { get; }
        public DeviceSetting<double> WeightTareWarningThreshold { get; }
        public DeviceProperty<double> WeightTripThreshold { get; }

        /// <summary>
        /// Unregisters a shared set of entries, resets the evacuation delay range, and then
        /// re-registers entries for the new type. Reset must come first so the per-type cases start
        /// from the same reduced set and their validator changes are not overwritten. The reset
        /// does not touch every entry, so anything a case unregisters beyond that set stays removed
        /// after a later type change.
        /// </summary>
        public void OnGrainGageTypeChanged(IVCGDevice gg, DevicePropertyChangedEventArgs<GrainGageType> e)
        {
            // Device must be a ComponentContainer here; any other type makes this cast throw
            // InvalidCastException.
            var parent = (ComponentContainer)Device;

            ResetGrainGageSettings();
            // Sets the evacuation delay range from developer mode. It runs before the switch so
            // that the ELWS and Generic cases can replace it.
            OverrideGrainGageSettings();

            switch (e.NewValue)
            {
                // ELWS keeps slope and motion compensation as a setting, removes the test weight
                // tare diagnostic and trip threshold info, and caps evacuation delay at 15000 ms.
                case GrainGageType.ELWS:
                    SlopeAndMotionCompensationEnabled.AsSetting(ReservedPropertyGroupings.WeightSensorGrouping);
                    QTarePW.AsDiagnostic(ReservedPropertyGroupings.WeightCategory);
                    SlopeAndMotion1GValue.AsDiagnostic(ReservedPropertyGroupings.WeightCategory);
                    parent.UnregisterDiagnostic(QTareTW);
                    parent.UnregisterInfo(WeightTripThreshold);
                    EvacuationDelay.Validator = new NumericPropertyValueValidator(1000, 15000) { IncrementSize = 100 };
                    break;

                // Generic shows the load cell count and fourth coefficient, and marks slope and
                // motion compensation as advanced. It removes the bucket, trip and streaming-rate
                // entries, allows evacuation delays down to 0 ms, and allows weigh times up to
                // 6000 ms.
                case GrainGageType.Generic:
                    QTarePW.AsDiagnostic(ReservedPropertyGroupings.WeightCategory);
                    SlopeAndMotionCompensationEnabled.AsSetting(ReservedPropertyGroupings.WeightSensorGrouping);
                    SlopeAndMotionCompensationEnabled.Advanced = true;
                    SlopeAndMotion1GValue.AsDiagnostic(ReservedPropertyGroupings.WeightCategory);
                    LoadCellCount.AsSetting(ReservedPropertyGroupings.WeightSensorGrouping);
                    LoadCell4Coefficient.AsSetting(ReservedPropertyGroupings.WeightSensorGrouping).AsInfo(ReservedPropertyGroupings.SensorInfo);
                    parent.UnregisterInfo(FullBucketWeight);
                    parent.UnregisterInfo(WeightTripThreshold);
                    parent.UnregisterInfo(TripCapacity);
                    EvacuationDelay.Validator = new NumericPropertyValueValidator(0, 30000) { IncrementSize = 100 };
                    parent.UnregisterSetting(RealTimeStreamingRate);
                    WeighTime.Validator = new NumericPropertyValueValidator(800, 6000) { IncrementSize = 100 };
                    // Collects every property in every group of the chamber info category and
                    // unregisters each one from that grouping. If the category or its groups are
                    // missing, the null checks fall back to an empty sequence and nothing is
                    // removed.
                    foreach (var info in parent.Info.FirstOrDefault(p => p.CategoryName == ReservedPropertyGroupings.ChamberInfoGrouping.CategoryName)?.PropertyGroups?.SelectMany(g => g.Properties) ?? Enumerable.Empty<IDeviceProperty>())
                    {
                        parent.UnregisterInfo(info, ReservedPropertyGroupings.ChamberInfoGrouping);
                    }

                    break;

                // Stationary adds nothing back, so every entry that ResetGrainGageSettings removed
                // stays unregistered.
                case GrainGageType.Stationary:
                    break;

                // Every other type restores the chamber info, the weight sensor settings and the
                // tare and slope diagnostics that ResetGrainGageSettings removed.
                default:
                    MinimumWeightThreshold.AsInfo(ReservedPropertyGroupings.ChamberInfoGrouping);
                    FullChamberWeight.AsInfo(ReservedPropertyGroupings.ChamberInfoGrouping);
                    ChamberHeadRoom.AsSetting(ReservedPropertyGroupings.WeightSensorGrouping);
                    SlopeAndMotionCompensationEnabled.AsSetting(ReservedPropertyGroupings.WeightSensorGrouping);
                    TripCapacity.AsSetting(ReservedPropertyGroupings.WeightSensorGrouping);
                    QTarePW.AsDiagnostic(ReservedPropertyGroupings.WeightCategory);
                    SlopeAndMotion1GValue.AsDiagnostic(ReservedPropertyGroupings.WeightCategory);
                    QTareTW.AsDiagnostic(ReservedPropertyGroupings.TestWeightCategory);
                    break;
            }
        }

        /// <summary>
        /// Issues a device read of the sub-index; the property itself is updated later, when
        /// ProcessSdoReply handles the reply.
        /// </summary>
        public Task RetrieveMinimumWeightThreshold()
        {
            return Read(WeightSensor.MinWeightThreshold);
        }

        /// <summary>
        /// Issues a device read of the trip threshold sub-index; the value is set when the reply is
        /// processed.
        /// </summary>
        public Task RetrieveTripWeightThreshold()
        {
            return Read(WeightSensor.WeightTripThreshold);
        }

        /// <summary>
        /// Lets the base finish the write, then for some weight sensor sub-indexes reads back a
        /// value derived from them. Example: a TripCapacity write is followed by a
        /// WeightTripThreshold read.
        /// </summary>
        protected override async Task CompleteSdoWriteCommand(CanDataReceivedEventArgs args)
        {
            await base.CompleteSdoWriteCommand(args);

            // Writes to other SDO indexes get no follow-up read.
            if (args.Data.GetUniversalCommandId() != Sdo.WeightSensorIndex)
            {
                return;
            }

            switch ((WeightSensor) args.Data.SubIndex)
            {
                case WeightSensor.TripCapacity:
                    // The follow-up read is started on the thread pool and not awaited, so this
                    // method returns without waiting for it; any failure is handed to
                    // SafeFireAndForget with the Logger.
                    Task.Run(() => Read(WeightSensor.WeightTripThreshold)).SafeFireAndForget(Logger);
                    break;

                case WeightSensor.ChamberHeadRoom:
                case WeightSensor.FullBucketWeight:
                    // Both head room and bucket weight writes lead to the same read of the minimum
                    // weight threshold.
                    Task.Run(() => Read(WeightSensor.MinWeightThreshold)).SafeFireAndForget(Logger);
                    break;
            }
        }

        /// <summary>
        /// Picks the property by sub-index and decodes the first four bytes of the payload at
        /// offset 0 with Forward endianness, as a 32-bit integer or a single-precision float
        /// depending on the case. An unknown sub-index is logged and leaves the reply unhandled,
        /// and no command is completed for it.
        /// </summary>
        protected override async ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
        {
            var data = args.Data;

            switch ((WeightSensor)data.SubIndex)
            {
                case WeightSensor.MinWeightThreshold:
                    await MinimumWeightThreshold.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Forward)).ConfigureAwait(false);
                    break;

                case WeightSensor.FullChamberWeight:
                    await FullChamberWeight.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Forward)).ConfigureAwait(false);
                    break;

                case WeightSensor.LoadCellCount:
                    await LoadCellCount.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Forward)).ConfigureAwait(false);
                    break;

                case WeightSensor.WeighTime:
                    await WeighTime.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Forward)).ConfigureAwait(false);
                    break;

                case WeightSensor.SlopeAndMotionEnabled:
                    // Any value of 1 or more means enabled.
                    await SlopeAndMotionCompensationEnabled.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Forward) >= 1).ConfigureAwait(false);
                    break;

                case WeightSensor.LoadCell1Coefficient:
                    await LoadCell1Coefficient.TrySetValueAsync(EndianAwareBitConverter.ToSingle(data.Data, 0, Endianness.Forward)).ConfigureAwait(false);
                    break;


                case WeightSensor.LoadCell2Coefficient:
                    await LoadCell2Coefficient.TrySetValueAsync(EndianAwareBitConverter.ToSingle(data.Data, 0, Endianness.Forward)).ConfigureAwait(false);
                    break;

                case WeightSensor.LoadCell4Coefficient:
                    await LoadCell4Coefficient.TrySetValueAsync(EndianAwareBitConverter.ToSingle(data.Data, 0, Endianness.Forward)).ConfigureAwait(false);
                    break;

                case WeightSensor.WeightTareWarningThreshold:
                    await WeightTareWarningThreshold.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Forward)).ConfigureAwait(false);
                    break;

                case WeightSensor.RealTimeStreamingRate:
                    await RealTimeStreamingRate.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Forward)).ConfigureAwait(false);
                    break;

                case WeightSensor.EvacuationDelay:
                    // The evacuation delay validator is refreshed from the current developer mode
                    // before the reply value is set on the setting.
                    OverrideEvecautionDelay();
                    await EvacuationDelay.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Forward)).ConfigureAwait(false);
                    break;

                case WeightSensor.QTare:
                    // Scales the raw integer down by 10000; for example, a raw 500 becomes 0.05.
                    await QTarePW.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Forward) / 10000D).ConfigureAwait(false);
                    break;

                case WeightSensor.SlopeAndMotion1GValue:
                    await SlopeAndMotion1GValue.TrySetValueAsync(EndianAwareBitConverter.ToSingle(data.Data, 0, Endianness.Forward)).ConfigureAwait(false);
                    break;

                case WeightSensor.WeightTare:
                    await WeightTare.TrySetValueAsync(EndianAwareBitConverter.ToSingle(data.Data, 0, Endianness.Forward)).ConfigureAwait(false);
                    break;

                case WeightSensor.ChamberHeadRoom:
                    await ChamberHeadRoom.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Forward)).ConfigureAwait(false);
                    break;

                case WeightSensor.WeightTripThreshold:
                    // The raw value is kept signed, so the sign check below can see firmware
                    // replies that are negative.
                    var weightTripThreshold = EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Forward);
                    // A negative threshold raises a device warning. The value is still set
                    // afterwards rather than dropped.
                    if (weightTripThreshold <0)
                    {
                        Device.NotifyWarningOccurred(new WarningEventArgs(Properties.Resources.WeightSensorSdoCommands_ProcessSdoReply_Invalid_trip_weight_threshold__Calibration_required_or_trip_point_percentage_is_invalid_));
                    }
                    await WeightTripThreshold.TrySetValueAsync(weightTripThreshold).ConfigureAwait(false);
                    break;

                case WeightSensor.ImpactDelay:
                    await ImpactDelay.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Forward)).ConfigureAwait(false);
                    break;

                case WeightSensor.FullBucketWeight:
                    await FullBucketWeight.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Forward)).ConfigureAwait(false);
                    break;

                case WeightSensor.TripCapacity:
                    await TripCapacity.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Forward)).ConfigureAwait(false);
                    break;

                case WeightSensor.QTareTW:
                    await QTareTW.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Forward) / 10000D).ConfigureAwait(false);
                    break;

                default:
                    // Returning here skips setting Handled and skips CompleteCommand for
                    // sub-indexes this class does not map.
                    Logger.LogError("Received invalid or unsupported weight sensor SDO sub index {0}", data.SubIndex);
                    return;
            }

            // Reached only after a known sub-index was applied; the reply is marked handled before
            // the pending command completes.
            args.Handled = true;
            await CompleteCommand().ConfigureAwait(false);
        }

        /// <summary>
        /// Removes the chamber info entries, the weight sensor settings, and the tare, slope and
        /// trip diagnostics that the gage type cases add back selectively. It does not touch
        /// validators or the Generic-only removals of bucket weight, trip capacity info or
        /// streaming rate.
        /// </summary>
        protected void ResetGrainGageSettings()
        {
            var parent = (ComponentContainer)Device;
            parent.UnregisterInfo(FullChamberWeight, ReservedPropertyGroupings.ChamberInfoGrouping);
            parent.UnregisterInfo(MinimumWeightThreshold, ReservedPropertyGroupings.ChamberInfoGrouping);
            parent.UnregisterSetting(ChamberHeadRoom);
            parent.UnregisterSetting(SlopeAndMotionCompensationEnabled);
            parent.UnregisterSetting(TripCapacity);
            parent.UnregisterDiagnostic(WeightTripThreshold);
            parent.UnregisterDiagnostic(QTareTW);
            parent.UnregisterDiagnostic(QTarePW);
            parent.UnregisterDiagnostic(SlopeAndMotion1GValue);
            parent.UnregisterSetting(LoadCell4Coefficient);
            parent.UnregisterInfo(LoadCell4Coefficient);
            parent.UnregisterSetting(LoadCell4Coefficient);
            parent.UnregisterSetting(LoadCellCount);
        }

        /// <summary>
        /// Developer mode allows evacuation delays from 100 ms, and normal mode from 1000 ms, both
        /// up to 30000 ms in steps of 100. For example, 500 ms falls within the developer mode
        /// range only.
        /// </summary>
        private void OverrideEvecautionDelay()
        {
            if (Device.IsDeveloperModeActive)
            {
                EvacuationDelay.Validator = new NumericPropertyValueValidator(100, 30000) { IncrementSize = 100 };
            }
            else
            {
                EvacuationDelay.Validator = new NumericPropertyValueValidator(1000, 30000) { IncrementSize = 100 };
            }
        }

        /// <summary>
        /// Currently only restores the evacuation delay range; called on each grain gage type
        /// change, before the per-type cases.
        /// </summary>
        private void OverrideGrainGageSettings()
        {
            OverrideEvecautionDelay();
        }
    }
}
