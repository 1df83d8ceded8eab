/*
 * Exposes a VCG grain gage's sensor readings as diagnostic properties and keeps their registration
 * in step with the gage hardware. The constructor registers the weight, moisture and test-weight
 * readings in their groupings and builds the overflow sensor property, while the level readings
 * are only stored. When the gage type changes, InvalidateRegistrations drops what that type lacks
 * and restores what it has, then hands a moisture sensor type to InvalidateMoistureDiagnostics.
 * Separately, enabling diagnostics on the device hooks Weight so that each received weight value
 * logs diagnostic data, and disabling unhooks it.
 */
using System;
using Microsoft.Extensions.Logging;

using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.DeviceProperties;
using ELBELIA.Devices.VCG.Properties;
using Resource = ELBELIA.Devices.Properties.Resource;

namespace ELBELIA.Devices.VCG
{
    /// <summary>
    /// Implements IGrainGageTypeMonitor so that a gage type change reaches InvalidateRegistrations;
    /// RegisterProperty, HasDiagnostic and UnregisterDiagnostic are inherited members called
    /// without qualification.
    /// </summary>
    public class DiagnosticModule : VCGModule, IGrainGageTypeMonitor
    {
		/// <summary>
		/// Every reading except the three level readings starts registered here, in its initial
		/// grouping; InvalidateRegistrations later removes whatever the current gage type lacks.
		/// </summary>
		public DiagnosticModule(IVCGDevice device, ILoggerFactory loggerFactory) : base(device, nameof(DiagnosticModule), loggerFactory)
		{
			// A null device throws ArgumentNullException; H2 is the device that every later gage
			// type and moisture type lookup reads.
			H2 = device ?? throw new ArgumentNullException(nameof(device));
			// Each DiagnosticsEnabled adds one Weight hook and each DiagnosticsDisabled removes
			// one, so the two events need to alternate to get exactly one log per weight value.
			H2.DiagnosticsEnabled += H2_DiagnosticsEnabled;
			H2.DiagnosticsDisabled += H2_DiagnosticsDisabled;

			Weight = VCGProperties.Weight.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.WeightCategory]);
			WeightTareCheck = VCGProperties.WeightTareCheck.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.WeightCategory]);
			UncompensatedWeight = VCGProperties.UncompensatedWeight.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.WeightCategory]);
			LoadCell1Voltage = VCGProperties.LoadCell1Voltage.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.WeightCategory]);
			LoadCell2Voltage = VCGProperties.LoadCell2Voltage.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.WeightCategory]);
			// Unlike the other load cells, LoadCell3Voltage starts in the test-weight grouping;
			// the Generic case of InvalidateRegistrations moves it to the weight grouping.
			LoadCell3Voltage = VCGProperties.LoadCell3Voltage.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.TestWeightCategory]);
			LoadCell4Voltage = VCGProperties.LoadCell4Voltage.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.WeightCategory]);
			QValuePW = VCGProperties.QValuePW.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.WeightCategory]);
			AccelEOP = VCGProperties.AccelEOP.AsDiagnostic<DeviceProperty<int>>(this, [ReservedPropertyGroupings.WeightCategory]);
			SlopeAndMotionVoltage = VCGProperties.SlopeAndMotionVoltage.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.WeightCategory]);
			CPWEOP = VCGProperties.CPWEOP.AsDiagnostic<DeviceProperty<int>>(this, [ReservedPropertyGroupings.WeightCategory]);
			UPWEOP = VCGProperties.UPWEOP.AsDiagnostic<DeviceProperty<int>>(this, [ReservedPropertyGroupings.WeightCategory]);
			AccelerometerTemperature = VCGProperties.AccelerometerTemperature.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.WeightCategory]);

			Moisture = VCGProperties.Moisture.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.MoistureCategory]);
			EmMoisture = VCGProperties.EmMoisture.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.MoistureCategory]);

			TestWeight = VCGProperties.TestWeight.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.TestWeightCategory]);
			BulkDensity = VCGProperties.BulkDensity.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.TestWeightCategory]);
			ChamberWeight = VCGProperties.ChamberWeight.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.TestWeightCategory]);
			UncompensatedChamberWeight = VCGProperties.UncompensatedChamberWeight.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.TestWeightCategory]);

			MoistureVoltage = VCGProperties.MoistureVoltage.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.MoistureCategory]);
			AbsoluteMoistureVoltage = VCGProperties.AbsoluteMoistureVoltage.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.MoistureCategory]);
			ProbeTemperature = VCGProperties.ProbeTemperature.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.MoistureCategory]);
			MoistureTareCheck = VCGProperties.MoistureTareCheck.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.MoistureCategory]);
			TestWeightTareCheck = VCGProperties.TestWeightTareCheck.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.TestWeightCategory]);
			OSCVoltage = VCGProperties.OSCVoltage.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.MoistureCategory]);
			EMSupplyVoltage = VCGProperties.EMSupplyVoltage.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.MoistureCategory]);
			OSCFrequency = VCGProperties.OSCFrequency.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.MoistureCategory]);
			QValueTW = VCGProperties.QValueTW.AsDiagnostic<DeviceProperty<double>>(this, [ReservedPropertyGroupings.TestWeightCategory]);
			UTWEOP = VCGProperties.UTWEOP.AsDiagnostic<DeviceProperty<int>>(this, [ReservedPropertyGroupings.TestWeightCategory]);
			CTWEOP = VCGProperties.CTWEOP.AsDiagnostic<DeviceProperty<int>>(this, [ReservedPropertyGroupings.TestWeightCategory]);

			// OverflowSensor is not taken from VCGProperties but created and registered on this
			// module, with a formatter that shows its boolean through the tripped and untripped
			// resource texts, and is then registered as a level diagnostic.
			OverflowSensor = RegisterProperty(ComponentContainer.CreateProperty<bool>(nameof(OverflowSensor),
				new DevicePropertyMetadata(Resource.OverflowSensor),
				new DevicePropertyValueMetadata(new BooleanFormatter(Properties.Resources.DiagnosticModule_DiagnosticModule_Tripped, Properties.Resources.DiagnosticModule_DiagnosticModule_Untripped)))).AsDiagnostic<DeviceProperty<bool>>(this, [ReservedPropertyGroupings.LevelCategory]);
			// The level readings are only stored here, not registered; they become diagnostics
			// only when InvalidateRegistrations handles a Twin or Triple gage.
			LeftLevelReading = VCGProperties.LeftLevelReading;
			RightLevelReading = VCGProperties.RightLevelReading;
			Right2LevelReading = VCGProperties.Right2LevelReading;
		}

		public DeviceProperty<double> AbsoluteMoistureVoltage
		{
			get;
		}

		public DeviceProperty<int> AccelEOP
		{
			get;
		}

		public DeviceProperty<double> AccelerometerTemperature
		{
			get;
		}

		public DeviceProperty<double> BulkDensity
		{
			get;
		}

		public DeviceProperty<double> ChamberWeight
		{
			get;
		}

		public DeviceProperty<int> CPWEOP
		{
			get;
		}

		public DeviceProperty<int> CTWEOP
		{
			get;
		}

		public DeviceProperty<double> EmMoisture
		{
			get;
		}

		public DeviceProperty<double> EMSupplyVoltage
		{
			get;
		}

		public IVCGDevice H2
		{
			get;
		}

		public DeviceProperty<int> LeftLevelReading
		{
			get;
		}

		public DeviceProperty<double> LoadCell1Voltage
		{
			get;
		}

		public DeviceProperty<double> LoadCell2Voltage
		{
			get;
		}

		public DeviceProperty<double> LoadCell3Voltage
		{
			get;
		}

		public DeviceProperty<double> LoadCell4Voltage
		{
			get;
		}

		public DeviceProperty<double> Moisture
		{
			get;
		}

		public DeviceProperty<double> MoistureTareCheck
		{
			get;
		}

		/// <summary>
		/// When set, InvalidateRegistrations uses this type instead of asking the device; as a
		/// plain auto-property, setting it has no effect until the next InvalidateRegistrations
		/// call.
		/// </summary>
		public MoistureSensorType? MoistureTypeOverride
		{
			get; set;
		}

		public DeviceProperty<double> MoistureVoltage
		{
			get;
		}

		public DeviceProperty<double> OSCFrequency
		{
			get;
		}

		public DeviceProperty<double> OSCVoltage
		{
			get;
		}

		public DeviceProperty<bool> OverflowSensor
		{
			get;
		}

		public DeviceProperty<double> ProbeTemperature
		{
			get;
		}

		public DeviceProperty<double> QValuePW
		{
			get;
		}

		public DeviceProperty<double> QValueTW
		{
			get;
		}

		public DeviceProperty<int> Right2LevelReading
		{
			get;
		}

		public DeviceProperty<int> RightLevelReading
		{
			get;
		}

		public DeviceProperty<double> SlopeAndMotionVoltage
		{
			get;
		}

		public DeviceProperty<double> TestWeight
		{
			get;
		}

		public DeviceProperty<double> TestWeightTareCheck
		{
			get;
		}

		public DeviceProperty<double> UncompensatedChamberWeight
		{
			get;
		}

		public DeviceProperty<double> UncompensatedWeight
		{
			get;
		}

		public DeviceProperty<int> UPWEOP
		{
			get;
		}

		public DeviceProperty<int> UTWEOP
		{
			get;
		}

		public DeviceProperty<double> Weight
		{
			get;
		}

		public DeviceProperty<double> WeightTareCheck
		{
			get;
		}

		/// <summary>
		/// Both arguments are ignored and InvalidateRegistrations rereads the type from H2, so the
		/// device's GrainGageType must already hold the new value when this runs.
		/// </summary>
		void IGrainGageTypeMonitor.OnGrainGageTypeChanged(IVCGDevice gg, DevicePropertyChangedEventArgs<GrainGageType> e)
		{
			InvalidateRegistrations();
		}

		/// <summary>
		/// EM turns the eight EM-specific readings on and every other type turns them off; because
		/// SetRegistered only acts on a change, repeating a call with the same type leaves those
		/// eight untouched.
		/// </summary>
		public void InvalidateMoistureDiagnostics(MoistureSensorType type)
		{
			bool isEMMoistureType = type == MoistureSensorType.EM;

			SetRegistered(EmMoisture, isEMMoistureType, ReservedPropertyGroupings.MoistureCategory);
			SetRegistered(MoistureVoltage, isEMMoistureType, ReservedPropertyGroupings.MoistureCategory);
			SetRegistered(AbsoluteMoistureVoltage, isEMMoistureType, ReservedPropertyGroupings.MoistureCategory);
			SetRegistered(ProbeTemperature, isEMMoistureType, ReservedPropertyGroupings.MoistureCategory);
			SetRegistered(MoistureTareCheck, isEMMoistureType, ReservedPropertyGroupings.MoistureCategory);
			SetRegistered(OSCVoltage, isEMMoistureType, ReservedPropertyGroupings.MoistureCategory);
			SetRegistered(EMSupplyVoltage, isEMMoistureType, ReservedPropertyGroupings.MoistureCategory);
			SetRegistered(OSCFrequency, isEMMoistureType, ReservedPropertyGroupings.MoistureCategory);
			
			// Moisture itself stays for every type except SCiO, including EM.
			if (type == MoistureSensorType.SCiO)
			{
				Moisture.UnregisterDiagnostic(ReservedPropertyGroupings.MoistureCategory);
			}
			else
			{
				// Unlike the SetRegistered calls above, this registers Moisture again without
				// checking HasDiagnostic first.
				Moisture.AsDiagnostic<DeviceProperty<double>>(ReservedPropertyGroupings.MoistureCategory);
			}
		}

		/// <summary>
		/// Runs in three steps: the switch on gage type, the test-weight block, then the moisture
		/// step. The order matters because later steps can undo earlier ones.
		/// </summary>
		protected virtual void InvalidateRegistrations()
		{
			// Register diagnostics based on the grain gage type
			// Anything not explicitly specified is registered by default, anything that doesn't exist on our hardware must be explicitly unregistered
			switch (H2.GrainGageType)
			{
				// Classic keeps the overflow sensor as a level diagnostic and drops only the
				// fourth load cell.
				case GrainGageType.Classic:
					OverflowSensor.AsDiagnostic<DeviceProperty<bool>>(ReservedPropertyGroupings.LevelCategory);
					UnregisterDiagnostic(LoadCell4Voltage);
					break;
				case GrainGageType.Single:
					UnregisterDiagnostic(LoadCell4Voltage);
					UnregisterDiagnostic(OverflowSensor);
					break;
				// Twin registers its left and right level readings, then jumps to Single for its
				// removals.
				case GrainGageType.Twin:
					LeftLevelReading.AsDiagnostic<DeviceProperty<int>>(this, [ReservedPropertyGroupings.LevelCategory]);
					RightLevelReading.AsDiagnostic<DeviceProperty<int>>(this, [ReservedPropertyGroupings.LevelCategory]);
					goto case GrainGageType.Single;
				// Example: Triple registers Right2LevelReading, jumps to Twin for the left and
				// right readings, then to Single, ending with all three level readings registered
				// and neither LoadCell4Voltage nor OverflowSensor.
				case GrainGageType.Triple:
					Right2LevelReading.AsDiagnostic<DeviceProperty<int>>(this, [ReservedPropertyGroupings.LevelCategory]);
					goto case GrainGageType.Twin;
				case GrainGageType.Generic:
					UnregisterDiagnostic(LoadCell3Voltage);
					UnregisterDiagnostic(LoadCell4Voltage);
					UnregisterDiagnostic(TestWeight);
					UnregisterDiagnostic(TestWeightTareCheck);
					UnregisterDiagnostic(ChamberWeight);
					UnregisterDiagnostic(BulkDensity);
					UnregisterDiagnostic(UncompensatedChamberWeight);
					UnregisterDiagnostic(QValueTW);
					UnregisterDiagnostic(UTWEOP);
					UnregisterDiagnostic(CTWEOP);
					UnregisterDiagnostic(Moisture);
					UnregisterDiagnostic(MoistureVoltage);
					UnregisterDiagnostic(AbsoluteMoistureVoltage);
					UnregisterDiagnostic(ProbeTemperature);
					UnregisterDiagnostic(MoistureTareCheck);
					UnregisterDiagnostic(OSCVoltage);
					UnregisterDiagnostic(EMSupplyVoltage);
					UnregisterDiagnostic(OSCFrequency);
					UnregisterDiagnostic(OverflowSensor);
					// These run after the UnregisterDiagnostic calls above, so LoadCell3Voltage
					// and LoadCell4Voltage end registered under the weight grouping; reversing the
					// order would leave them unregistered.
					LoadCell3Voltage.AsDiagnostic<DeviceProperty<double>>(ReservedPropertyGroupings.WeightCategory);
					LoadCell4Voltage.AsDiagnostic<DeviceProperty<double>>(ReservedPropertyGroupings.WeightCategory);
					break;
				// Stationary and ELWS share this case: both drop the third and fourth load cells
				// and the overflow sensor.
				case GrainGageType.Stationary:
				case GrainGageType.ELWS:
					UnregisterDiagnostic(LoadCell3Voltage);
					UnregisterDiagnostic(LoadCell4Voltage);
					UnregisterDiagnostic(OverflowSensor);
					break;
				// Any type not listed drops only LoadCell4Voltage.
				default:
					UnregisterDiagnostic(LoadCell4Voltage);
					break;
			}
			// For Generic these removals repeat those in the switch and change nothing; Stationary
			// additionally loses SlopeAndMotionVoltage and QValuePW.
			if (H2.GrainGageType is GrainGageType.Stationary or GrainGageType.Generic or GrainGageType.ELWS)
			{
				UnregisterDiagnostic(TestWeight);
				UnregisterDiagnostic(TestWeightTareCheck);
				UnregisterDiagnostic(ChamberWeight);
				UnregisterDiagnostic(BulkDensity);
				UnregisterDiagnostic(UncompensatedChamberWeight);
				UnregisterDiagnostic(QValueTW);
				UnregisterDiagnostic(UTWEOP);
				UnregisterDiagnostic(CTWEOP);
				if(H2.GrainGageType == GrainGageType.Stationary)
				{
					UnregisterDiagnostic(SlopeAndMotionVoltage);
					UnregisterDiagnostic(QValuePW);
				}
			}
			else if (!HasDiagnostic(TestWeight))
			{
				// TestWeight acts as the marker for the whole set: if it is missing, the group is
				// treated as removed and all of it is restored, with LoadCell3Voltage back in the
				// test-weight grouping and SlopeAndMotionVoltage and QValuePW in the weight
				// grouping. If TestWeight is still registered, none of this runs.
				TestWeight.AsDiagnostic<DeviceProperty<double>>(ReservedPropertyGroupings.TestWeightCategory);
				TestWeightTareCheck.AsDiagnostic<DeviceProperty<double>>(ReservedPropertyGroupings.TestWeightCategory);
				ChamberWeight.AsDiagnostic<DeviceProperty<double>>(ReservedPropertyGroupings.TestWeightCategory);
				BulkDensity.AsDiagnostic<DeviceProperty<double>>(ReservedPropertyGroupings.TestWeightCategory);
				UncompensatedChamberWeight.AsDiagnostic<DeviceProperty<double>>(ReservedPropertyGroupings.TestWeightCategory);
				LoadCell3Voltage.AsDiagnostic<DeviceProperty<double>>(ReservedPropertyGroupings.TestWeightCategory);
				QValueTW.AsDiagnostic<DeviceProperty<double>>(ReservedPropertyGroupings.TestWeightCategory);
				UTWEOP.AsDiagnostic<DeviceProperty<int>>(ReservedPropertyGroupings.TestWeightCategory);
				CTWEOP.AsDiagnostic<DeviceProperty<int>>(ReservedPropertyGroupings.TestWeightCategory);
				SlopeAndMotionVoltage.AsDiagnostic<DeviceProperty<double>>(ReservedPropertyGroupings.WeightCategory);
				QValuePW.AsDiagnostic<DeviceProperty<double>>(ReservedPropertyGroupings.WeightCategory);
			}

			// The moisture type comes from the override first, then from the H2 grain gage's
			// system info, and is EM for any other device. This step runs for every gage type, so
			// it decides the final moisture registrations, even for Generic, whose switch case
			// removed them earlier.
			if (MoistureTypeOverride != null)
			{
				InvalidateMoistureDiagnostics(MoistureTypeOverride.Value);
			}
			else if (H2 is IH2GrainGage h2)
			{
				InvalidateMoistureDiagnostics(h2.Commands.SystemInfo.MoistureSensorType);
			}
			else
			{
				InvalidateMoistureDiagnostics(MoistureSensorType.EM);
			}
		}

		private void H2_DiagnosticsDisabled(object sender, EventArgs e)
		{
			Weight.ValueReceived -= OnValueReceived;
		}

		private void H2_DiagnosticsEnabled(object sender, EventArgs e)
		{
			Weight.ValueReceived += OnValueReceived;
		}

		/// <summary>
		/// Logs once for each Weight value received while the hook is attached.
		/// </summary>
		private void OnValueReceived(object sender, DevicePropertyValueReceivedEventArgs e)
		{
			this.LogDiagnosticData();
		}

		/// <summary>
		/// Changes state only when the current registration differs from the wanted one, so
		/// repeated calls add no duplicate registrations; the groupings are used only when
		/// registering.
		/// </summary>
		private void SetRegistered(DeviceProperty prop, bool registered, params DevicePropertyGrouping[] groupings)
		{
			if (!HasDiagnostic(prop) && registered)
			{
				prop.AsDiagnostic(groupings);
			}
			else if (HasDiagnostic(prop) && !registered)
			{
				UnregisterDiagnostic(prop);
			}
		}

	}
}
