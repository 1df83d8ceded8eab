/*
 * Exposes the test weight SDO of a VCG device as three device settings, decodes its CAN replies
 * into them, and shows or hides them by grain gage type. The constructor creates the cup volume,
 * load cell 3 coefficient and tare warning threshold settings. ProcessSdoReply picks the setting
 * by the reply's subindex and stores the decoded little-endian value. OnGrainGageTypeChanged then
 * unregisters, re-adds or reconfigures those same setting objects on the device container.
 */
using DotNext;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.VCG.DeviceProperties;
using static ELBELIA.Devices.VCG.VCG.Sdo;
using DorneBex.Core;
using DorneBex.Core.Units;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using ELBELIA.Devices.VCG.Properties;

namespace ELBELIA.Devices.VCG.Commands;

public class TestWeightSensorCommands : SDOCommand<IVCGDevice, Sdo.TestWeightSensor>, IGrainGageTypeMonitor
{
    public TestWeightSensorCommands(IVCGDevice grainGageDevice, ILoggerFactory loggerFactory) : base(Sdo.TestWeightSensorIndex, (int)H2VCGCommandKeys.TestWeightSdo, grainGageDevice, loggerFactory)
    {
        // Accepts 0 to int.MaxValue with up to three decimals and defaults to 2400 cubic
        // centimetres, while replies for it are read as a 4-byte float and widened to double.
        CompensatedChamberVolume = RegisterSetting<double>(Sdo.TestWeightSensor.CupSampleVolume, nameof(CompensatedChamberVolume), Resource.CupSampleVolume,
            Resource.Volume_of_the_cup_used_for_test_weight_calculation__Value_can_be_adjusted_or_generated_from_Volume_wizard_, ReservedPropertyGroupings.TestWeightSensorGrouping,
            validator: new DecimalPropertyValueValidator(0, int.MaxValue, 3),
            formatter: new DecimalValueFormatter(3, 3),
            units: new(Unit.CubicCentimeters, Unit.CubicCentimeters, Unit.CubicInches),
            defaultValue: 2400.0);

        // Registered with no default value and then marked as info under the sensor info grouping;
        // only the Generic branch of OnGrainGageTypeChanged turns it back into a setting.
        LoadCell3Coefficient = RegisterSetting<double>(Sdo.TestWeightSensor.LoadCell3Coefficient, nameof(LoadCell3Coefficient),
            Resource.AnalogLoadCell3CoefficientPropertyDisplayName,
            Properties.Resources.TestWeightSensorCommands_TestWeightSensorCommands_Load_cell_3__Port_c__Coefficient__calculated_via_actual_weight___measured_weight___current_coefficient_,
            ReservedPropertyGroupings.WeightSensorGrouping,
            validator: VCGProperties.DefaultFloatValidator,
            formatter: VCGProperties.DefaultFloatFormatter)
            .AsInfo(ReservedPropertyGroupings.SensorInfo);

        // Held on the wire as an Int32 in tenths, so it gets a custom toNative encoder.
        TestWeightTareWarningThreshold = RegisterSetting<double>(Sdo.TestWeightSensor.TestWeightTareWarningThreshold, nameof(TestWeightTareWarningThreshold),
            Resource.TestWeightTareWarning, Resource.Margin_of_error_before_test_weight_tare_warning_is_issued_, ReservedPropertyGroupings.TestWeightSensorGrouping,
            toNativeValue: ToNativeTestWeight,
            validator: GrainGageDataUnits.TestWeightDataSourceValidator,
            formatter: GrainGageDataUnits.TestWeightDataSourceFormatter,
            units: GrainGageDataUnits.TestWeightDataSourceUnits,
            defaultValue: 2.5);
    }

    public DeviceSetting<double> CompensatedChamberVolume { get; }
    public DeviceSetting<double> LoadCell3Coefficient { get; }
    public DeviceSetting<double> TestWeightTareWarningThreshold { get; }

    /// <summary>
    /// Stationary and ELWS drop both the threshold and the coefficient. Generic drops the threshold
    /// but keeps the coefficient as a non-advanced setting with coefficient units. Every other type
    /// re-adds the threshold if it is missing and leaves the coefficient as it is.
    /// </summary>
    public void OnGrainGageTypeChanged(IVCGDevice gg, DevicePropertyChangedEventArgs<GrainGageType> e)
    {
        // The cast throws if the device is not a ComponentContainer, because registering and
        // unregistering settings is done on the container.
        var container = (ComponentContainer)Device!;
        switch (e.NewValue)
        {
            case GrainGageType.Stationary:
                container.UnregisterSetting(TestWeightTareWarningThreshold);
                container.UnregisterSetting(LoadCell3Coefficient);
                break;
            case GrainGageType.ELWS:
                container.UnregisterSetting(TestWeightTareWarningThreshold);
                container.UnregisterSetting(LoadCell3Coefficient);
                break;
            case GrainGageType.Generic:
                container.UnregisterSetting(TestWeightTareWarningThreshold);
                // HasSetting keeps the coefficient from being added twice when Generic is selected
                // again.
                if (!container.HasSetting(LoadCell3Coefficient))
                {
                    LoadCell3Coefficient.AsSetting(ReservedPropertyGroupings.WeightSensorGrouping);
                }

                LoadCell3Coefficient.Advanced = false;
                // Replaces the metadata so the coefficient keeps the default float validator, the
                // default float formatter and its existing query function, and gains coefficient
                // units with the negative coefficient unit in the first slot.
                container.OverrideMetadata(LoadCell3Coefficient.Name, new DevicePropertyValueMetadata(VCGProperties.DefaultFloatValidator, VCGProperties.DefaultFloatFormatter, LoadCell3Coefficient.QueryFunc, new DevicePropertyUnits(Unit.NegativeDeviceCoefficient, Unit.DeviceCoefficient, Unit.DeviceCoefficient)));
                break;
            default:
                // The same presence check stops the threshold from being registered twice on
                // repeated changes to non-Generic types.
                if (!container.HasSetting(TestWeightTareWarningThreshold))
                {
                    container.RegisterSetting(TestWeightTareWarningThreshold, ReservedPropertyGroupings.TestWeightSensorGrouping);
                }

                break;
        }
    }

    protected override async ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
    {
        var message = args.Data;
        // Replies are routed by subindex, and the first four data bytes are read little-endian.
        switch (message.SubIndex)
        {
            case (byte)Sdo.TestWeightSensor.CupSampleVolume:
                await CompensatedChamberVolume.TrySetValueAsync(EndianAwareBitConverter.ToSingle(message.Data, 0, Endianness.LittleEndian)).ConfigureAwait(false);
                break;
            case (byte)Sdo.TestWeightSensor.LoadCell3Coefficient:
                await LoadCell3Coefficient.TrySetValueAsync(EndianAwareBitConverter.ToSingle(message.Data, 0, Endianness.LittleEndian)).ConfigureAwait(false);
                break;
            case (byte)Sdo.TestWeightSensor.TestWeightTareWarningThreshold:
                // Dividing by 10.0 undoes the tenths encoding, so a raw 25 becomes 2.5.
                await TestWeightTareWarningThreshold.TrySetValueAsync(EndianAwareBitConverter.ToInt32(message.Data, 0, Endianness.LittleEndian) / 10.0).ConfigureAwait(false);
                break;
            default:
                // An unknown subindex throws before Handled is set and before CompleteCommand
                // runs.
                throw new ArgumentOutOfRangeException();
        }

        args.Handled = true;
        await CompleteCommand(false).ConfigureAwait(false);
    }

    /// <summary>
    /// Encodes the threshold for sending as a little-endian Int32 in tenths. Convert.ToInt32 rounds
    /// rather than truncates, so 2.5 becomes 25, and values beyond the Int32 range throw an
    /// OverflowException.
    /// </summary>
    private byte[] ToNativeTestWeight(double arg)
    {
        return EndianAwareBitConverter.GetBytes(Convert.ToInt32(arg * 10), Endianness.LittleEndian);
    }
}
