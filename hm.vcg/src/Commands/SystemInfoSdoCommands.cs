/*
 * Reads system information from the device over SDO. At present only the detected moisture sensor
 * type is handled. The constructor registers that value as a device property, listed as sensor
 * info and as a moisture diagnostic, with None as its default. Each reply is decoded by subindex
 * into the property, then marked handled and the command completed.
 */
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    public class SystemInfoSdoCommands : SDOCommand<IVCGDevice, VCG.Sdo.SystemInfo>
    {
        public SystemInfoSdoCommands(IVCGDevice grainGageDevice, ILoggerFactory loggerFactory)
            : base(Sdo.SystemInfoIndex, (int)H2VCGCommandKeys.SystemInfoSdo, grainGageDevice, loggerFactory)
        {
            MoistureSensorTypeProperty = RegisterProperty<MoistureSensorType>(Sdo.SystemInfo.MoistureSensorType, nameof(MoistureSensorTypeProperty), Resource.DetectedMoistureSensorType, null, null, false, new EnumValidator<MoistureSensorType>(), new EnumPickListValueFormatter<MoistureSensorType>(null, null), null, MoistureSensorType.None)
                .AsInfo(ReservedPropertyGroupings.SensorInfo)
                .AsDiagnostic(ReservedPropertyGroupings.MoistureCategory);
        }

        /// <summary>
        /// Reads through to the registered property, so it shows None until a reply has set a
        /// value.
        /// </summary>
        public MoistureSensorType MoistureSensorType => MoistureSensorTypeProperty.Value;

        public DeviceProperty<MoistureSensorType> MoistureSensorTypeProperty { get; }
        
        protected override async ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
        {
            var data = args.Data;

            switch ((VCG.Sdo.SystemInfo)data.SubIndex)
            {
                case VCG.Sdo.SystemInfo.MoistureSensorType:
                    // Bytes 0-3 little-endian as a 32-bit integer.
                    int value = EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.LittleEndian);
                    // The enum cast does not check the value, so a number that names no
                    // MoistureSensorType member is passed on unchanged.
                    await MoistureSensorTypeProperty.TrySetValueAsync((MoistureSensorType)value).ConfigureAwait(false);
                    break;
                default:
                    // The reply is still marked handled and the command completed after this
                    // error.
                    Logger.LogError($"Received invalid or unsupported system info SDO subindex {data.SubIndex}");
                    break;
            }

            // This runs for every subindex, and it comes before CompleteCommand so the reply is
            // marked handled before the command finishes.
            args.Handled = true;
            await CompleteCommand().ConfigureAwait(false);
        }
    }
}
