/*
 * Maps the level sensor's SDO sub-indexes onto device settings and properties for a grain gage:
 * thresholds, tares, the overflow sensor, the trip source and the clear delay. Replies are decoded
 * by sub-index into the matching property, after which the command is completed. Which of these
 * items the device shows is rebuilt from the grain gage type, both when the type changes and when
 * the device starts enabling. Once the device is enabled, the trip source is set to a default for
 * that type and stored. The constructor subscribes to the device's Enabling and Enabled events and
 * Dispose removes them, so each instance should be disposed.
 */
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.VCG.Properties;

using DorneBex.Core;

using Microsoft.Extensions.Logging;

using System;
using System.Threading.Tasks;
using DevicePropertyChangedEventArgs = ELBELIA.Devices.DevicePropertyChangedEventArgs<ELBELIA.Devices.VCG.GrainGageType>;
using DeviceProperty = ELBELIA.Devices.DeviceProperties.DeviceProperty<int>;
using LevelSettings = ELBELIA.Devices.VCG.VCG.Sdo.LevelSensor;

namespace ELBELIA.Devices.VCG.Commands
{
    public class LevelSensorSdoCommands : SDOCommand<IH2GrainGage, LevelSettings>, IGrainGageTypeMonitor, IDisposable
    {
        /// <summary>
        /// The numbers are the raw integers a reply carries, and a reply is cast straight to this
        /// enum, so changing a number changes what a reply decodes to.
        /// </summary>
        public enum TripTrigger
        {
            Disabled = 0,

            Left = 1,

            Right = 2,

            LeftOrRight = 3,

            Weight = 4,
        }

        public LevelSensorSdoCommands(IH2GrainGage grainGageDevice, ILoggerFactory loggerFactory)
            : base(sdoIndex: Sdo.LevelSensorIndex, (int)H2VCGCommandKeys.LevelSensor, grainGageDevice, loggerFactory)
        {
            // Thresholds accept 0 to 2000 and tares 0 to 9000; the threshold metadata is shared by
            // all three thresholds, and its count units are reused for the tares.
            var levelThresholdValidator = new NumericPropertyValueValidator(minimumValue: 0, maximumValue: 2000);
            var levelTareValidator = new NumericPropertyValueValidator(minimumValue: 0, maximumValue: 9000);
            var levelAverageMetadata = new DevicePropertyValueMetadata(levelThresholdValidator,
                new DevicePropertyUnits(DorneBex.Core.Units.Unit.Count));

            // Display text comes from ConvertTripTriggerToDisplay, which throws for a value
            // outside the five members.
            var levelTriggerFormatter = new EnumPickListValueFormatter<TripTrigger>(ConvertTripTriggerToDisplay, null);

            // Enabling rebuilds the visible items for the current type, and Enabled applies the
            // default trip source; both handlers are removed in Dispose.
            Device.Enabling += WhenDeviceIsEnabling;
            Device.Enabled += WhenDeviceIsEnabled;

            LeftLevelThreshold = RegisterSetting<int>(LevelSettings.LeftLevelThreshold, nameof(LeftLevelThreshold),
                ReservedPropertyGroupings.LevelSensorGrouping,
                new DevicePropertyMetadata(
                    Resource.AnalogLeftLevelThresholdPropertyDisplayName,
                    Resource.LeftLevelThreshold_Description),
                levelAverageMetadata);

            RightLevelThreshold = RegisterSetting<int>(LevelSettings.RightLevelThreshold, nameof(RightLevelThreshold),
                ReservedPropertyGroupings.LevelSensorGrouping,
                new DevicePropertyMetadata(
                    Resource.AnalogRightLevelThresholdPropertyDisplayName,
                    Resource.RightLevelThreshold_Description),
                levelAverageMetadata);

            // Right2 reuses the right threshold's description and the shared 0 to 2000 metadata.
            Right2LevelThreshold = RegisterSetting<int>(LevelSettings.Right2LevelThreshold,
                nameof(Right2LevelThreshold), ReservedPropertyGroupings.LevelSensorGrouping,
                new DevicePropertyMetadata(displayName: Resource.Right2LevelThresholdDescription,
                    description: Resource.RightLevelThreshold_Description),
                levelAverageMetadata);

            OverflowSensorEnabled = RegisterSetting<bool>(LevelSettings.CapacitiveSensorEnabled,
                nameof(OverflowSensorEnabled), ReservedPropertyGroupings.LevelSensorGrouping,
                new DevicePropertyMetadata(Resource.Overflow_Sensor_Enabled_DisplayName,
                    Resource.Enables_the_capacitive_sensor_for_use_in_overflow_detection_Description),
                new DevicePropertyValueMetadata(new YesNoBooleanFormatter(), true));

            // The trip source is flagged Advanced right after registration.
            LevelTripSource = RegisterSetting<TripTrigger>(LevelSettings.LevelTripSource, nameof(LevelTripSource),
                ReservedPropertyGroupings.LevelSensorGrouping,
                new DevicePropertyMetadata(Resource.AnalogLevelTripSourcePropertyDisplayName,
                    Resources.LevelSensorSdoCommands_LevelSensorSdoCommands_Level_Trip_source_for_H2_Twin_and_Triple_default_is_Left_or_Right__),
                new DevicePropertyValueMetadata(levelTriggerFormatter), null);

            LevelTripSource.Advanced = true;

            // Tares are registered as properties rather than settings, start at 0, and are listed
            // both as sensor info and as level diagnostics.
            LeftLevelDetectTare = RegisterProperty<int>(LevelSettings.LeftLevelDetectTare, nameof(LeftLevelDetectTare),
                    Resource.AnalogLeftLevelTarePropertyDisplayName,
                    validator: levelTareValidator, units: levelAverageMetadata.DevicePropertyUnits,
                    defaultValue: 0).AsInfo(ReservedPropertyGroupings.SensorInfo)
                .AsDiagnostic(ReservedPropertyGroupings.LevelCategory);

            RightLevelDetectTare = RegisterProperty<int>(LevelSettings.RightLevelDetectTare, nameof(RightLevelDetectTare),
                    Resource.AnalogRightLevelTarePropertyDisplayName,
                    validator: levelTareValidator, units: levelAverageMetadata.DevicePropertyUnits,
                    defaultValue: 0).AsInfo(ReservedPropertyGroupings.SensorInfo)
                .AsDiagnostic(ReservedPropertyGroupings.LevelCategory);

            Right2LevelDetectTare = RegisterProperty<int>(LevelSettings.Right2LevelDetectTare, nameof(Right2LevelDetectTare),
                    Resources.LevelSensorSdoCommands_LevelSensorSdoCommands_Right_2_Level_Tare,
                    validator: levelTareValidator, units: levelAverageMetadata.DevicePropertyUnits,
                    defaultValue: 0).AsInfo(ReservedPropertyGroupings.SensorInfo)
                .AsDiagnostic(ReservedPropertyGroupings.LevelCategory);

            // Clear delay ranges from 0 to 15000 in increments of 100, with its own validator
            // rather than the threshold metadata.
            ClearDelay = RegisterSetting<int>(LevelSettings.ClearDelay, nameof(ClearDelay),
                ReservedPropertyGroupings.LevelSensorGrouping,
                new DevicePropertyMetadata(Resource.AnalogLevelClearDelayPropertyDisplayName,
                    Resource.LevelClearDelay_Description),
                new DevicePropertyValueMetadata(new NumericPropertyValueValidator(0, 15000)
                {
                    IncrementSize = 100
                }, new NumericValueFormatter()));
        }

        public DeviceProperty ClearDelay { get; }

        public DeviceProperty LeftLevelDetectTare { get; }

        public DeviceSetting<int> LeftLevelThreshold { get; }

        public DeviceSetting<TripTrigger> LevelTripSource { get; }
        public DeviceProperty Right2LevelDetectTare { get; }

        public DeviceSetting<int> Right2LevelThreshold { get; }

        public DeviceProperty RightLevelDetectTare { get; }
        public DeviceSetting<int> RightLevelThreshold { get; }
        public DeviceSetting<bool> OverflowSensorEnabled { get; }

        /// <summary>
        /// Only the two event subscriptions are undone here; nothing is unregistered from the
        /// device.
        /// </summary>
        public void Dispose()
        {
            Device.Enabling -= WhenDeviceIsEnabling;
            Device.Enabled -= WhenDeviceIsEnabled;
        }

        void IGrainGageTypeMonitor.OnGrainGageTypeChanged(IVCGDevice gg, DevicePropertyChangedEventArgs<GrainGageType> e)
        {
            // Rebuilds visibility from the new type straight away, without waiting for the next
            // enable.
            InvalidateLevelSettings(e.NewValue);
        }

        private static string ConvertTripTriggerToDisplay(TripTrigger arg)
        {
            // Any value not named in TripTrigger, such as a raw 7 decoded from a reply, throws
            // ArgumentOutOfRangeException here.
            return arg switch
            {
                TripTrigger.Disabled      => Resource.TripTriggerDisabled,
                TripTrigger.Left          => Resource.TripTriggerLeft,
                TripTrigger.Right         => Resource.TripTriggerRight,
                TripTrigger.LeftOrRight   => Resource.TripTriggerLeftOrRight,
                TripTrigger.Weight        => Resource.Weight,
                _                         => throw new ArgumentOutOfRangeException(nameof(arg), arg, null),
            };
        }

        protected virtual void InvalidateLevelSettings(GrainGageType grainGageType)
        {
            // The cast throws InvalidCastException if the device is not a ComponentContainer.
            var container = (ComponentContainer)Device;

            // Every per-side item is removed first, so only the items the new type adds back are
            // shown. The overflow sensor is not removed here, so it keeps its current state unless
            // a case below changes it.
            container.UnregisterDiagnostic(LeftLevelDetectTare);
            container.UnregisterInfo(LeftLevelDetectTare);
            container.UnregisterDiagnostic(LeftLevelThreshold);
            container.UnregisterSetting(LeftLevelThreshold);

            container.UnregisterDiagnostic(RightLevelDetectTare);
            container.UnregisterInfo(RightLevelDetectTare);
            container.UnregisterDiagnostic(RightLevelThreshold);
            container.UnregisterSetting(RightLevelThreshold);

            container.UnregisterDiagnostic(Right2LevelDetectTare);
            container.UnregisterInfo(Right2LevelDetectTare);
            container.UnregisterDiagnostic(Right2LevelThreshold);
            container.UnregisterSetting(Right2LevelThreshold);
            container.UnregisterSetting(LevelTripSource);

            // Clear delay is restored as a plain setting on every call, so the Advanced flag set
            // for Generic, or the removal done for ELWS, does not carry over to the next type.
            ClearDelay.Advanced = false;
            ClearDelay.AsSetting(ReservedPropertyGroupings.LevelSensorGrouping);

            // Example: Twin adds the left and right tares and thresholds plus the trip source,
            // then goes to Single, which hides the overflow sensor. Classic shows only the
            // overflow sensor and clear delay. Unknown, or any type without a case, re-adds only
            // clear delay.
            switch (grainGageType)
            {
                // Cases fall through in order: Triple adds Right2, then Twin, then Single. The
                // Right2 threshold and its tare both come back for Triple.
                case GrainGageType.Triple:
                {
                    Right2LevelDetectTare.AsDiagnostic(ReservedPropertyGroupings.LevelCategory);
                    Right2LevelDetectTare.AsInfo(ReservedPropertyGroupings.SensorInfo);
                    Right2LevelThreshold.AsSetting(ReservedPropertyGroupings.LevelSensorGrouping);
                    goto case GrainGageType.Twin;
                }
                case GrainGageType.Twin:
                {
                    LeftLevelDetectTare.AsDiagnostic(ReservedPropertyGroupings.LevelCategory);
                    LeftLevelDetectTare.AsInfo(ReservedPropertyGroupings.SensorInfo);
                    LeftLevelThreshold.AsSetting(ReservedPropertyGroupings.LevelSensorGrouping);

                    RightLevelDetectTare.AsDiagnostic(ReservedPropertyGroupings.LevelCategory);
                    RightLevelDetectTare.AsInfo(ReservedPropertyGroupings.SensorInfo);
                    RightLevelThreshold.AsSetting(ReservedPropertyGroupings.LevelSensorGrouping);
                    LevelTripSource.AsSetting(ReservedPropertyGroupings.LevelSensorGrouping);
                    goto case GrainGageType.Single;
                }
                case GrainGageType.Single:
                case GrainGageType.Stationary:
                {
                    // Reached by Single and Stationary directly and, through goto, by Twin,
                    // Triple, ELWS and Generic, so all of these hide the overflow sensor.
                    container.UnregisterSetting(OverflowSensorEnabled);
                    container.UnregisterDiagnostic(OverflowSensorEnabled);
                    break;
                }
                case GrainGageType.Classic:
                {
                    // Classic is the only type that shows the overflow sensor, and it gets no
                    // thresholds, tares or trip source.
                    OverflowSensorEnabled.AsSetting(ReservedPropertyGroupings.LevelSensorGrouping);
                    OverflowSensorEnabled.AsDiagnostic(ReservedPropertyGroupings.LevelSensorGrouping);
                    break;
                }
                case GrainGageType.ELWS:
                {
                    // ELWS drops the clear delay that was re-added above.
                    container.UnregisterSetting(ClearDelay);
                    goto case GrainGageType.Single;
                }
                case GrainGageType.Generic:
                {
                    // Generic keeps clear delay but marks it Advanced.
                    ClearDelay.Advanced = true;
                    goto case GrainGageType.Single;
                }
            }
        }

        /// <inheritdoc />
        protected override async ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
        {
            CanData data = args.Data;

            // The sub-index picks the target property, and every value is read as a 4-byte
            // little-endian integer from offset 0; for example, bytes E8 03 00 00 give 1000.
            switch ((LevelSettings)args.Data.SubIndex)
            {
                case LevelSettings.LeftLevelThreshold:
                {
                    await LeftLevelThreshold.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Little), true).ConfigureAwait(false);
                    break;
                }
                case LevelSettings.RightLevelThreshold:
                {
                    await RightLevelThreshold.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Little), true).ConfigureAwait(false);
                    break;
                }
                case LevelSettings.Right2LevelThreshold:
                {
                    await Right2LevelThreshold.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Little), true).ConfigureAwait(false);
                    break;
                }
                case LevelSettings.CapacitiveSensorEnabled:
                {
                    // Any nonzero integer means enabled.
                    await OverflowSensorEnabled.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Little) != 0, true).ConfigureAwait(false);
                    break;
                }
                case LevelSettings.LevelTripSource:
                {
                    // The value is cast without a range check, so a number outside 0 to 4 is
                    // stored as an unnamed TripTrigger.
                    TripTrigger tripTrigger = (TripTrigger)EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Little);
                    await LevelTripSource.TrySetValueAsync(tripTrigger, true).ConfigureAwait(false);
                    break;
                }
                case LevelSettings.LeftLevelDetectTare:
                {
                    await LeftLevelDetectTare.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Little), true).ConfigureAwait(false);
                    break;
                }
                case LevelSettings.RightLevelDetectTare:
                {
                    await RightLevelDetectTare.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Little), true).ConfigureAwait(false);
                    break;
                }
                case LevelSettings.Right2LevelDetectTare:
                {
                    await Right2LevelDetectTare.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Little), true).ConfigureAwait(false);
                    break;
                }
                case LevelSettings.ClearDelay:
                {
                    await ClearDelay.TrySetValueAsync(EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.Little), true).ConfigureAwait(false);
                    break;
                }
                default:
                    // An unknown sub-index throws before Handled is set or the command is
                    // completed.
                    throw new ArgumentOutOfRangeException();
            }

            // The reply is marked handled and the command completed only after the property update
            // has been awaited.
            args.Handled = true;
            await CompleteCommand().ConfigureAwait(false);
        }

        private async Task SetDefaultLevelTripSource()
        {
            // Twin and Triple default to LeftOrRight and Generic to Disabled; Unknown, Single,
            // Classic, Stationary and ELWS default to Weight, and any other type throws.
            GrainGageType type = Device.GrainGageType;

            var tripTrigger = TripTrigger.Disabled;

            switch (type)
            {
                case GrainGageType.Triple:
                case GrainGageType.Twin:
                {
                    tripTrigger = TripTrigger.LeftOrRight;
                    break;
                }
                case GrainGageType.Unknown:
                case GrainGageType.Single:
                case GrainGageType.Classic:
                case GrainGageType.Stationary:
                case GrainGageType.ELWS:
                {
                    tripTrigger = TripTrigger.Weight;
                    break;
                }
                case GrainGageType.Generic:
                {
                    tripTrigger = TripTrigger.Disabled;
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException("grainGageType", type, null);
            }

            // The write and store happen only when the value differs, so repeated enables with an
            // unchanged type do not write again.
            if (LevelTripSource.Value != tripTrigger)
            {
                await LevelTripSource.SetValueAsync(tripTrigger).ConfigureAwait(false);
                await LevelTripSource.StorePropertyValue();
            }
        }

        /// <summary>
        /// This is an async void handler, so the work is passed through e.HandleAsync rather than
        /// being awaited by whoever raised Enabled.
        /// </summary>
        private async void WhenDeviceIsEnabled(object sender, EnabledEventArgs e)
        {
            await e.HandleAsync(async () => { await SetDefaultLevelTripSource(); });
        }

        private void WhenDeviceIsEnabling(object sender, System.AsyncCancelEventArgs e)
        {
            // Uses the type the device reports at this moment; the event arguments are not used.
            InvalidateLevelSettings(Device.GrainGageType);
        }
    }
}
