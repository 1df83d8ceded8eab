/*
 * Exposes a moisture sensor's tare, calibration and serial-number values as device properties and
 * settings that are read and written over SDO messages. The constructor registers every property
 * against a sub index, with a validator, a formatter, units and, for writable ones, a converter
 * that packs a value into little-endian bytes. Replies arrive in ProcessSdoReply, which decodes
 * the payload for the sub index, stores the value in the matching property and then completes the
 * pending command. The serial number is assembled from three separate replies held in shared
 * fields until all three have arrived. InvalidateMoistureProperties adds or removes the tare
 * properties' registrations depending on the sensor type.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Core.Units;
using Microsoft.Extensions.Logging;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.VCG.DeviceProperties;
using static ELBELIA.Devices.VCG.VCG.Sdo;
using static ELBELIA.Devices.DeviceProperties.ReservedPropertyGroupings;

// ReSharper disable LocalizableElement
// ReSharper disable AccessToModifiedClosure

namespace ELBELIA.Devices.VCG.Commands
{
	public class MoistureSensorSdoCommands : SDOCommand<IVCGDevice, MoistureSensor>
	{
		/// <summary>
		/// Holds one decoded serial-number fragment between replies; null means the fragment has
		/// not arrived since the last query started.
		/// </summary>
		private string? _moistureSensorSerialNumberPart1;
		private string? _moistureSensorSerialNumberPart2;
		private string? _moistureSensorSerialNumberPart3;

		/// <summary>
		/// These validators bound the 16-bit calibration values to the ranges that ProcessSdoReply
		/// decodes (ushort and short), even though the properties are typed uint and int.
		/// </summary>
		private readonly NumericPropertyValueValidator<ushort> _uShortPropertyValidator = new NumericPropertyValueValidator<ushort>(ushort.MinValue, ushort.MaxValue);
		private readonly NumericPropertyValueValidator<short> _shortPropertyValidator = new NumericPropertyValueValidator<short>(short.MinValue, short.MaxValue);

		public MoistureSensorSdoCommands(IVCGDevice grainGageDevice, ILoggerFactory loggerFactory)
			: base(Sdo.MoistureSensorIndex, (int)H2VCGCommandKeys.MoistureSdo, grainGageDevice, loggerFactory)
		{
			Timeout = 2000;

			// The threshold is registered with ToNativeTareWarningThreshold as its encoder and a
			// validator limited to 0.3 to 2.0 with 3 decimals, with 2.00 as the default.
			MoistureTareWarningThreshold = RegisterSetting<double>(
				MoistureSensor.MoistureTareWarningThreshold,
				nameof(MoistureTareWarningThreshold),
				Resource.AnalogMoistureTareWarningPropertyDisplayName,
				Resource.MoistureTareWarning_Description,
				MoistureSensorGrouping,
				ToNativeTareWarningThreshold, false,
				new DecimalPropertyValueValidator(0.3, 2.0, 3), VCGProperties.DefaultFloatFormatter,
				new DevicePropertyUnits(Unit.Percent),
				2.00);

			// The encoder truncates the double to an int before packing, so 1523.9 is written as
			// 1523; replies are stored as the raw int, with display units converting millivolts to
			// volts.
			MoistureTareVoltage = RegisterSetting<double>(MoistureSensor.MoistureTareVoltage,
					nameof(MoistureTareVoltage),
					Resource.AnalogMoistureTareVoltageDescription,
					null,
					MoistureSensorGrouping,
					f => EndianAwareBitConverter.GetBytes((int)f, Endianness.LittleEndian), true,
					VCGProperties.DefaultFloatValidator, VCGProperties.DefaultFloatFormatter, VCGProperties.MilliVoltToVoltUnits)
				.AsDiagnostic(MoistureCategory)
				.AsInfo(SensorInfo);
			MoistureTareFrequency = RegisterProperty<double>(MoistureSensor.MoistureTareFrequency,
					nameof(MoistureTareFrequency),
					Resource.AnalogEmTareFrequencePropertyDisplayName,
					null, null, true,
					VCGProperties.DefaultFloatValidator, VCGProperties.DefaultFloatFormatter, new DevicePropertyUnits(Unit.Megahertz))
				.AsDiagnostic(MoistureCategory)
				.AsInfo(SensorInfo);
			MoistureTareVoltagePeak = RegisterProperty<double>(MoistureSensor.MoistureTareVp,
					nameof(MoistureTareVoltagePeak),
					Resource.AnalogEmTareVoltagePropertyDisplayName,
					null, null, true,
					VCGProperties.DefaultFloatValidator, VCGProperties.DefaultFloatFormatter, VCGProperties.MilliVoltToVoltUnits)
				.AsDiagnostic(MoistureCategory)
				.AsInfo(SensorInfo);
			// This property has no real sub index of its own; byte.MaxValue only gives it a key,
			// and its value comes from QueryMoistureSerialNumber and the three serial-part
			// replies.
			MoistureSerialNumber = RegisterProperty<string>((MoistureSensor)byte.MaxValue,
					nameof(MoistureSerialNumber),
					Resource.EMSerialNumber,
					null, QueryMoistureSerialNumber)
				.AsDiagnostic(MoistureCategory)
				.AsInfo(SensorInfo);
			MoistureCalibrationFrequencyGain = RegisterProperty<uint>(MoistureSensor.MoistureCalibrationFrequencyGain,
					nameof(MoistureCalibrationFrequencyGain),
					Resource.EMCalibrationFrequencyGain,
					null, null, false,
					_uShortPropertyValidator, NumericValueFormatter.Default)
				.AsDiagnostic(MoistureCategory)
				.AsInfo(SensorInfo);
			MoistureCalibrationFrequencyOffset = RegisterProperty<int>(MoistureSensor.MoistureCalibrationFrequencyOffset,
					nameof(MoistureCalibrationFrequencyOffset),
					Resource.EMCalibrationFrequencyOffset,
					null, null, false,
					_shortPropertyValidator, NumericValueFormatter.Default)
				.AsDiagnostic(MoistureCategory)
				.AsInfo(SensorInfo);
			MoistureCalibrationFrequencyEmpty = RegisterProperty<int>(MoistureSensor.MoistureCalibrationFrequencyEmpty,
					nameof(MoistureCalibrationFrequencyEmpty),
					Resource.EMCalibrationFrequencyEmpty,
					null, null, false,
					_shortPropertyValidator, NumericValueFormatter.Default)
				.AsDiagnostic(MoistureCategory)
				.AsInfo(SensorInfo);
			MoistureCalibrationVoltageGain = RegisterProperty<uint>(MoistureSensor.MoistureCalibrationVoltageGain,
					nameof(MoistureCalibrationVoltageGain),
					Resource.EMCalibrationVoltageGain,
					null, null, false,
					_uShortPropertyValidator, NumericValueFormatter.Default)
				.AsDiagnostic(MoistureCategory)
				.AsInfo(SensorInfo);
			MoistureCalibrationVoltageOffset = RegisterProperty<int>(MoistureSensor.MoistureCalibrationVoltageOffset,
					nameof(MoistureCalibrationVoltageOffset),
					Resource.EMCalibrationVoltageOffset,
					null, null, false,
					_shortPropertyValidator, NumericValueFormatter.Default)
				.AsDiagnostic(MoistureCategory)
				.AsInfo(SensorInfo);
			MoistureCalibrationVoltageEmpty = RegisterProperty<int>(MoistureSensor.MoistureCalibrationVoltageEmpty,
					nameof(MoistureCalibrationVoltageEmpty),
					Resource.EMCalibrationVoltageEmpty,
					null, null, false,
					_shortPropertyValidator, NumericValueFormatter.Default)
				.AsDiagnostic(MoistureCategory)
				.AsInfo(SensorInfo);
		}

		public DeviceProperty<double> MoistureTareFrequency { get; }
		public DeviceProperty<double> MoistureTareVoltage { get; }
		public DeviceProperty<double> MoistureTareVoltagePeak { get; }
		public DeviceSetting<double> MoistureTareWarningThreshold { get; }
		public DeviceProperty<string> MoistureSerialNumber { get; }
		public DeviceProperty<uint> MoistureCalibrationFrequencyGain { get; }
		public DeviceProperty<int> MoistureCalibrationFrequencyOffset { get; }
		public DeviceProperty<int> MoistureCalibrationFrequencyEmpty { get; }
		public DeviceProperty<uint> MoistureCalibrationVoltageGain { get; }
		public DeviceProperty<int> MoistureCalibrationVoltageOffset { get; }
		public DeviceProperty<int> MoistureCalibrationVoltageEmpty { get; }

		public override CanData? SendData => LastSent;
		protected override CanCommandType Type => CanCommandType.Normal;

		/// <summary>
		/// Only MoistureSensorType.EM keeps the four tare properties registered; any other type
		/// removes them. The calibration properties and the serial number are left as they are.
		/// </summary>
		public void InvalidateMoistureProperties(MoistureSensorType type)
		{
			var moistureRegistered = type == MoistureSensorType.EM;

			// Empty diagnostic and info groupings mean only the setting registration is restored
			// for the threshold, because the add branches in SetRegistered require a non-empty
			// array.
			SetRegistered(MoistureTareWarningThreshold, moistureRegistered, Array.Empty<DevicePropertyGrouping>(), Array.Empty<DevicePropertyGrouping>(), MoistureSensorGrouping);
			SetRegistered(MoistureTareVoltage, moistureRegistered, new[] { MoistureCategory }, new[] { SensorInfo }, MoistureSensorGrouping);
			// No setting grouping is passed, so frequency and peak voltage are never turned into
			// settings here, only into diagnostics and info.
			SetRegistered(MoistureTareFrequency, moistureRegistered, new[] { MoistureCategory }, new[] { SensorInfo });
			SetRegistered(MoistureTareVoltagePeak, moistureRegistered, new[] { MoistureCategory }, new[] { SensorInfo });
		}

		/// <summary>
		/// Writes the value 0x1234 to the Reset sub index; the returned task is the write command
		/// itself.
		/// </summary>
		public Task ResetMoistureSensor()
		{
			return Write(0x1234,
				MoistureSensor.Reset);
		}

		/// <summary>
		/// Payloads are decoded as little-endian. 32-bit sub indexes use ToInt32 and the
		/// calibration sub indexes use 16-bit reads.
		/// </summary>
		protected override async ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
		{
			try
			{
				var data = args.Data;

				switch ((MoistureSensor) data.SubIndex)
				{
					case MoistureSensor.MoistureTareVoltage:
						// The raw int is stored unscaled; the property's millivolt-to-volt units
						// handle the display.
						await MoistureTareVoltage.TrySetValueAsync(
							EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.LittleEndian), true,
							false).ConfigureAwait(false);
						break;
					case MoistureSensor.MoistureTareVp:
						await MoistureTareVoltagePeak.TrySetValueAsync(
							EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.LittleEndian), true,
							false).ConfigureAwait(false);
						break;
					case MoistureSensor.MoistureTareFrequency:
						// The device reports frequency in units of 1/10000 MHz, so a raw 1234567
						// becomes 123.4567.
						await MoistureTareFrequency.TrySetValueAsync(
							EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.LittleEndian) / 10000.0,
							true, false).ConfigureAwait(false);
						break;
					// Each fragment is stored as it arrives, and the full serial is published only
					// when the last missing one lands, whatever order the replies come in.
					case MoistureSensor.MoistureSerialPart1:
						ProcessSerialPart(ref _moistureSensorSerialNumberPart1, data);
						TryCompleteMoistureSerialNumber();
						break;
					case MoistureSensor.MoistureSerialPart2:
						ProcessSerialPart(ref _moistureSensorSerialNumberPart2, data);
						TryCompleteMoistureSerialNumber();
						break;
					case MoistureSensor.MoistureSerialPart3:
						ProcessSerialPart(ref _moistureSensorSerialNumberPart3, data);
						TryCompleteMoistureSerialNumber();
						break;
					case MoistureSensor.MoistureCalibrationFrequencyGain:
						await MoistureCalibrationFrequencyGain.TrySetValueAsync(
								EndianAwareBitConverter.ToUInt16(data.Data, 0, Endianness.LittleEndian), true, false)
							.ConfigureAwait(false);
						break;
					case MoistureSensor.MoistureCalibrationFrequencyOffset:
						await MoistureCalibrationFrequencyOffset.TrySetValueAsync(
								EndianAwareBitConverter.ToInt16(data.Data, 0, Endianness.LittleEndian), true, false)
							.ConfigureAwait(false);
						break;
					case MoistureSensor.MoistureCalibrationFrequencyEmpty:
						await MoistureCalibrationFrequencyEmpty.TrySetValueAsync(
								EndianAwareBitConverter.ToInt16(data.Data, 0, Endianness.LittleEndian), true, false)
							.ConfigureAwait(false);
						break;
					case MoistureSensor.MoistureCalibrationVoltageGain:
						await MoistureCalibrationVoltageGain.TrySetValueAsync(
								EndianAwareBitConverter.ToUInt16(data.Data, 0, Endianness.LittleEndian), true, false)
							.ConfigureAwait(false);
						break;
					case MoistureSensor.MoistureCalibrationVoltageOffset:
						await MoistureCalibrationVoltageOffset.TrySetValueAsync(
								EndianAwareBitConverter.ToInt16(data.Data, 0, Endianness.LittleEndian), true, false)
							.ConfigureAwait(false);
						break;
					case MoistureSensor.MoistureCalibrationVoltageEmpty:
						await MoistureCalibrationVoltageEmpty.TrySetValueAsync(
								EndianAwareBitConverter.ToInt16(data.Data, 0, Endianness.LittleEndian), true, false)
							.ConfigureAwait(false);
						break;
					// This decoding is the inverse of ToNativeTareWarningThreshold: a raw 125
					// becomes 1.25 percent.
					case MoistureSensor.MoistureTareWarningThreshold:
						await MoistureTareWarningThreshold.TrySetValueAsync(
							EndianAwareBitConverter.ToInt32(data.Data, 0, Endianness.LittleEndian) * 0.01, true,
							false).ConfigureAwait(false);
						break;
					// An unknown sub index is only logged. The reply is still marked handled and
					// the command still completes below.
					default:
						Logger.LogError("Received invalid or unsupported moisture sensor SDO sub index {0}",
							data.SubIndex);
						break;
				}

				// Completing here, after any of the cases, is what lets the next queued command
				// proceed. A decode or store exception skips it and fails the command instead.
				args.Handled = true;
				await CompleteCommand().ConfigureAwait(false);
			}
			catch (Exception exc)
			{
				await FailCommand(exc).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// The fragments are cleared before reading, so fragments left over from an earlier query
		/// cannot be combined with new ones. The three reads are issued in part order.
		/// </summary>
		private async Task QueryMoistureSerialNumber()
		{
			_moistureSensorSerialNumberPart1 = null;
			_moistureSensorSerialNumberPart2 = null;
			_moistureSensorSerialNumberPart3 = null;

			await Read(MoistureSensor.MoistureSerialPart1);
			await Read(MoistureSensor.MoistureSerialPart2);
			await Read(MoistureSensor.MoistureSerialPart3);
		}

		/// <summary>
		/// An empty fragment is not null, so it still counts as arrived: "AB12", "34" and "" give
		/// "AB1234".
		/// </summary>
		private void TryCompleteMoistureSerialNumber()
		{
			if(_moistureSensorSerialNumberPart1 is not null &&
			   _moistureSensorSerialNumberPart2 is not null &&
			   _moistureSensorSerialNumberPart3 is not null)
			{
				MoistureSerialNumber.TrySetValue(_moistureSensorSerialNumberPart1 + _moistureSensorSerialNumberPart2 + _moistureSensorSerialNumberPart3, true);
			}
		}

		/// <summary>
		/// Reconciles the three registration kinds of a property with the wanted state. Each kind
		/// is removed when present and not wanted, or added when missing, wanted and a grouping is
		/// supplied. If Device is not a ComponentContainer, nothing changes.
		/// </summary>
		private void SetRegistered(DeviceProperty property, bool registered,
			DevicePropertyGrouping[] diagnosticGroupings, DevicePropertyGrouping[] infoGroupings, DevicePropertyGrouping? propertyGrouping = null)
		{
			if(Device is ComponentContainer container)
			{
				// The Has* checks make repeated calls with the same type idempotent, so a property
				// is never registered or unregistered twice.
				if(container.HasDiagnostic(property) && !registered)
				{
					container.UnregisterDiagnostic(property, diagnosticGroupings);
				}
				else if(!container.HasDiagnostic(property) && registered && diagnosticGroupings is not null && diagnosticGroupings.Any())
				{
					property.AsDiagnostic(diagnosticGroupings);
				}

				if(container.HasInfo(property) && !registered)
				{
					container.UnregisterInfo(property, infoGroupings);
				}
				else if(!container.HasInfo(property) && registered && infoGroupings is not null && infoGroupings.Any())
				{
					property.AsInfo(infoGroupings);
				}

				if(container.HasSetting(property) && !registered)
				{
					container.UnregisterSetting(property);
				}
				else if(!container.HasSetting(property) && registered && propertyGrouping is not null)
				{
					property.AsSetting(propertyGrouping);
				}
			}
		}

		/// <summary>
		/// Encodes the percent threshold as hundredths in a little-endian int, e.g. 1.25 becomes
		/// 125. The product is rounded, so a value whose product lands just below a whole number, such
		/// as 0.29 times 100, still comes out as the intended hundredths.
		/// </summary>
		private byte[] ToNativeTareWarningThreshold(double tareWarningThreshold)
		{
			return EndianAwareBitConverter.GetBytes((int)Math.Round(tareWarningThreshold * 100), Endianness.LittleEndian);
		}

		/// <summary>
		/// The whole payload is decoded as ASCII. Padding NULs are stripped first and then
		/// surrounding whitespace, so " AB \0\0" becomes "AB".
		/// </summary>
		private void ProcessSerialPart(ref string? serialNumberPart, CanData data)
		{
			serialNumberPart = Encoding.ASCII.GetString(data.Data)?.Trim('\0').Trim() ?? string.Empty;
		}
	}
}
