/*
 * Defines the VCG grain gage device properties as static members. Each member returns a
 * DeviceProperty built from display text, a validator, a formatter and units. The unit sets and
 * the default decimal validator and formatter are created once and reused by many properties. Most
 * properties go through the Property helper, which takes the property name from the calling
 * member. The others call the DeviceProperty constructor directly with an explicit name, and some
 * of those also set SortOrder. Because the properties use expression bodies, each read builds a
 * new DeviceProperty, while the shared helpers stay single instances.
 */
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.VCG.Properties;
using DorneBex.Core.Units;
using System;
using System.Runtime.CompilerServices;

namespace ELBELIA.Devices.VCG.DeviceProperties
{
    /// <summary>
    /// Container for the standard VCG Grain Gage properties.
    /// </summary>
    public static class VCGProperties
    {
        #region Units

        /// <summary>
        /// These unit sets are built once at type initialization, and every property below that
        /// names them shares the same instance.
        /// </summary>
        public static DevicePropertyUnits Milliseconds { get; } = new DevicePropertyUnits(Unit.Milliseconds);
        public static DevicePropertyUnits Percent { get; } = new DevicePropertyUnits(Unit.Percent);
        /// <summary>
        /// The three-argument form lists millivolts first and volts twice.
        /// MicroVoltToMilliVoltUnits follows the same pattern one scale down, and
        /// AccelerometerTemperature uses the same form with Celsius, Celsius and Fahrenheit.
        /// </summary>
        public static DevicePropertyUnits MilliVoltToVoltUnits { get; } = new DevicePropertyUnits(Unit.Millivolts, Unit.Volts, Unit.Volts);
        public static DevicePropertyUnits MicroVoltToMilliVoltUnits { get; } = new DevicePropertyUnits(Unit.Microvolts, Unit.Millivolts, Unit.Millivolts);

        #endregion Units

        #region Property Helpers

        /// <summary>
        /// Many voltage, Q-value and tare-check properties reuse this formatter and validator, so
        /// changing either one changes all of them. Properties that need other settings, such as
        /// OSCFrequency with 4 or OSCVoltage with 0, build their own pair instead.
        /// </summary>
        public static DecimalValueFormatter DefaultFloatFormatter { get; } = new DecimalValueFormatter(5, 3) { ShowTrailingZeroes = true };
        /// <summary>
        /// The bounds come from float.MinValue and float.MaxValue. ProbeTemperature and
        /// AccelerometerTemperature use the wider double bounds instead.
        /// </summary>
        public static DecimalPropertyValueValidator DefaultFloatValidator { get; } = new DecimalPropertyValueValidator(float.MinValue, float.MaxValue, 3);

        #endregion Property Helpers

        #region Grain Gage Properties

        #region Grain Gage Analog Inputs

        /// <summary>
        /// Because this uses the explicit constructor, its name is the literal "MoistureVoltage"
        /// and not the member name, so renaming the member does not rename the property. SortOrder
        /// -1 is also used by TestWeight and Weight.
        /// </summary>
        public static DeviceProperty<double> MoistureVoltage => new DeviceProperty<double>(
            "MoistureVoltage", 
            Resource.AnalogMoistureVoltagePropertyDescription, 
            null, 
            false, 
            null, 
            DefaultFloatValidator, 
            DefaultFloatFormatter, 
            MilliVoltToVoltUnits, 
            0) 
            { SortOrder = -1 };

        /// <summary>
        /// Through Property, CallerMemberName supplies "SlopeAndMotionVoltage" as the name.
        /// Renaming this member therefore changes the name passed to
        /// ComponentContainer.CreateProperty.
        /// </summary>
        public static DeviceProperty<double> SlopeAndMotionVoltage => Property<double>(
            new DevicePropertyMetadata(Resource.AnalogSlopeAndMotionVoltagePropertyDescription, true),
            new DevicePropertyValueMetadata(DefaultFloatValidator, DefaultFloatFormatter, MilliVoltToVoltUnits));

        /// <summary>
        /// The left, right and second-right level readings are integer counts checked against -2000
        /// to 2000. No formatter is given for them.
        /// </summary>
        public static DeviceProperty<int> LeftLevelReading => Property<int>(
            new DevicePropertyMetadata(Resource.AnalogLeftLevelReadingPropertyDisplayName),
            new DevicePropertyValueMetadata(new NumericPropertyValueValidator(-2000, 2000), new DevicePropertyUnits(Unit.Count)));
        
        public static DeviceProperty<int> RightLevelReading => Property<int>(
            new DevicePropertyMetadata(Resource.AnalogRightLevelReadingPropertyDisplayName),
            new DevicePropertyValueMetadata(new NumericPropertyValueValidator(-2000, 2000), new DevicePropertyUnits(Unit.Count)));
        
        /// <summary>
        /// The display text joins two resource strings with a space instead of using one resource.
        /// The name still comes from the member, Right2LevelReading.
        /// </summary>
        public static DeviceProperty<int> Right2LevelReading => Property<int>(
            new DevicePropertyMetadata($"{Resource.Right2} {Resource.LevelReading}"),
            new DevicePropertyValueMetadata(new NumericPropertyValueValidator(-2000, 2000), new DevicePropertyUnits(Unit.Count)));

        /// <summary>
        /// Load cell voltages use the microvolt-to-millivolt unit set, not the millivolt-to-volt
        /// set used by the moisture and supply voltages.
        /// </summary>
        public static DeviceProperty<double> LoadCell1Voltage => Property<double>(
            new DevicePropertyMetadata(Resource.AnalogLoadCell1VoltagePropertyDescription), 
            new DevicePropertyValueMetadata(DefaultFloatValidator, DefaultFloatFormatter, MicroVoltToMilliVoltUnits));
        
        public static DeviceProperty<double> LoadCell2Voltage => Property<double>(new DevicePropertyMetadata(Resource.AnalogLoadCell2VoltagePropertyDescription), 
            new DevicePropertyValueMetadata(DefaultFloatValidator, DefaultFloatFormatter, MicroVoltToMilliVoltUnits));
        
        public static DeviceProperty<double> LoadCell3Voltage => Property<double>(new DevicePropertyMetadata(Resource.AnalogLoadCell3VoltagePropertyDescription), 
            new DevicePropertyValueMetadata(DefaultFloatValidator, DefaultFloatFormatter, MicroVoltToMilliVoltUnits));
        
        public static DeviceProperty<double> LoadCell4Voltage => Property<double>(new DevicePropertyMetadata(Resource.AnalogLoadCell4VoltagePropertyDescription), 
            new DevicePropertyValueMetadata(DefaultFloatValidator, DefaultFloatFormatter, MicroVoltToMilliVoltUnits));
        
        /// <summary>
        /// This shares its display resource with ProbeTemperature but is a separate property. It
        /// has a different name, float rather than double validator bounds, and is built through
        /// the explicit constructor.
        /// </summary>
        public static DeviceProperty<double> MoistureProbeTemperature => new DeviceProperty<double>(
            "MoistureProbeTemperature", 
            Resource.AnalogMoistureProbeTempPropertyDisplayName, 
            null, 
            false, 
            null, 
            DefaultFloatValidator, 
            new DecimalValueFormatter(2, 1), 
            new DevicePropertyUnits(Unit.Celsius),
            0);
        
        /// <summary>
        /// This uses the same moisture data-source validator, formatter and units as Moisture. It
        /// differs in passing true as the fourth constructor argument and in having SortOrder -2.
        /// </summary>
        public static DeviceProperty<double> EmMoisture => new(
            "EmMoisture", 
            Resource.SecondaryMoisture, 
            null, 
            true, 
            null, 
            GrainGageDataUnits.MoistureDataSourceValidator, 
            GrainGageDataUnits.MoistureDataSourceFormatter, 
            GrainGageDataUnits.MoistureDataSourceUnits, 
            0) 
            { SortOrder = -2 };
        
        public static DeviceProperty<double> AbsoluteMoistureVoltage => Property<double>(
            new DevicePropertyMetadata(Resource.AnalogAbsoluteMoistureVoltagePropertyDescription), 
            new DevicePropertyValueMetadata(DefaultFloatValidator, DefaultFloatFormatter, MilliVoltToVoltUnits));
        
        /// <summary>
        /// The validator and formatter both take 4 here, where the shared defaults take 3, and the
        /// units are megahertz.
        /// </summary>
        public static DeviceProperty<double> OSCFrequency => Property<double>(
            new DevicePropertyMetadata(Resource.AnalogEmFrequencePropertyDisplayName, false), 
            new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(float.MinValue, float.MaxValue, 4), new DecimalValueFormatter(5, 4) { ShowTrailingZeroes = true }, new DevicePropertyUnits(Unit.Megahertz)));
        
        /// <summary>
        /// The validator and formatter both take 0, and trailing zeroes are turned off, unlike in
        /// the shared formatter.
        /// </summary>
        public static DeviceProperty<double> OSCVoltage => Property<double>(
            new DevicePropertyMetadata(Resource.AnalogEmVoltagePropertyDisplayName, false), 
            new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(float.MinValue, float.MaxValue, 0), new DecimalValueFormatter(5, 0) { ShowTrailingZeroes = false }, new DevicePropertyUnits(Unit.Millivolts)));

        /// <summary>
        /// Both Q values are bounded to -200000 through 200000 and pass no units, so only a
        /// validator and the shared formatter are set.
        /// </summary>
        public static DeviceProperty<double> QValueTW => Property<double>(
            new DevicePropertyMetadata(Resource.TestWeightQPropertyName, false),
            new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(-200000, 200000, 3), DefaultFloatFormatter));

        public static DeviceProperty<double> QValuePW => Property<double>(
            new DevicePropertyMetadata(Resource.AnalogQPropertyDescription, false),
            new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(-200000, 200000, 3), DefaultFloatFormatter));
        
        /// <summary>
        /// This pairs double bounds and 2 in the validator with a (2, 1) formatter, the same pair
        /// used by AccelerometerTemperature.
        /// </summary>
        public static DeviceProperty<double> ProbeTemperature => Property<double>(
            new DevicePropertyMetadata(Resource.AnalogMoistureProbeTempPropertyDisplayName), 
            new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(double.MinValue, double.MaxValue, 2), 
            new DecimalValueFormatter(2, 1), 
            new DevicePropertyUnits(Unit.Celsius)));

        public static DeviceProperty<double> AccelerometerTemperature => Property<double>(
            new DevicePropertyMetadata(Resource.BDSAccelerometerTemperature, true),
            new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(double.MinValue, double.MaxValue, 2),
                                            new DecimalValueFormatter(2, 1),
                                            new DevicePropertyUnits(Unit.Celsius, Unit.Celsius, Unit.Fahrenheit)));

        #endregion Grain Gage Analog Inputs

        #region Grain Gage Weight Properties
        
        /// <summary>
        /// Weight properties take their validator, formatter and units from GrainGageDataUnits, so
        /// they stay consistent with the other weight data sources.
        /// </summary>
        public static DeviceProperty<double> ChamberWeight => Property<double>(
            new DevicePropertyMetadata(Resource.ChamberWeight),
            new DevicePropertyValueMetadata(GrainGageDataUnits.WeightDataSourceValidator, GrainGageDataUnits.WeightDataSourceFormatter, GrainGageDataUnits.WeightDataSourceUnits));

        public static DeviceProperty<double> RemainingWeight => Property<double>(
            new DevicePropertyMetadata(Resource.RemainingWeight, true),
            new DevicePropertyValueMetadata(GrainGageDataUnits.WeightDataSourceValidator, GrainGageDataUnits.WeightDataSourceFormatter, GrainGageDataUnits.WeightDataSourceUnits));
        
        /// <summary>
        /// Test weight uses the separate test-weight data-source set, which BulkDensity reuses.
        /// </summary>
        public static DeviceProperty<double> TestWeight => new DeviceProperty<double>(
            "TestWeight", 
            Resource.TestWeight, 
            null, 
            false, 
            null, 
            GrainGageDataUnits.TestWeightDataSourceValidator,
            GrainGageDataUnits.TestWeightDataSourceFormatter,
            GrainGageDataUnits.TestWeightDataSourceUnits	, 
            0) 
            { SortOrder = -1 };
        
        public static DeviceProperty<double> UncompensatedChamberWeight => Property<double>(
            new DevicePropertyMetadata(Resource.UncompensatedChamberWeight, true),
            new DevicePropertyValueMetadata(GrainGageDataUnits.WeightDataSourceValidator, GrainGageDataUnits.WeightDataSourceFormatter, GrainGageDataUnits.WeightDataSourceUnits));

        public static DeviceProperty<double> UncompensatedWeight => Property<double>(
            new DevicePropertyMetadata(Resource.UncompensatedWeight, true),
            new DevicePropertyValueMetadata(GrainGageDataUnits.WeightDataSourceValidator, GrainGageDataUnits.WeightDataSourceFormatter, GrainGageDataUnits.WeightDataSourceUnits));

        public static DeviceProperty<double> Weight => new("Weight", 
            Resource.Weight, 
            null, 
            false, 
            null, 
            GrainGageDataUnits.WeightDataSourceValidator, 
            GrainGageDataUnits.WeightDataSourceFormatter, 
            GrainGageDataUnits.WeightDataSourceUnits, 
            0) 
            { SortOrder = -1 };
        
        /// <summary>
        /// Tare checks take their units from the matching data source but use the shared float
        /// validator and formatter rather than that source's own.
        /// </summary>
        public static DeviceProperty<double> WeightTareCheck => Property<double>(
            new DevicePropertyMetadata(Resource.WeightTareCheck, true), 
            new DevicePropertyValueMetadata(DefaultFloatValidator, DefaultFloatFormatter, GrainGageDataUnits.WeightDataSourceUnits));
        
        public static DeviceProperty<double> TestWeightTareCheck => Property<double>(
            new DevicePropertyMetadata(Resource.TestWeightTareCheck), 
            new DevicePropertyValueMetadata(DefaultFloatValidator, DefaultFloatFormatter, GrainGageDataUnits.TestWeightDataSourceUnits));

        #endregion
        
        #region Grain Gage Moisture Properties
        /// <summary>
        /// -6 is the lowest SortOrder set in this class.
        /// </summary>
        public static DeviceProperty<double> Moisture => new DeviceProperty<double>(
            "Moisture", 
            Resource.Moisture, 
            null, 
            false,
            null, 
            GrainGageDataUnits.MoistureDataSourceValidator,
            GrainGageDataUnits.MoistureDataSourceFormatter,
            GrainGageDataUnits.MoistureDataSourceUnits, 
            0) 
            { SortOrder = -6 };

        public static DeviceProperty<double> MoistureTareCheck => Property<double>(
            new DevicePropertyMetadata(Resource.MoistureTareCheck, true),
            new DevicePropertyValueMetadata(DefaultFloatValidator, DefaultFloatFormatter, GrainGageDataUnits.MoistureDataSourceUnits));

        #endregion
        #region Grain Gage Bulk Density Properties

        public static DeviceProperty<double> BulkDensity => Property<double>(
            new DevicePropertyMetadata(Resource.BulkDensity, true),
            new DevicePropertyValueMetadata(GrainGageDataUnits.TestWeightDataSourceValidator, GrainGageDataUnits.TestWeightDataSourceFormatter, GrainGageDataUnits.TestWeightDataSourceUnits));

        #endregion Grain Gage Bulk Density Properties

        #region End of Period Values

        /// <summary>
        /// End-of-period counters pass no value metadata, so Property forwards null for it. Four of
        /// them use literal display text instead of a resource.
        /// </summary>
        public static DeviceProperty<int> AccelEOP => Property<int>(new DevicePropertyMetadata(Resource.AccelerometerEop, true));

        public static DeviceProperty<int> CPWEOP => Property<int>(new DevicePropertyMetadata("CPWEOP", true));

        public static DeviceProperty<int> CTWEOP => Property<int>(new DevicePropertyMetadata("CTWEOP", true));

        public static DeviceProperty<int> UPWEOP => Property<int>(new DevicePropertyMetadata("UPWEOP", true));

        public static DeviceProperty<int> UTWEOP => Property<int>(new DevicePropertyMetadata("UTWEOP", true));

        #endregion

        public static DeviceProperty<double> EMSupplyVoltage => Property<double>(
            new DevicePropertyMetadata(Resource.AnalogSupplyVoltagePropertyDisplayName, false), 
            new DevicePropertyValueMetadata(DefaultFloatValidator, DefaultFloatFormatter, MilliVoltToVoltUnits));

        #endregion Grain Gage Properties

        #region Property Helpers

        /// <summary>
        /// Forwards to ComponentContainer.CreateProperty with no default value and no parent unless
        /// the caller supplies them. The compiler fills propertyName with the calling member's
        /// name, so the call inside the ChamberWeight getter yields "ChamberWeight". Passing
        /// propertyName explicitly overrides this.
        /// </summary>
        public static DeviceProperty<T> Property<T>(
                DevicePropertyMetadata propertyMetadata,
                DevicePropertyValueMetadata? propertyValueMetadata = null,
                object? defaultValue = null,
                ComponentContainer? parent = null,
                [CallerMemberName] string? propertyName = null)
        {
            return ComponentContainer.CreateProperty<T>(propertyName, propertyMetadata, propertyValueMetadata, defaultValue, parent);
        }


        #endregion Property Helpers
    }
}
