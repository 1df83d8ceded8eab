/*
 * Holds twenty tilt calibration coefficients: twelve Module values (A to D, each in x, y and z),
 * four plot weights and four test weights. Each group has a calibration status derived from its A
 * and D values. The values come either from a settings store, where GetDspTiltSettings wraps one
 * module's entry and GetFromH2Settings reads each key, or from an XML file written by Serialize
 * and read back by Deserialize. The == operator and Equals compare all twenty values exactly,
 * while ChassisSettingsEqual compares only the weights, within tolerances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

using ELBELIA.Devices.DeviceProperties;

using Microsoft.Extensions.Logging;

using static ELBELIA.Devices.VCG.DeviceProperties.VCGProperties;

namespace ELBELIA.Devices.VCG;

[Serializable]
[XmlRoot(Namespace = "urn:juniper:alta:dsptiltsettings", ElementName = "DspTiltSettings", IsNullable = false)]
public class DspTiltSettings {
	/// <summary>
	/// These tolerances are static and writable, so changing one alters every status property and
	/// ChassisSettingsEqual for all instances. The A, B and C coefficients use the tighter value
	/// here, and D uses the looser value below.
	/// </summary>
	public static double CoefficientAbcEpsilon = 0.00001;
	public static double CoefficientDEpsilon = 0.01;

	/// <summary>
	/// Uncalibrated when |ModuleDx| is below 0.01, or when ModuleDx is negative and ModuleAx is
	/// within 0.00001 of 1.0. For example Dx = 0.005 gives Uncalibrated, Dx = -2 with Ax = 1.000001
	/// gives Uncalibrated, and Dx = 3 gives Calibrated whatever Ax is.
	/// </summary>
	public CalibrationStatus MCalibrationStatus => Math.Abs(ModuleDx) < CoefficientDEpsilon
											? CalibrationStatus.Uncalibrated
											: ModuleDx <= 0.0 &&
											  Math.Abs(ModuleAx - 1.0) < CoefficientAbcEpsilon
												? CalibrationStatus.Uncalibrated
												: CalibrationStatus.Calibrated;

	/// <summary>
	/// ModuleAx and ModuleDx are the only Module values that MCalibrationStatus reads. The others
	/// count only for equality and hashing.
	/// </summary>
	public double ModuleAx { get; set; }

	public double ModuleAy { get; set; }

	public double ModuleAz { get; set; }

	public double ModuleBx { get; set; }

	public double ModuleBy { get; set; }

	public double ModuleBz { get; set; }

	public double ModuleCx { get; set; }

	public double ModuleCy { get; set; }

	public double ModuleCz { get; set; }

	public double ModuleDx { get; set; }

	public double ModuleDy { get; set; }

	public double ModuleDz { get; set; }

	/// <summary>
	/// This follows the same rule as MCalibrationStatus, using PlotWeightD and PlotWeightA. For
	/// example D = -0.5 with A = 1.0 gives Uncalibrated, while D = 0.5 with A = 1.0 gives
	/// Calibrated because D is positive.
	/// </summary>
	public CalibrationStatus PCalibrationStatus => Math.Abs(PlotWeightD) < CoefficientDEpsilon
											? CalibrationStatus.Uncalibrated
											: PlotWeightD <= 0.0 &&
											  Math.Abs(PlotWeightA - 1.0) < CoefficientAbcEpsilon
												? CalibrationStatus.Uncalibrated
												: CalibrationStatus.Calibrated;

	/// <summary>
	/// Plot weights feed PCalibrationStatus and ChassisSettingsEqual.
	/// </summary>
	public double PlotWeightA { get; set; }

	public double PlotWeightB { get; set; }

	public double PlotWeightC { get; set; }

	public double PlotWeightD { get; set; }

	/// <summary>
	/// This follows the same rule again, applied to TestWeightD and TestWeightA.
	/// </summary>
	public CalibrationStatus TCalibrationStatus => Math.Abs(TestWeightD) < CoefficientDEpsilon
											? CalibrationStatus.Uncalibrated
											: TestWeightD <= 0.0 &&
											  Math.Abs(TestWeightA - 1.0) < CoefficientAbcEpsilon
												? CalibrationStatus.Uncalibrated
												: CalibrationStatus.Calibrated;

	public double TestWeightA { get; set; }

	public double TestWeightB { get; set; }

	public double TestWeightC { get; set; }

	public double TestWeightD { get; set; }

	/// <summary>
	/// Module coefficients are ignored here. For example, plot D values of 2.000 and 2.005 count as
	/// equal because they are within 0.01, though == would report a difference. Both arguments must
	/// be non-null.
	/// </summary>
	public static bool ChassisSettingsEqual(DspTiltSettings tilt1, DspTiltSettings tilt2)
		=> Math.Abs(tilt1.PlotWeightA - tilt2.PlotWeightA) < CoefficientAbcEpsilon &&
		   Math.Abs(tilt1.PlotWeightB - tilt2.PlotWeightB) < CoefficientAbcEpsilon &&
		   Math.Abs(tilt1.PlotWeightC - tilt2.PlotWeightC) < CoefficientAbcEpsilon &&
		   Math.Abs(tilt1.PlotWeightD - tilt2.PlotWeightD) < CoefficientDEpsilon &&
		   Math.Abs(tilt1.TestWeightA - tilt2.TestWeightA) < CoefficientAbcEpsilon &&
		   Math.Abs(tilt1.TestWeightB - tilt2.TestWeightB) < CoefficientAbcEpsilon &&
		   Math.Abs(tilt1.TestWeightC - tilt2.TestWeightC) < CoefficientAbcEpsilon &&
		   Math.Abs(tilt1.TestWeightD - tilt2.TestWeightD) < CoefficientDEpsilon;

	/// <summary>
	/// FileMode.Open throws if the file is missing, and FileShare.Read lets other readers keep the
	/// file open. The cast expects a DspTiltSettings root in the namespace given by XmlRoot.
	/// </summary>
	public static DspTiltSettings Deserialize(string filePath)
	{
		using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
		XmlSerializer serializer = new(typeof(DspTiltSettings));
		return (DspTiltSettings)serializer.Deserialize(stream)!;
	}

	public static DspTiltSettings GetDspTiltSettings(DspTiltSettingsModule dspTiltSettingsModule,
		ILoggerFactory loggerFactory)
	{
		// The logger is created once and shared by the pair-building call and the temporary store.
		ILogger<H2Settings> localSettingsLogger = loggerFactory.CreateLogger<H2Settings>();
		// The result is used as a key/value pair that becomes the single entry of the store below.
		var forDevice = H2Settings.CreateSettings(dspTiltSettingsModule, localSettingsLogger);
		// The temporary store holds only this one device's entry, and GetFromH2Settings then reads
		// every value from it.
		H2Settings localSettings = new(localSettingsLogger)
		{
			//Depends on the reference to be updatable
			Settings = new Dictionary<string, List<H2Settings.Setting>> {{forDevice.Key, forDevice.Value}}
		};

		return GetFromH2Settings(localSettings);
	}

	public static DspTiltSettings GetFromH2Settings(H2Settings local)
	{
		// Every lookup uses this fixed nickname, so the store passed in must hold its values under
		// it.
		const string deviceNickName = "DspTiltSettingsModule";
		// DefaultFloatFormatter comes from the static import of VCGProperties and is used for all
		// twenty reads.
		DecimalValueFormatter formatter = DefaultFloatFormatter;

		// Stored ModuleCx lands in ModuleCz and stored ModuleCz lands in ModuleCx, while ModuleCy
		// is unchanged. Serialize writes properties by their own names without swapping back, so
		// the XML file holds the values under their swapped names.
		DspTiltSettings dspTiltSettings = new()
		{
			ModuleAx = local.Get<double>(deviceNickName, "ModuleAx", formatter),
			ModuleAy = local.Get<double>(deviceNickName, "ModuleAy", formatter),
			ModuleAz = local.Get<double>(deviceNickName, "ModuleAz", formatter),
			ModuleBx = local.Get<double>(deviceNickName, "ModuleBx", formatter),
			ModuleBy = local.Get<double>(deviceNickName, "ModuleBy", formatter),
			ModuleBz = local.Get<double>(deviceNickName, "ModuleBz", formatter),
			//Note reversal here is per compatibility with the Alta 1 code
			ModuleCz = local.Get<double>(deviceNickName, "ModuleCx", formatter),
			ModuleCy = local.Get<double>(deviceNickName, "ModuleCy", formatter),
			ModuleCx = local.Get<double>(deviceNickName, "ModuleCz", formatter),
			ModuleDx = local.Get<double>(deviceNickName, "ModuleDx", formatter),
			ModuleDy = local.Get<double>(deviceNickName, "ModuleDy", formatter),
			ModuleDz = local.Get<double>(deviceNickName, "ModuleDz", formatter),
			PlotWeightA = local.Get<double>(deviceNickName, "PlotWeightA", formatter),
			PlotWeightB = local.Get<double>(deviceNickName, "PlotWeightB", formatter),
			PlotWeightC = local.Get<double>(deviceNickName, "PlotWeightC", formatter),
			PlotWeightD = local.Get<double>(deviceNickName, "PlotWeightD", formatter),
			TestWeightA = local.Get<double>(deviceNickName, "TestWeightA", formatter),
			TestWeightB = local.Get<double>(deviceNickName, "TestWeightB", formatter),
			TestWeightC = local.Get<double>(deviceNickName, "TestWeightC", formatter),
			TestWeightD = local.Get<double>(deviceNickName, "TestWeightD", formatter)
		};

		return dspTiltSettings;
	}

	/// <summary>
	///     Equality check overridden.
	/// </summary>
	/// <param name="left"></param>
	/// <param name="right"></param>
	/// <returns></returns>
	public static bool operator ==(DspTiltSettings left, DspTiltSettings right) => Equals(left, right);

	/// <summary>
	///     Inequality check overridden.
	/// </summary>
	/// <param name="left"></param>
	/// <param name="right"></param>
	/// <returns></returns>
	public static bool operator !=(DspTiltSettings left, DspTiltSettings right) => !Equals(left, right);

	/// <summary>
	/// An empty path also raises ArgumentNullException, not only null.
	/// </summary>
	public static void Serialize(string filePath, DspTiltSettings dspTiltSettings)
	{
		if (string.IsNullOrEmpty(filePath))
			throw new ArgumentNullException(nameof(filePath));

		// FileMode.Create overwrites any existing file at the path.
		using var stream = new FileStream(filePath, FileMode.Create);
		// Mapping the empty prefix to the XmlRoot namespace writes unprefixed elements, which
		// Deserialize reads back. The get-only status properties and the static tolerances are not
		// written by XmlSerializer.
		XmlSerializerNamespaces ns = new();
		ns.Add("", "urn:juniper:alta:dsptiltsettings");
		XmlSerializer serializer = new(typeof(DspTiltSettings));
		serializer.Serialize(stream, dspTiltSettings, ns);
	}

	/// <summary>
	/// An exact type match is required, so a derived-class instance never equals a base instance.
	/// Matching types go on to the exact field comparison.
	/// </summary>
	public override bool Equals(object? obj)
	{
		if (obj is null)
			return false;
		if (ReferenceEquals(this, obj))
			return true;
		return obj.GetType() == GetType() && Equals((DspTiltSettings)obj);
	}

	/// <summary>
	/// Each step multiplies the running hash by 397 and XORs in the next value, and unchecked lets
	/// the multiplication wrap on overflow. All twenty values take part, which is the same set
	/// Equals compares.
	/// </summary>
	public override int GetHashCode()
	{
		unchecked
		{
			var hashCode = ModuleAx.GetHashCode();
			hashCode = hashCode * 397 ^ ModuleAy.GetHashCode();
			hashCode = hashCode * 397 ^ ModuleAz.GetHashCode();
			hashCode = hashCode * 397 ^ ModuleBx.GetHashCode();
			hashCode = hashCode * 397 ^ ModuleBy.GetHashCode();
			hashCode = hashCode * 397 ^ ModuleBz.GetHashCode();
			hashCode = hashCode * 397 ^ ModuleCx.GetHashCode();
			hashCode = hashCode * 397 ^ ModuleCy.GetHashCode();
			hashCode = hashCode * 397 ^ ModuleCz.GetHashCode();
			hashCode = hashCode * 397 ^ ModuleDx.GetHashCode();
			hashCode = hashCode * 397 ^ ModuleDy.GetHashCode();
			hashCode = hashCode * 397 ^ ModuleDz.GetHashCode();
			hashCode = hashCode * 397 ^ TestWeightA.GetHashCode();
			hashCode = hashCode * 397 ^ TestWeightB.GetHashCode();
			hashCode = hashCode * 397 ^ TestWeightC.GetHashCode();
			hashCode = hashCode * 397 ^ TestWeightD.GetHashCode();
			hashCode = hashCode * 397 ^ PlotWeightA.GetHashCode();
			hashCode = hashCode * 397 ^ PlotWeightB.GetHashCode();
			hashCode = hashCode * 397 ^ PlotWeightC.GetHashCode();
			hashCode = hashCode * 397 ^ PlotWeightD.GetHashCode();
			return hashCode;
		}
	}

	/// <summary>
	/// double.Equals is exact, with no tolerance applied. It treats NaN as equal to NaN and 0.0 as
	/// equal to -0.0.
	/// </summary>
	protected bool Equals(DspTiltSettings other)
		=> ModuleAx.Equals(other.ModuleAx) && ModuleAy.Equals(other.ModuleAy) && ModuleAz.Equals(other.ModuleAz) &&
		   ModuleBx.Equals(other.ModuleBx) && ModuleBy.Equals(other.ModuleBy) && ModuleBz.Equals(other.ModuleBz) &&
		   ModuleCx.Equals(other.ModuleCx) && ModuleCy.Equals(other.ModuleCy) && ModuleCz.Equals(other.ModuleCz) &&
		   ModuleDx.Equals(other.ModuleDx) && ModuleDy.Equals(other.ModuleDy) && ModuleDz.Equals(other.ModuleDz) &&
		   TestWeightA.Equals(other.TestWeightA) && TestWeightB.Equals(other.TestWeightB) &&
		   TestWeightC.Equals(other.TestWeightC) && TestWeightD.Equals(other.TestWeightD) &&
		   PlotWeightA.Equals(other.PlotWeightA) && PlotWeightB.Equals(other.PlotWeightB) &&
		   PlotWeightC.Equals(other.PlotWeightC) && PlotWeightD.Equals(other.PlotWeightD);
}
