/*
 * Moisture calibration curve holding probe coefficients, chamber and bucket weights, M2 and Scio
 * settings, per-constituent offsets and an ordered list of moisture and voltage points, stored as
 * XML. Curves are built empty, from Default, by copy, from a file, or fitted through a dry and a
 * wet reading with a logarithmic or a linear model. GetErrorMessage holds the validity rules
 * behind IsValid and IsInvalid. Equality and hashing use Name alone, which the XML omits, so
 * Deserialize takes it from the file name. AreSame adds a tolerance-based comparison of every
 * stored value.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using DorneBex.Core.Serialization;

#pragma warning disable SYSLIB0050 // Type or member is obsolete

namespace ELBELIA.Devices;

[Serializable]
[XmlRoot(ElementName = "MoistureCurve", Namespace = "urn:velviza:alta:moisturecurve", IsNullable = false)]
public class MoistureCurve
{
    public const string DefaultExtension = ".xml";
    public const string H2Moisture2Extension = ".m2m";

    /// <summary>
    /// Starts with no points or offsets, the Default* coefficients declared at the end of the
    /// class, and a null Name; XmlSerializer needs this parameterless form.
    /// </summary>
    public MoistureCurve()
    {
        ConstituentOffsets = new SerializableDictionary<string, double>();
        EMFCoefficient = DefaultEmf;
        EMZCoefficient = DefaultEmz;
        EMVCoefficient = DefaultEmv;
        TemperatureCoefficient = DefaultTemperatureCoefficient;
        MoisturePoints = new Collection<MoisturePoint>();
    }

    public MoistureCurve(string name, double calibrationTemperature) : this()
    {
        // An empty name is rejected as well as null, with ArgumentNullException in both cases.
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentNullException(nameof(name));
        }
        Name = name;
        CalibrationTemperature = calibrationTemperature;
    }

    /// <summary>
    /// Copies every stored value. The points go into a new collection that holds the same
    /// MoisturePoint objects, while the offset dictionary is rebuilt entry by entry, so adding to
    /// either collection leaves the source untouched.
    /// </summary>
    public MoistureCurve(MoistureCurve copyCurve)
    {
        // Copy all the initial values of the original into this handler
        EMFCoefficient = copyCurve.EMFCoefficient;
        EMZCoefficient = copyCurve.EMZCoefficient;
        EMVCoefficient = copyCurve.EMVCoefficient;
        TemperatureCoefficient = copyCurve.TemperatureCoefficient;
        MoisturePoints = new Collection<MoisturePoint>(copyCurve.MoisturePoints.ToList());
        CalibrationTemperature = copyCurve.CalibrationTemperature;
        FullChamberWeight = copyCurve.FullChamberWeight;
        ChamberInsertsCount = copyCurve.ChamberInsertsCount;
        M2GrainModel = copyCurve.M2GrainModel;
        M2Offset = copyCurve.M2Offset;
        FullBucketWeight = copyCurve.FullBucketWeight;
        EffectiveCupVolume = copyCurve.EffectiveCupVolume;
        Name = copyCurve.Name;
        ScioCrop = copyCurve.ScioCrop;
        SampleCount = copyCurve.SampleCount;

        ConstituentOffsets = new SerializableDictionary<string, double>();

        foreach (var offset in copyCurve.ConstituentOffsets)
        {
            ConstituentOffsets.Add(offset.Key, offset.Value);
        }
    }

    // Gets and sets the temperature for which the curve was calibrated
    public double CalibrationTemperature { get; set; }

    public int ChamberInsertsCount
    {
        get;
        set;
    }

    public SerializableDictionary<string, double> ConstituentOffsets { get; set; }

    // Cup volume (cubic inches)
    public double EffectiveCupVolume { get; set; }

    // EMF - slope
    public double EMFCoefficient { get; set; }

    // Offset to be added to Voltage when calculating curve
    public double EMVCoefficient { get; set; }

    // EMZ - Offset of dry air, used as zero.
    public double EMZCoefficient { get; set; }

    /// <summary>
    /// A curve with any M2 grain model other than None gets the .m2m extension; a curve without one
    /// gets .xml.
    /// </summary>
    public string Extension
    {
        get
        {
            return M2GrainModel == GrainModel.None ? DefaultExtension : H2Moisture2Extension;
        }
    }

    public double FullBucketWeight { get; set; }

    // Weight of chamber filled with air, in grams
    public double FullChamberWeight { get; set; }

    /// <summary>
    /// Runs the full GetErrorMessage rule set on each read.
    /// </summary>
    public bool IsInvalid => !IsValid(this);

    /// <summary>
    /// A crop name that is whitespace only counts as not Scio.
    /// </summary>
    public bool IsScio => !string.IsNullOrWhiteSpace(ScioCrop);

    // Grain model used when the M2 feature is on
    [XmlIgnore]
    public GrainModel M2GrainModel { get; set; }

    /// <summary>
    /// XML form of M2GrainModel, hidden from editor completion: writes the enum name, or the raw
    /// integer when the value has no defined name.
    /// </summary>
    [XmlElement("M2GrainModel")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public string M2GrainModelInternal
    {
        get
        {
            // Enum.TryParse accepts numeric text, so an undefined value written as its integer
            // reads back as the same value.
            if (!Enum.IsDefined(typeof(GrainModel), M2GrainModel))
            {
                return ((int)M2GrainModel).ToString();
            }
            return M2GrainModel.ToString();
        }
        set
        {
            // Unparsable text becomes GrainModel.Unknown rather than throwing while a file is
            // read.
            M2GrainModel = Enum.TryParse(value, out GrainModel result) ? result : GrainModel.Unknown;
        }
    }

    public float M2Offset { get; set; }

    /// <summary>
    /// Get-only, so XmlSerializer fills it by adding to the collection created in the constructor.
    /// </summary>
    public Collection<MoisturePoint> MoisturePoints { get; }

    // Don't write this to the file after it's copied into this handler
    [XmlIgnore]
    public string Name { get; set; }

    public int SampleCount
    {
        get;
        set;
    }

    public string ScioCrop { get; set; }

    // Temperature
    public double TemperatureCoefficient { get; set; }

    /// <summary>
    /// Curves are the same only when Equals matches their names and every stored value agrees: most
    /// doubles within 0.001, weights within 1, counts and crop exactly, and points pairwise within
    /// their own tolerances.
    /// </summary>
    public static bool AreSame(MoistureCurve curve1, MoistureCurve curve2)
    {
        if (!Equals(curve1, curve2))
        {
            return false;
        }

        // Reached with both arguments null, because Equals(null, null) is true; two null curves
        // are therefore not the same.
        if (curve1 is null || curve2 is null)
        {
            return false;
        }

        // With floats a difference of less than 0.001 should be considered the 
        // same thing (fuzz)
        const float Fuzz = 0.001f;

        // Example: calibration temperatures 20.0005 and 20.0 differ by 0.0005, within Fuzz, so
        // they match.
        if (Math.Abs(curve1.CalibrationTemperature - curve2.CalibrationTemperature) > Fuzz)
        {
            return false;
        }

        if (Math.Abs(curve1.EMFCoefficient - curve2.EMFCoefficient) > Fuzz)
        {
            return false;
        }

        if (Math.Abs(curve1.EMVCoefficient - curve2.EMVCoefficient) > Fuzz)
        {
            return false;
        }

        if (Math.Abs(curve1.EMZCoefficient - curve2.EMZCoefficient) > Fuzz)
        {
            return false;
        }

        if (Math.Abs(curve1.EffectiveCupVolume - curve2.EffectiveCupVolume) > Fuzz)
        {
            return false;
        }

        // Weights allow a whole unit of difference; for example 500.4 and 501.2 match, but 500.0
        // and 501.5 do not.
        if (Math.Abs(curve1.FullChamberWeight - curve2.FullChamberWeight) > 1)
        {
            return false;
        }

        if (Math.Abs(curve1.FullBucketWeight - curve2.FullBucketWeight) > 1)
        {
            return false;
        }

        if (Math.Abs(curve1.TemperatureCoefficient - curve2.TemperatureCoefficient) > Fuzz)
        {
            return false;
        }

        if (curve1.ChamberInsertsCount != curve2.ChamberInsertsCount)
        {
            return false;
        }

        // Only curve1's crop is consulted, which is enough because the crop comparison below
        // rejects any pair whose crops differ.
        if (Math.Abs(curve1.M2Offset - curve2.M2Offset) > Fuzz && !curve1.IsScio)
        {
            return false;
        }

        if (!Equals(curve1.M2GrainModel, curve2.M2GrainModel) && !curve1.IsScio)
        {
            return false;
        }

        {
            // Null and empty crop names compare as equal.
            string curve1ScioCrop = curve1.ScioCrop ?? "";
            string curve2ScioCrop = curve2.ScioCrop ?? "";
            if (curve1ScioCrop != curve2ScioCrop)
            {
                return false;
            }
        }

        if (curve1.SampleCount != curve2.SampleCount)
        {
            return false;
        }

        #region MoisturePoint compare

        // Equal counts are checked first so the pairwise loop below can index both lists with the
        // same i.
        if (curve1.MoisturePoints.Count != curve2.MoisturePoints.Count)
        {
            return false;
        }

        #endregion
        #region Constituent Offsets

        if (curve1.ConstituentOffsets.Count != curve2.ConstituentOffsets.Count)
        {
            return false;
        }

        // Together with the equal counts, finding every curve1 key in curve2 means the two key
        // sets are identical.
        foreach (string key in curve1.ConstituentOffsets.Keys)
        {
            if (!curve2.ConstituentOffsets.ContainsKey(key) ||
                (Math.Abs(curve1.ConstituentOffsets[key] - curve2.ConstituentOffsets[key]) > Fuzz))
            {
                return false;
            }
        }

        #endregion
        for (int i = 0; i < curve1.MoisturePoints.Count; i++)
        {
            // Points reported as unequal still pass when moisture is within 0.01 and voltage
            // within 0.00099; for example (12.005, 1.2005) matches (12.0, 1.2).
            if (curve1.MoisturePoints[i] != curve2.MoisturePoints[i])
            {

                // Fuzz outside the while if we are dealing with floats
                if (Math.Abs(curve1.MoisturePoints[i].Moisture - curve2.MoisturePoints[i].Moisture) > 0.01)
                {
                    return false;
                }

                if (Math.Abs(curve1.MoisturePoints[i].Voltage - curve2.MoisturePoints[i].Voltage) > 0.00099)
                {
                    return false;
                }
            }
        }

        return true;
    }

    public static MoistureCurve Copy(MoistureCurve copyCurve)
    {
        return new MoistureCurve(copyCurve);
    }

    /// <summary>
    /// Fits voltage = a·ln(moisture) + b through both readings and samples it into points. Example:
    /// dry (10, 1.0) and wet (20, 2.0) give a = 1/ln 2 ≈ 1.443 and b = 1 − 1.443·ln 10 ≈ −2.322.
    /// </summary>
    public static MoistureCurve CreateNewCurve(string curveName, double probeTemperature, double wetVoltage,
        double dryVoltage, double wetMoisture, double dryMoisture)
    {
        if (string.IsNullOrEmpty(curveName))
        {
            throw new ArgumentNullException(nameof(curveName));
        }

        double a = GetA(wetVoltage, dryVoltage, wetMoisture, dryMoisture);
        double b = GetB(a, dryVoltage, dryMoisture);

        return CreateCurvePoints(curveName, probeTemperature, moisture => a * Math.Log(moisture) + b);
    }

    /// <summary>
    /// Fits a straight line through the readings, but the curve stores only (0, 0), a point at
    /// moisture 1 taken from the line, and the two readings. Example: dry (10, 1.0) and wet (20,
    /// 2.0) give m = 0.1 and b = 0, so the point at moisture 1 is 0.1 V.
    /// </summary>
    public static MoistureCurve CreateNewLinearCurve(string curveName, double probeTemperature, double wetVoltage,
        double dryVoltage, double wetMoisture, double dryMoisture)
    {
        double m = GetSlope(wetVoltage, dryVoltage, wetMoisture, dryMoisture);
        double b = GetYOffset(dryVoltage, dryMoisture, m);

        return CreateNewLinearCurvePoints(curveName, probeTemperature, dryMoisture, dryVoltage, wetMoisture, wetVoltage, moisture => m * moisture + b);
    }

    /// <summary>
    /// Built-in curve with calibration temperature 20 and twelve points, from (0, 0) to (40, 3.3),
    /// rising in both values so it satisfies every GetErrorMessage rule.
    /// </summary>
    public static MoistureCurve Default()
    {
        var currentStandardCurve = new MoistureCurve("Default", 20);

        currentStandardCurve.MoisturePoints.Add(new MoisturePoint(0, 0));
        currentStandardCurve.MoisturePoints.Add(new MoisturePoint(10, 1.22));
        currentStandardCurve.MoisturePoints.Add(new MoisturePoint(13, 1.61));
        currentStandardCurve.MoisturePoints.Add(new MoisturePoint(16, 1.93));
        currentStandardCurve.MoisturePoints.Add(new MoisturePoint(19, 2.19));
        currentStandardCurve.MoisturePoints.Add(new MoisturePoint(22, 2.41));
        currentStandardCurve.MoisturePoints.Add(new MoisturePoint(25, 2.6));
        currentStandardCurve.MoisturePoints.Add(new MoisturePoint(28, 2.77));
        currentStandardCurve.MoisturePoints.Add(new MoisturePoint(31, 2.93));
        currentStandardCurve.MoisturePoints.Add(new MoisturePoint(34, 3.07));
        currentStandardCurve.MoisturePoints.Add(new MoisturePoint(37, 3.19));
        currentStandardCurve.MoisturePoints.Add(new MoisturePoint(40, 3.3));

        return currentStandardCurve;
    }

    /// <summary>
    /// Name is ignored by the XML, so it is set from the file name; for example Corn.xml becomes
    /// Corn.
    /// </summary>
    public static MoistureCurve Deserialize(string filePath)
    {
        using Stream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        var serializer = new XmlSerializer(typeof(MoistureCurve));
        var moistureCurve = (MoistureCurve)serializer.Deserialize(fs);
        moistureCurve.Name = Path.GetFileNameWithoutExtension(filePath);

        return moistureCurve;
    }

    /// <summary>
    /// Slope of voltage against ln(moisture) between the readings. Equal moistures give a zero
    /// divisor, and moistures of zero or below make the logarithm infinite or NaN.
    /// </summary>
    public static double GetA(double wetVoltage, double dryVoltage, double wetMoisture, double dryMoisture)
    {
        // A = (dryVoltage - wetVoltage) / (Math.Log(DryMoisture) - Math.Log(WetMoisture))
        return (wetVoltage - dryVoltage) / (Math.Log(wetMoisture) - Math.Log(dryMoisture));
    }

    /// <summary>
    /// Intercept that makes the logarithmic curve pass through the dry reading.
    /// </summary>
    public static double GetB(double a, double dryVoltage, double dryMoisture)
    {
        // B = dryVoltage - A * Math.Log(DryMoisture)
        return dryVoltage - (a * Math.Log(dryMoisture));
    }

    /// <summary>
    /// Returns null for a valid curve, or else the resource message of the first failing rule. The
    /// rules are checked in this order: more than two points, a first point of exactly (0, 0),
    /// moisture and voltage never decreasing, moisture×100 and voltage×1000 within the short range,
    /// then spans of at least 2 moisture and 0.1 V from the first point to the last.
    /// </summary>
    public static string GetErrorMessage(MoistureCurve curve)
    {
        string message = null;

        // Two points are not enough; a curve needs at least three.
        if (curve.MoisturePoints == null || curve.MoisturePoints.Count <= 2)
        {
            message = Properties.Resource.MoistureCurve_GetErrorMessage_Insufficient_curve_points;
        }
        else
        {
            MoisturePoint first = curve.MoisturePoints.First();

            if (first == null || Math.Abs(first.Moisture - 0) > double.Epsilon || Math.Abs(first.Voltage - 0) > double.Epsilon)
            {
                message = Properties.Resource.MoistureCurve_GetErrorMessage_Moisture_curve_first_point_is_not_0_volts;
            }
            else
            {
                MoisturePoint previousPoint = null;

                foreach (MoisturePoint curPoint in curve.MoisturePoints)
                {
                    if (previousPoint != null)
                    {
                        // Is the current volt or moisture lower than the previous
                        if ((previousPoint.Moisture > curPoint.Moisture) ||
                            (previousPoint.Voltage > curPoint.Voltage))
                        {
                            message = Properties.Resource.MoistureCurve_GetErrorMessage_Moisture_curve_points_are_not_in_incrementing_order;
                            break;
                        }
                    }

                    // Make sure the moisture fits in 16 bits when multiplied by 100
                    if ((curPoint.Moisture * 100) > short.MaxValue || (curPoint.Moisture * 100) < short.MinValue)
                    {
                        // Example: moisture 327.68 gives 32768, one past short.MaxValue, so it
                        // fails.
                        message = Properties.Resource.MoistureCurve_GetErrorMessage_Curve_contains_invalid_moisture_points;
                        break;
                    }

                    // Make sure the voltage fits in 16 bits when multiplied by 1000
                    if ((curPoint.Voltage * 1000) > short.MaxValue || (curPoint.Voltage * 1000) < short.MinValue)
                    {
                        // Voltage must lie within −32.768 to 32.767; for example 32.768 gives
                        // 32768 and fails.
                        message = Properties.Resource.MoistureCurve_GetErrorMessage_Curve_contains_invalid_voltage_points;
                        break;
                    }

                    previousPoint = curPoint;
                }
            }
        }

        // Reached only when every earlier rule passed, so at least three points exist here.
        // Example: a last point of (1.5, 0.2) after (0, 0) spans only 1.5 in moisture and fails.
        if (message is null)
        {
            MoisturePoint first = curve.MoisturePoints.First();
            MoisturePoint last = curve.MoisturePoints.Last();
            if (last.Moisture - first.Moisture < 2)
            {
                message = Properties.Resource.MoistureCurve_GetErrorMessage_Insufficient_moisture_range;
            }
            else if (last.Voltage - first.Voltage < 0.1)
            {
                message = Properties.Resource.MoistureCurve_GetErrorMessage_Insufficient_voltage_range;
            }
        }

        return message;
    }

    /// <summary>
    /// Volts per unit of moisture between the readings; equal moistures divide by zero and give an
    /// infinite or NaN slope.
    /// </summary>
    public static double GetSlope(double wetVoltage, double dryVoltage, double wetMoisture, double dryMoisture)
    {
        double m = (wetVoltage - dryVoltage) / (wetMoisture - dryMoisture);
        return m;
    }

    /// <summary>
    /// Voltage at zero moisture on the line with slope m that passes through the dry reading.
    /// </summary>
    public static double GetYOffset(double dryVoltage, double dryMoisture, double m)
    {
        return dryVoltage - (m * dryMoisture);
    }

    public static bool IsValid(MoistureCurve curve)
    {
        return string.IsNullOrEmpty(GetErrorMessage(curve));
    }

    /// <summary>
    /// Both operators go through object.Equals, so null == null is true, and otherwise curves
    /// compare by Name only.
    /// </summary>
    public static bool operator ==(MoistureCurve left, MoistureCurve right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(MoistureCurve left, MoistureCurve right)
    {
        return !Equals(left, right);
    }

    /// <summary>
    /// FileMode.Create overwrites any existing file. The default namespace matches XmlRoot, and the
    /// mp prefix is declared for the moisture point namespace.
    /// </summary>
    public static void Serialize(string filePath, MoistureCurve moistureCurve)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            throw new ArgumentNullException(nameof(filePath));
        }

        using var stream = new FileStream(filePath, FileMode.Create);

        var ns = new XmlSerializerNamespaces();
        ns.Add("", "urn:velviza:alta:moisturecurve");
        ns.Add("mp", "urn:velviza:alta:moisturepoint");

        new XmlSerializer(typeof(MoistureCurve)).Serialize(stream, moistureCurve, ns);
    }

    /// <summary>
    /// Adds (0, 0), then a point at moisture 1 clamped to 0.1–0.33 V, then every third moisture up
    /// to 39, starting at the first integer from 9 whose voltage exceeds 0.1. With a ≈ 1.443 and b
    /// ≈ −2.322, v(1) = −2.32 clamps to 0.1 and v(9) ≈ 0.85, so the points are 9, 12, …, 39.
    /// </summary>
    private static MoistureCurve CreateCurvePoints(string curveName, double probeTemperature,
        Func<double, double> moistureToVoltsFunction)
    {
        var curve = new MoistureCurve(curveName, probeTemperature);

        // zero moisture must equal zero volts
        curve.MoisturePoints.Add(new MoisturePoint(0, 0));

        // At moisture of 1, we need some voltage (0.1) - but not more so than 0.33v
        curve.MoisturePoints.Add(new MoisturePoint(1, Math.Max(0.1, Math.Min(0.33, moistureToVoltsFunction(1)))));

        // find moisture that yields voltage of 0.1v
        int i;
        // If no moisture up to 39 exceeds 0.1 V, i ends at 40 and the next loop adds nothing,
        // leaving two points that GetErrorMessage rejects.
        for (i = 9; i <= 39; ++i)
        {
            var voltage = moistureToVoltsFunction(i);
            if (voltage > 0.1)
            {
                break;
            }
        }

        // Generate a point every 3 moisture steps from there up to 39
        for (int moisture = i; moisture <= 39; moisture += 3)
        {
            var curvePoint = new MoisturePoint(moisture, moistureToVoltsFunction(moisture));
            curve.MoisturePoints.Add(curvePoint);
        }

        return curve;
    }

    /// <summary>
    /// Points are appended in the order given, so the curve passes the ordering rule only if
    /// moisture and voltage never decrease from the moisture-1 point through the dry reading to the
    /// wet one.
    /// </summary>
    private static MoistureCurve CreateNewLinearCurvePoints(string curveName, double probeTemperature, double dryMoisture, double dryVoltage,
        double wetMoisture, double wetVoltage, Func<double, double> moistureToVoltsFunction)
    {
        var curve = new MoistureCurve(curveName, probeTemperature);

        // zero moisture must equal zero volts
        curve.MoisturePoints.Add(new MoisturePoint(0, 0));

        // At moisture of 1, we need some voltage (0.1) - but not more so than 0.33v
        curve.MoisturePoints.Add(new MoisturePoint(1, Math.Max(0.1, Math.Min(0.33, moistureToVoltsFunction(1)))));

        curve.MoisturePoints.Add(new MoisturePoint(dryMoisture, dryVoltage));
        curve.MoisturePoints.Add(new MoisturePoint(wetMoisture, wetVoltage));

        return curve;
    }

    /// <summary>
    /// The type must match exactly, so an instance of a subclass never equals a MoistureCurve.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj.GetType() != typeof(MoistureCurve))
        {
            return false;
        }

        return Equals((MoistureCurve)obj);
    }

    /// <summary>
    /// Identity rests on the name alone, so two curves with the same Name are equal whatever their
    /// points, and two unnamed curves are equal too.
    /// </summary>
    public bool Equals(MoistureCurve other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return Equals(other.Name, Name);
    }

    /// <summary>
    /// Hashes only Name, to agree with Equals; an unnamed curve hashes to 0.
    /// </summary>
    public override int GetHashCode()
    {
        return Name != null ? Name.GetHashCode() : 0;
    }

    [Localizable(false)]
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append($"Name: {Name}{Environment.NewLine}");
        sb.Append($"Calibration Temperature: {CalibrationTemperature}{Environment.NewLine}");
        sb.Append($"Temperature Coefficient: {TemperatureCoefficient}{Environment.NewLine}");
        sb.Append($"EMV: {EMVCoefficient}{Environment.NewLine}");
        sb.Append($"EMF: {EMFCoefficient}{Environment.NewLine}");
        sb.Append($"EMZ: {EMZCoefficient}{Environment.NewLine}");
        sb.Append($"CupVol: {EffectiveCupVolume}{Environment.NewLine}");
        sb.Append($"FullChamberWeight: {FullChamberWeight}{Environment.NewLine}");
        sb.Append($"FullBucketWeight: {FullBucketWeight}{Environment.NewLine}");
        sb.Append($"ChamberInsertsCount: {ChamberInsertsCount}{Environment.NewLine}");
        sb.Append($"M2GrainModel: {M2GrainModel}{Environment.NewLine}");
        sb.Append($"M2Offset: {M2Offset}{Environment.NewLine}");
        sb.Append($"ScioCrop: {ScioCrop}{Environment.NewLine}");
        for (int i = 0; i < MoisturePoints.Count; i++)
        {
            sb.AppendFormat("Point {0} - {1}", i + 1, MoisturePoints[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// These defaults are applied by the parameterless constructor; the copy constructor takes the
    /// source's values instead.
    /// </summary>
    private const double DefaultEmf = 1;
    private const double DefaultEmv = -11;
    private const double DefaultEmz = 67;
    private const double DefaultTemperatureCoefficient = 0.092;
}

#pragma warning restore SYSLIB0050 // Type or member is obsolete
