/*
 * Exchanges a grain gage's moisture calibration curve with the device over CAN SDO objects, in
 * both directions. To read a curve, RetrieveMoistureCurve clears the receive buffers and writes a
 * transfer request. The device's replies reach ProcessSdoReply, which hands them by SDO index to
 * parsers that fill the name parts, parameters, moisture/voltage points and constituent offsets.
 * Those parsers call InvalidateCurveCommandCompletion, which builds the curve with CompileCurve
 * once a name and at least two points exist, then completes the pending command. To write a curve,
 * LoadMoistureCurve sends points, parameters, name, crop, offsets and chamber calibration,
 * retrying as the error handler decides. The _retrievingMoistureCurve flag is shared by
 * RetrieveMoistureCurve, CompleteSdoWriteCommand and CompileCurve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.VCG.Properties;
using DorneBex.Core;
using DorneBex.Core.Units;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
	/// <summary>
	/// Serves both as the SDO command for the five indices passed to the base constructor and as
	/// the moisture curve provider for the gage.
	/// </summary>
	public class MoistureCurveCommands : SDOCommand, IMoistureCurveProvider
	{
		/// <summary>
		/// Registers four device properties on the gage. Calibration name and sensor type are shown
		/// as moisture diagnostics from the start, while crop and grain model are placed later by
		/// InvalidateMoistureProperties.
		/// </summary>
		public MoistureCurveCommands(IH2GrainGage grainGageDevice, ILoggerFactory loggerFactory) : base(
			new short[] {Sdo.MoistureCurveParametersIndex, Sdo.MoistureCurvePercentIndex, Sdo.MoistureCurveVoltageIndex, Sdo.ConstituentOffsetsIndex, Sdo.CanSettingsIndex},
			(int)H2VCGCommandKeys.MoistureCurve,
			grainGageDevice,
			loggerFactory)
		{
			Timeout = 2500;
			H2 = grainGageDevice;
			CalibrationNameProperty = H2.RegisterProperty(new DeviceProperty<string>(
				nameof(CalibrationName),
				Resource.CalibrationName,
				null,
				validator: new StringPropertyValueValidator()) {SortOrder = -5}).AsDiagnostic(ReservedPropertyGroupings.MoistureCategory);
			MoistureSensorTypeProperty = H2.RegisterProperty(new DeviceProperty<string>(
				Resource.MoistureCalibrationType,
				Resource.MoistureCalibrationType,
				null,
				validator: new StringPropertyValueValidator()) {SortOrder = -4}).AsDiagnostic(ReservedPropertyGroupings.MoistureCategory);
			ScioCropProperty = H2.RegisterProperty(new DeviceProperty<string>(
				"Scio Crop",
				Resource.SCiO_Crop,
				null,
				validator: new StringPropertyValueValidator()) {SortOrder = -3});
			M2GrainModelProperty = H2.RegisterProperty(new DeviceProperty<GrainModel>(
				nameof(M2GrainModel),
				Resource.ChamberCalibrationStartState_CreateGrainModelProperty_Grain_Model,
				null,
				validator: new NoOpDevicePropertyValueValidator<GrainModel>(),
				formatter: new GrainModelValueFormatter()));
			ConstituentOffsets = new Dictionary<string, float>();
			// On each Enabled event the handler is removed before it is re-added, so repeated
			// enables leave a single subscription. It is also called once directly, so the
			// formatter gets the current grain type list without waiting for a change.
			H2.Enabled += (sender, args) =>
			{
				H2.Commands.MoistureGrainTypeDiscovery.GrainTypeInformationListsChanged -= WhenGrainTypeInformationListsChanges;
				WhenGrainTypeInformationListsChanges(sender, EventArgs.Empty);
				H2.Commands.MoistureGrainTypeDiscovery.GrainTypeInformationListsChanged += WhenGrainTypeInformationListsChanges;
			};
		}

		private MoistureCurve _moistureCurve;

		public string CalibrationName
		{
			get
			{
				// Null parts concatenate as empty, so the result is an empty string rather than
				// null. NUL padding was turned into spaces when parsed, so Trim removes it: "CORN"
				// plus four spaces gives "CORN".
				var name = CurveNamePart1 + CurveNamePart2 + CurveNamePart3 + CurveNamePart4 + CurveNamePart5;
				return name.Trim();
			}
		}

		public DeviceProperty<string> CalibrationNameProperty { get; }

		public double CalibrationTemp { get; private set; }

		/// <summary>
		/// Collects the 12-byte name of one constituent across three name replies until that slot's
		/// offset reply arrives.
		/// </summary>
		private byte[]? _pendingConstituentName;

		public Dictionary<string, float> ConstituentOffsets { get; }

		public string? CurveName => CalibrationName;

		public string? CurveNamePart1 { get; private set; }
		public string? CurveNamePart2 { get; private set; }
		public string? CurveNamePart3 { get; private set; }
		public string? CurveNamePart4 { get; private set; }
		public string? CurveNamePart5 { get; private set; }

		public IH2GrainGage H2 { get; }

		/// <summary>
		/// True when the crop property holds any non-whitespace text.
		/// </summary>
		public bool IsScio => !string.IsNullOrWhiteSpace(ScioCropProperty.Value);

		public GrainModel M2GrainModel { get; private set; }

		public DeviceProperty<GrainModel> M2GrainModelProperty { get; }

		public float M2Offset { get; private set; }

		private readonly List<MoisturePoint> _moisturePoints = new List<MoisturePoint>();

		public DeviceProperty<string> MoistureSensorTypeProperty { get; }

		public int SampleCount { get; private set; }

		public string[]? ScioCropParts { get; private set; }

		public DeviceProperty<string> ScioCropProperty { get; }

		/// <summary>
		/// Will return null if curve failed to load, or no curve is loaded
		/// </summary>
		public MoistureCurve? MoistureCurve
		{
			get => _moistureCurve;
			// Assigning null only clears the field; the registered properties keep their last
			// values.
			private set
			{
				_moistureCurve = value;
				if (value != null)
				{
					// Falls back to the name assembled from the device when the curve carries
					// none.
					CalibrationNameProperty.TrySetValue(value.Name ?? CalibrationName);
					ScioCropProperty.TrySetValue(value.ScioCrop ?? string.Empty);
					// The sensor type follows from the curve: a crop means SCiO, a grain model
					// other than None means M2, otherwise EM.
					if (!string.IsNullOrWhiteSpace(value.ScioCrop))
					{
						MoistureSensorTypeProperty.TrySetValue("SCiO");
					}
					else if (value.M2GrainModel != GrainModel.None)
					{
						MoistureSensorTypeProperty.TrySetValue("M2");
					}
					else
					{
						MoistureSensorTypeProperty.TrySetValue("EM");
					}
					M2GrainModelProperty?.TrySetValue(value.M2GrainModel, false);
				}
			}
		}

		/// <summary>
		/// An invalid curve throws before anything is written. Otherwise the whole store runs again
		/// from the first point until it succeeds or the error handler declines a retry. On giving
		/// up, MoistureCurve is set to null, so no curve is reported after a failed store.
		/// </summary>
		public async Task LoadMoistureCurve(MoistureCurve moistureCurve)
		{
			if (moistureCurve.IsInvalid)
			{
				throw new InvalidOperationException(Resource.MoistureCurveCommands_LoadMoistureCurve_ + MoistureCurve.GetErrorMessage(moistureCurve));
			}

			var retry = true;
			do
			{
				try
				{
					await LoadMoistureCurveInternal(moistureCurve);
					retry = false;
				}
				catch (Exception e)
				{
					Logger.LogError(e);
					// CanRetry lets a handler of NotifyErrorOccurred set Retry. If no handler sets
					// it, the loop ends after this attempt.
					var error = new ErrorEventArgs(Resources.MoistureCurveCommands_LoadMoistureCurve_Store_moisture_curve_command_failed_ + Environment.NewLine + e.Message, e) {CanRetry = true};
					H2.NotifyErrorOccurred(error);
					if (!error.Retry)
					{
						MoistureCurve = null;
						retry = false;
					}
				}
			} while (retry);
		}

		/// <summary>
		/// Requests the moisture calibration curve from the N2
		/// </summary>
		public async Task RetrieveMoistureCurve()
		{
			// Clears what the parsers fill during a transfer. Name parts 2 to 5 are reset later,
			// when name part 1 arrives. The flag is set before the write so that
			// CompleteSdoWriteCommand swallows the acknowledgement of that write.
			CurveNamePart1 = null;
			_moisturePoints.Clear();
			ConstituentOffsets.Clear();
			_retrievingMoistureCurve = true;

			await Write(1111, (byte) Sdo.CanSettings.InitiateMoistureCurveTransfer, Sdo.CanSettingsIndex, null).ConfigureAwait(false);
		}

		public Task ResetMoistureCurve()
		{
			Logger.LogWarning("Currently do not have a command to just factory reset the moisture curve.");
			return Task.CompletedTask;
		}

		public async Task StoreCurveName(string curveName)
		{
			Logger.LogInformation("Storing curve name: {0}", curveName);
			var curveBytes = Encoding.UTF8.GetBytes(curveName);
			// The name is UTF-8 encoded, then truncated or zero-padded to 20 bytes and sent as
			// five 4-byte writes to parameter sub-indices 2 to 6. For example, "CORN" puts "CORN"
			// in sub-index 2 and zeros in sub-indices 3 to 6.
			var nameBytes = new byte[20];
			Array.Copy(curveBytes, nameBytes, Math.Min(curveBytes.Length, 20));
			for (var i = 0; i < 5; i++)
			{
				await Write((byte) (2 + i),
					nameBytes.Skip(i * 4).Take(4).ToArray(),
					null,
					Sdo.MoistureCurveParametersIndex);
			}
		}

		public async Task StoreScioCrop(string crop)
		{
			await ScioCropProperty.SetValueAsync(crop).ConfigureAwait(false);

			// The crop is padded or truncated to 32 bytes and sent as eight 4-byte parts to
			// sub-indices 0x0A to 0x11. For example, sub-index 0x0C carries bytes 8 to 11, which
			// the parser stores in ScioCropParts[2].
			var nameBytes = new byte[32];
			var cropBytes = Encoding.UTF8.GetBytes(crop);
			Array.Copy(cropBytes, 0, nameBytes, 0, Math.Min(32, cropBytes.Length));

			Logger.LogInformation("Storing SCiO crop: {0}", crop);
			for (var i = 0; i < 8; i++)
			{
				var part = new byte[4];
				Array.Copy(nameBytes, i * 4, part, 0, 4);
				await Write((byte) (0x0A + i),
					part,
					null,
					Sdo.MoistureCurveParametersIndex);
			}
		}

		protected override Task CompleteSdoWriteCommand(CanDataReceivedEventArgs args)
		{
			// During a retrieval, an acknowledgement whose pending sub-index is 5 is marked
			// handled without completing the command, so the command stays pending for the curve
			// replies. Any other write completion clears the flag and goes to the base handling.
			if (PendingSdoSubIndex == 5 && args.Data.SubIndex == PendingSdoSubIndex && _retrievingMoistureCurve)
			{
				// This acknowledges the SDO write of the retrieve moisture curve data command
				// Just ignore, no need to report
				Logger.LogDebug("Received moisture curve transfer write acknowledgement");
				args.Handled = true;
				return Task.CompletedTask;
			}

			_retrievingMoistureCurve = false;
			return base.CompleteSdoWriteCommand(args);
		}

		protected override async ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
		{
			var canData = args.Data;
			// CanSettingsIndex replies return without being marked handled, and any index not
			// registered in the constructor throws.
			switch (canData.Index)
			{
				case Sdo.MoistureCurveParametersIndex:
					args.Handled = await ParseMoistureCurveParameters(canData);
					break;
				case Sdo.MoistureCurvePercentIndex:
					args.Handled = await ParseMoistureCurvePercent(canData);
					break;
				case Sdo.MoistureCurveVoltageIndex:
					args.Handled = await ParseMoistureCurveVoltage(canData);
					break;
				case Sdo.ConstituentOffsetsIndex:
					args.Handled = ParseConstituentOffset(canData);
					break;
				case Sdo.CanSettingsIndex:
					return;
				default:
					throw new ArgumentOutOfRangeException(nameof(canData.Index), $"Invalid SDO index {canData.Index:X2}");
			}
		}

		/// <summary>
		/// Only one of crop and grain model is shown as a moisture diagnostic: crop for SCiO, grain
		/// model for every other sensor type.
		/// </summary>
		internal void InvalidateMoistureProperties(MoistureSensorType moistureSensorType)
		{
			if (moistureSensorType == MoistureSensorType.SCiO)
			{
				ScioCropProperty.AsDiagnostic(ReservedPropertyGroupings.MoistureCategory);
				M2GrainModelProperty.UnregisterDiagnostic(ReservedPropertyGroupings.MoistureCategory);
			}
			else
			{
				ScioCropProperty.UnregisterDiagnostic(ReservedPropertyGroupings.MoistureCategory);
				M2GrainModelProperty.AsDiagnostic(ReservedPropertyGroupings.MoistureCategory);
			}
		}

		private async Task CompileCurve()
		{
			// The curve is built only when a name was received; otherwise MoistureCurve becomes
			// null.
			if (!string.IsNullOrEmpty(CalibrationName))
			{
				var curve = new MoistureCurve(CalibrationName, CalibrationTemp)
				{
					ScioCrop = string.Join(string.Empty, ScioCropParts ?? Enumerable.Empty<string>()).Trim(),
					TemperatureCoefficient = TemeratureCompensationCoefficient,
					M2GrainModel = M2GrainModel,
					M2Offset = M2Offset,
					SampleCount = SampleCount
				};

				// The first two buffered points are always kept. After that, copying stops at the
				// first point whose moisture or voltage is not positive. For example, (10, 1.2),
				// (15, 1.5), (20, 0), (25, 2.0) yields the first two points only.
				foreach (var point in _moisturePoints)
				{
					if (curve.MoisturePoints.Count > 1 && (point.Moisture <= 0 || point.Voltage <= 0))
					{
						break;
					}
					curve.MoisturePoints.Add(point);
				}

				// Insert count comes from the cached property value, while the three chamber
				// values are queried from the device first, so the curve carries the current
				// chamber calibration.
				curve.ChamberInsertsCount = H2.Commands.SystemSettings.InsertCount.Value;

				await H2.Commands.WeightSensor.FullChamberWeight.QueryPropertyValue();
				curve.FullChamberWeight = H2.Commands.WeightSensor.FullChamberWeight.Value;

				await H2.Commands.WeightSensor.FullBucketWeight.QueryPropertyValue();
				curve.FullBucketWeight = H2.Commands.WeightSensor.FullBucketWeight.Value;

				await H2.Commands.TestWeightSensor.CompensatedChamberVolume.QueryPropertyValue();
				curve.EffectiveCupVolume = H2.Commands.TestWeightSensor.CompensatedChamberVolume.Value;

				curve.ConstituentOffsets.Clear();

				foreach (var offset in ConstituentOffsets)
				{
					curve.ConstituentOffsets.Add(offset.Key, offset.Value);
				}
				MoistureCurve = curve;
			}
			else
			{
				MoistureCurve = null;
			}
			// Cleared in both branches, so later write completions go through the base handling.
			_retrievingMoistureCurve = false;
		}

		private void InvalidateCurveCommandCompletion()
		{
			// Needs at least two points and a pending command. The build and completion run on a
			// fire-and-forget task, so the parser returns without waiting for the weight queries
			// inside CompileCurve.
			if (CalibrationName != null && _moisturePoints.Count > 1)
			{
				if (!IsPending) return;
				Task.Run(async () =>
				{
					Logger.LogDebug("Compiling received moisture curve");
					await CompileCurve();
					// An invalid curve is still kept as MoistureCurve. Only a warning is raised,
					// and the command is completed either way.
					if (MoistureCurve?.IsInvalid == true)
					{
						Logger.LogWarning("Retrieved an invalid moisture curve: {MoistureCurve}", MoistureCurve);
						Device.NotifyWarningOccurred(new WarningEventArgs(
							string.Format(Resources.MoistureCurveCommands_InvalidateCurveCommandCompletion_, MoistureCurve.Name, MoistureCurve.GetErrorMessage(MoistureCurve)),
							Resources.MoistureCurveCommands_InvalidateCurveCommandCompletion_Invalid_Moisture_Curve));
					}
					await CompleteCommand(false);
				}).SafeFireAndForget(Logger);
			}
		}

		private async Task LoadMoistureCurveInternal(MoistureCurve moistureCurve)
		{
			Logger.LogDebug("Beginning store moisture curve process, curve:{MoistureCurve}", moistureCurve.Name);
			var i = 0;
			// Points are written to consecutive indices starting at 0.
			foreach (var moisturePoint in moistureCurve.MoisturePoints)
			{
				var point = i;
				i++;
				Logger.LogDebug("Moisture Point {Moisture}, value {Voltage}", moisturePoint.Moisture, moisturePoint.Voltage);
				await StoreMoisturePoint(moisturePoint, point);
			}

			// When there are fewer than 22 points, a (0, 0) point is written at the next index to
			// mark the end, which matches how retrieval stops at a non-positive percent. For
			// example, 8 points fill indices 0 to 7 and the end marker goes to index 8.
			if (i < 22)
			{
				await StoreMoisturePoint(new MoisturePoint(0, 0),  i);
			}

			await Write((float) moistureCurve.CalibrationTemperature, (byte) Sdo.MoistureParameters.CurveCalibrationTemperature, Sdo.MoistureCurveParametersIndex, null);
			await Write((int) moistureCurve.M2GrainModel, (byte) Sdo.MoistureParameters.GrainType, Sdo.MoistureCurveParametersIndex, null);
			await Write((float) moistureCurve.M2Offset, (byte) Sdo.MoistureParameters.Offset, Sdo.MoistureCurveParametersIndex, null);
			await Write(moistureCurve.SampleCount, (byte) Sdo.MoistureParameters.SampleCount, Sdo.MoistureCurveParametersIndex, null);

			// The insert count is sent through its own property rather than by a direct SDO write.
			await H2.Commands.SystemSettings.InsertCount.TrySetValueAsync(moistureCurve.ChamberInsertsCount).ConfigureAwait(false);
			await H2.Commands.SystemSettings.InsertCount.StorePropertyValue();

			await Write((float) moistureCurve.TemperatureCoefficient, (byte) Sdo.MoistureParameters.CurveTemperatureCoefficient, Sdo.MoistureCurveParametersIndex, null);

			await StoreCurveName(moistureCurve.Name);
			await StoreScioCrop(moistureCurve.ScioCrop ?? string.Empty);

			// On H3 gages with a SCiO module, the module's active crop is also set, but only when
			// the curve has a non-blank crop.
			if (H2 is IH3GrainGage h3 && h3.ScioModule != null && !string.IsNullOrWhiteSpace(moistureCurve.ScioCrop))
			{
				await h3.ScioModule.SetActiveCrop(moistureCurve.ScioCrop);
			}

			// The local offsets are replaced by the curve's offsets so that the slots written
			// below come from this curve.
			ConstituentOffsets.Clear();
			foreach (var offset in moistureCurve.ConstituentOffsets)
			{
				ConstituentOffsets.Add(offset.Key, (float) offset.Value);
			}

			// When there are more than six offsets, an error is reported but storing continues.
			// Only six slots exist.
			if (ConstituentOffsets.Count > 6)
			{
				H2.NotifyErrorOccurred(new ErrorEventArgs($"Curve {moistureCurve.Name} contains offsets for more than {6} constituents. Some offset values will be lost."));
			}

			// Names are sorted with the default string comparer and numbered 0 to 5 in that order;
			// the rest are dropped from the device but stay in the dictionary. For example,
			// Starch, Oil, Protein become slots Oil 0, Protein 1, Starch 2.
			var offsets = ConstituentOffsets.Keys
				.OrderBy(s => s)
				.Select((s, i) => (name: s, index: i))
				.Take(6)
				.ToArray();
			foreach (var (name, index) in offsets)
			{
				await StoreConstituentOffset(index, name, ConstituentOffsets[name]);
			}

			// Unused slots get an empty name. That sends one all-zero name part and no offset.
			for (i = offsets.Length; i < 6; i++)
			{
				await StoreConstituentOffset(i, string.Empty, 0);
			}

			Logger.LogDebug("Retrieving curve chamber calibration values.");
			// Each chamber value is stored only when positive. Storing the full chamber weight is
			// followed by re-reading it and the minimum weight threshold, and storing the bucket
			// weight by retrieving the trip threshold.
			if (moistureCurve.FullChamberWeight > 0)
			{
				await H2.Commands.WeightSensor.FullChamberWeight.SetValueAsync(moistureCurve.FullChamberWeight).ConfigureAwait(false);
				await H2.Commands.WeightSensor.FullChamberWeight.StorePropertyValue();
				await H2.Commands.WeightSensor.MinimumWeightThreshold.QueryPropertyValue();
				await H2.Commands.WeightSensor.FullChamberWeight.QueryPropertyValue();
			}
			else
			{
				Logger.LogWarning("Full chamber weight is 0 and will not be stored with curve.");
			}

			if (moistureCurve.EffectiveCupVolume > 0)
			{
				await H2.Commands.TestWeightSensor.CompensatedChamberVolume.SetValueAsync(moistureCurve.EffectiveCupVolume).ConfigureAwait(false);
				await H2.Commands.TestWeightSensor.CompensatedChamberVolume.StorePropertyValue();
			}
			else
			{
				Logger.LogWarning("Effective cup volume is 0 and will not be stored with curve.");
			}

			if (moistureCurve.FullBucketWeight > 0)
			{
				await H2.Commands.WeightSensor.FullBucketWeight.SetValueAsync(moistureCurve.FullBucketWeight).ConfigureAwait(false);
				await H2.Commands.WeightSensor.FullBucketWeight.StorePropertyValue();
				await H2.Commands.WeightSensor.RetrieveTripWeightThreshold();
			}
			else
			{
				Logger.LogWarning("Full bucket weight is 0 and will not be stored with curve");
			}

			// Set only after every write has succeeded; an exception before this line leaves the
			// decision to LoadMoistureCurve.
			MoistureCurve = moistureCurve;

			await Task.Delay(10);
		}

		private bool ParseConstituentOffset(CanData data)
		{
			// The remainder of the sub-index by 4 selects the field within a slot.
			// StoreConstituentOffset writes the name parts at 4*slot to 4*slot+2 and the offset at
			// 4*slot+3.
			var constituentOffset = (Sdo.ConstituentOffset) (data.SubIndex % 4);
			switch (constituentOffset)
			{
				case Sdo.ConstituentOffset.NamePart1:
					// Name part 1 allocates a fresh buffer, so parts 2 and 3 and the offset rely
					// on part 1 of the same slot having arrived first.
					_pendingConstituentName = new byte[12];
					Array.Copy(data.Data, _pendingConstituentName, 4);
					break;
				case Sdo.ConstituentOffset.NamePart2:
					Array.Copy(data.Data, 0, _pendingConstituentName!, 4, 4);
					break;
				case Sdo.ConstituentOffset.NamePart3:
					Array.Copy(data.Data, 0, _pendingConstituentName!, 8, 4);
					break;
				case Sdo.ConstituentOffset.Offset:
					// The name ends at the first zero byte, or after all 12 bytes. An empty name
					// or a first byte of 0xFF skips the slot. A name already present makes
					// Dictionary.Add throw.
					var terminator = Array.IndexOf(_pendingConstituentName!, (byte) 0);
					if (terminator == -1)
					{
						terminator = _pendingConstituentName!.Length;
					}

					if (terminator > 0 && _pendingConstituentName![0] != 0xFF)
					{
						var name = Encoding.UTF8.GetString(_pendingConstituentName!, 0, terminator);
						var offset = EndianAwareBitConverter.ToSingle(data.Data, 0, Endianness.DeviceOrder);
						ConstituentOffsets.Add(name, offset);
					}

					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			return true;
		}

		private Task<bool> ParseMoistureCurveParameters(CanData canData)
		{
			switch (canData.SubIndex)
			{
				case (int)Sdo.MoistureParameters.CurveCalibrationTemperature:
					CalibrationTemp = EndianAwareBitConverter.ToSingle(canData.Data, 0, Endianness.DeviceOrder);
					InvalidateCurveCommandCompletion();
					break;
				case (int)Sdo.MoistureParameters.CurveTemperatureCoefficient:
					TemeratureCompensationCoefficient = EndianAwareBitConverter.ToSingle(canData.Data, 0, Endianness.DeviceOrder);
					InvalidateCurveCommandCompletion();
					break;
				case (int)Sdo.MoistureParameters.MoistureCurveName1:
					// A new name part 1 starts a new name, so parts left over from an earlier
					// transfer are cleared and not mixed in.
					CurveNamePart2 = null;
					CurveNamePart3 = null;
					CurveNamePart4 = null;
					CurveNamePart5 = null;
					CurveNamePart1 = Encoding.ASCII.GetString(canData.Data).Replace('\0', ' ');
					break;
				case (int)Sdo.MoistureParameters.MoistureCurveName2:
					CurveNamePart2 = Encoding.ASCII.GetString(canData.Data).Replace('\0', ' ');
					// Parts 2 to 4 trigger the completion check only when blank, since that is
					// where the name ends. Part 5 always triggers it. Early checks do nothing
					// until two points exist.
					if (string.IsNullOrWhiteSpace(CurveNamePart2))
					{
						InvalidateCurveCommandCompletion();
					}
					break;
				case (int)Sdo.MoistureParameters.MoistureCurveName3:
					CurveNamePart3 = Encoding.ASCII.GetString(canData.Data).Replace('\0', ' ');
					if (string.IsNullOrWhiteSpace(CurveNamePart3))
					{
						InvalidateCurveCommandCompletion();
					}
					break;
				case (int)Sdo.MoistureParameters.MoistureCurveName4:
					CurveNamePart4 = Encoding.ASCII.GetString(canData.Data).Replace('\0', ' ');
					if (string.IsNullOrWhiteSpace(CurveNamePart4))
					{
						InvalidateCurveCommandCompletion();
					}
					break;
				case (int)Sdo.MoistureParameters.MoistureCurveName5:
					CurveNamePart5 = Encoding.ASCII.GetString(canData.Data).Replace('\0', ' ');
					InvalidateCurveCommandCompletion();
					break;
				case (int)Sdo.MoistureParameters.GrainType:
					M2GrainModel = (GrainModel) EndianAwareBitConverter.ToUInt32(canData.Data, 0, Endianness.DeviceOrder);
					InvalidateCurveCommandCompletion();
					break;
				case (int)Sdo.MoistureParameters.Offset:
					M2Offset = EndianAwareBitConverter.ToSingle(canData.Data, 0, Endianness.DeviceOrder);
					InvalidateCurveCommandCompletion();
					break;
				case (int)Sdo.MoistureParameters.SampleCount:
					SampleCount = EndianAwareBitConverter.ToInt32(canData.Data, 0, Endianness.DeviceOrder);
					InvalidateCurveCommandCompletion();
					break;
				case (int)Sdo.MoistureParameters.ScioCropPart1:
				case (int)Sdo.MoistureParameters.ScioCropPart2:
				case (int)Sdo.MoistureParameters.ScioCropPart3:
				case (int)Sdo.MoistureParameters.ScioCropPart4:
				case (int)Sdo.MoistureParameters.ScioCropPart5:
				case (int)Sdo.MoistureParameters.ScioCropPart6:
				case (int)Sdo.MoistureParameters.ScioCropPart7:
				case (int)Sdo.MoistureParameters.ScioCropPart8:
					// Allocated on first use; sub-indices 0x0A to 0x11 map to slots 0 to 7 through
					// SubIndex - 10.
					ScioCropParts ??= new string[8];
					var index = canData.SubIndex - 10;
					ScioCropParts[index] = Encoding.ASCII.GetString(canData.Data).Replace('\0', ' ');
					if (string.IsNullOrEmpty(ScioCropParts[index]))
					{
						InvalidateCurveCommandCompletion();
					}
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}


			return Task.FromResult(true);
		}

		private Task<bool> ParseMoistureCurvePercent(CanData canData)
		{
			var percent = canData.Data;
			// The percent arrives in hundredths: 1250 becomes 12.5. Each reply must carry the
			// sub-index equal to the number of points so far. Otherwise it is left unhandled, with
			// a warning only when the value lies between 1 and 65534.
			var val = EndianAwareBitConverter.ToInt32(percent, 0, Endianness.DeviceOrder);
			if (canData.SubIndex != _moisturePoints.Count)
			{
				if (val > 0 && val < ushort.MaxValue)
				{
					Logger.LogWarning("Moisture Percent subindex {0} did not match expected {1}. Received: {2}%", canData.SubIndex, _moisturePoints.Count, val * 0.01);
				}
				return Task.FromResult(false);
			}
			
			// Special handling for subindex 1, because the device doesn't respond to the SDO read of the voltage until the second moisture point is sent
			if (canData.SubIndex <= 0 || _moisturePoints.Count <= 0 || val is not (<= 0 or int.MaxValue))
			{
				_moisturePoints.Add(new MoisturePoint(val * .01, 0));
				return Task.FromResult(true);
			}
			// When the end arrives with only one point, the end value is still added as a second
			// point. For example, a 0 at sub-index 1 adds (0, 0), reaching the two points needed
			// to build the curve.
			if (_moisturePoints.Count == 1)
			{
				_moisturePoints.Add(new MoisturePoint(val * .01, 0));
			}
			Logger.LogInformation("Moisture curve ends at index {0} with {1} points", canData.SubIndex, _moisturePoints.Count);

			InvalidateCurveCommandCompletion();
			return Task.FromResult(true);

		}

		private async Task<bool> ParseMoistureCurveVoltage(CanData canData)
		{
			var data = canData.Data;
			// The voltage arrives in millivolts: 1850 becomes 1.85 V. It fills the voltage of the
			// last point added, whose expected sub-index is the point count minus one.
			var mV = EndianAwareBitConverter.ToInt32(data, 0, Endianness.DeviceOrder);
			var V = mV / 1000.0;

			if (_moisturePoints.Count == 0)
			{
				if (IsPending)
				{
					// A voltage with no moisture point to attach it to fails the pending command.
					await FailCommand(new DeviceCommandException(Resources.MoistureCurveCommands_ParseMoistureCurveVoltage_Received_Voltage_point_but_could_not_find_a_corresponding_moisture_point), false);
				}
				Logger.LogWarning("Voltage data should only be retrieved after moisture percentage");
				return false;
			}

			var point = _moisturePoints.Last();
			if (Math.Abs(point.Voltage) > double.Epsilon && mV > 0 && mV < ushort.MaxValue)
			{
				Logger.LogWarning("Voltage point {0} ({1}) will be overwritten with value {2}", _moisturePoints.Count, point.Voltage, V);
			}

			// On a sub-index mismatch, a positive value below int.MaxValue is logged and still
			// written to the last point. A zero, negative or int.MaxValue value is marked handled
			// and ignored.
			if (canData.SubIndex != _moisturePoints.Count - 1)
			{
				if (mV is > 0 and < int.MaxValue)
				{
					Logger.LogWarning("Voltage subindex {0} did not match expected {1}", canData.SubIndex, _moisturePoints.Count - 1);
				}
				else
				{
					// Voltages of 0 or non-numeric (NaN) will never be stored by N2
					// Ignore, no error
					return true;
				}
			}

			_moisturePoints[_moisturePoints.Count - 1] = new MoisturePoint(point.Moisture, V);

			// Twenty-two points is the maximum curve length, so the voltage of the 22nd point ends
			// the transfer.
			if (_moisturePoints.Count == 22)
			{
				Logger.LogInformation("Moisture curve ends at index {0} with {1} points", canData.SubIndex, _moisturePoints.Count);
				InvalidateCurveCommandCompletion();
			}

			return true;
		}

		private async Task StoreConstituentOffset(int index, string name, float value)
		{
			// Slots run from 0 to 5, so sub-indices stay within 0 to 23.
			if (index >= 6)
			{
				throw new ArgumentOutOfRangeException(nameof(index));
			}

			var nameBytes = new byte[12];
			var nameBytesArray = Encoding.UTF8.GetBytes(name);
			var nameLen = nameBytesArray.Length;
			// Names are cut to 11 bytes, so the 12-byte buffer always keeps at least one zero byte
			// as a terminator.
			if (nameBytesArray.Length <= 11)
			{
				Array.Copy(nameBytesArray, nameBytes, nameBytesArray.Length);
			}
			else
			{
				Array.Copy(nameBytesArray, nameBytes, 11);
				nameLen = 11;
			}

			// Parts are sent while 4*i is at most the name length, so the part holding the
			// terminator is included. For example, 7 bytes sends parts 0 and 1, 8 bytes sends
			// parts 0 to 2, and an empty name sends only part 0.
			for (var i = 0; i*4 <= nameLen; i++)
			{
				await Write((byte) (4 * index + i), nameBytes.Skip(i * 4).Take(4).ToArray(), null, Sdo.ConstituentOffsetsIndex);
			}

			// The offset goes to sub-index 4*slot+3, and only for a named slot.
			if (!string.IsNullOrEmpty(name))
			{
				var offsetBytes = EndianAwareBitConverter.GetBytes(value, Endianness.DeviceOrder);
				await Write((byte) (3 + 4 * index), offsetBytes, null, Sdo.ConstituentOffsetsIndex);
			}
		}

		private async Task StoreMoisturePoint(MoisturePoint point, int index)
		{
			// Moisture is sent in hundredths (15.25 becomes 1525) and voltage in millivolts (1.85
			// V becomes 1850), the same scales the parsers divide back out.
			await Write(Convert.ToInt32(point.Moisture * 100), (byte) index, Sdo.MoistureCurvePercentIndex, 500);
			await Write(Convert.ToInt32(UnitConverter.ConvertValue(point.Voltage, Unit.Volts, Unit.Millivolts)), (byte) index, Sdo.MoistureCurveVoltageIndex, 500);
		}

		private void WhenGrainTypeInformationListsChanges(object? sender, EventArgs e)
		{
			// Only a GrainModelValueFormatter receives the list of available grain types; any
			// other formatter is left as it is.
			if (M2GrainModelProperty.Formatter is GrainModelValueFormatter formatter)
				formatter.AvailableGrainTypeInformation = H2.Commands.MoistureGrainTypeDiscovery.AvailableGrainTypeInformation;
		}

		private bool _retrievingMoistureCurve;

		public double TemeratureCompensationCoefficient { get; private set; }

		/// <summary>
		/// Both properties read straight through to the plot data command of the gage.
		/// </summary>
		public IDeviceProperty ProbeTemperatureProperty
		{
			get { return H2.Commands.H2PlotData.ProbeTemperature; }
		}

		public IDeviceProperty MoistureVoltageProperty
		{
			get { return H2.Commands.H2PlotData.MoistureVoltage; }
		}
	}
}
