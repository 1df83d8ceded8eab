using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization;
using DorneBex.Core.Properties;

namespace DorneBex.Core.Units;

/// <summary>
/// Units compare by Name, and by runtime type in Equals(object), so two instances with the same
/// name are interchangeable for conversion lookups; converters belong to each instance and are
/// keyed by FromUnitName.
/// </summary>
[Serializable]
public class Unit:IEquatable<Unit>,ISerializable
{
	/// <summary>
	/// Used by the double branches of the acre converters; their decimal branches repeat the same
	/// figure as a literal.
	/// </summary>
	public const double AcresPerSquareMeter = 0.000247105;

	/// <summary>
	/// Lazy pattern shared by every multi-line unit property: read the backing field, and only when
	/// it is null call Register and store the result. Because Register returns an already
	/// registered unit of the same name after merging converters into it, the first read after an
	/// outside Register call for "SquareMeters" yields that existing instance with these converters
	/// added, not a second unit.
	/// </summary>
	public static Unit SquareMeters {
		get {
			Unit unit = _squareMeters;
			if (unit == null) {
				// Every converter here targets "SquareMeters", as ValidateConverter requires, and
				// is stored under its FromUnitName, so SquareMeters.Convert(v, Acres) looks up the
				// "Acres" entry and runs ConvertAcresToSquareMeters.
				unit = Register(CommonResources.SquareMeters_ShortString, CommonResources.SquareMeters_LongString, "SquareMeters", UnitConverter.New("Hectares", ConvertFromHectaresToSquareMeters, "SquareMeters"), UnitConverter.New("SquareKilometers", ConvertFromSquareKilometersToSquareMeters, "SquareMeters"), UnitConverter.New("SquareFeet", ConvertFromSquareFeetToSquareMeters, "SquareMeters"), UnitConverter.New("SquareYards", ConvertFromSquareYardsToSquareMeters, "SquareMeters"), UnitConverter.New("Acres", ConvertAcresToSquareMeters, "SquareMeters"), UnitConverter.New("SquareMiles", ConvertFromSquareMilesToSquareMeters, "SquareMeters"));
				_squareMeters = unit;
			}
			return unit;
		}
	}

	public static Unit Hectares {
		get {
			Unit unit = _hectares;
			if (unit == null) {
				// Converts directly only from square meters and square kilometers; other area
				// units reach hectares through the reverse or hub routes in Convert.
				unit = Register(CommonResources.Hectares_ShortString, CommonResources.Hectares_LongString, "Hectares", UnitConverter.New("SquareMeters", ConvertFromSquareMetersToHectares, "Hectares"), UnitConverter.New("SquareKilometers", ConvertFromSquareKilometersToHectares, "Hectares"));
				_hectares = unit;
			}
			return unit;
		}
	}

	public static Unit SquareKilometers {
		get {
			Unit unit = _squareKilometers;
			if (unit == null) {
				unit = Register(CommonResources.SquareKilometers_ShortString, CommonResources.SquareKilometers_LongString, "SquareKilometers", UnitConverter.New("SquareMeters", ConvertFromSquareMetersToSquareKilometers, "SquareKilometers"), UnitConverter.New("Hectares", ConvertFromHectaresToSquareKilometers, "SquareKilometers"));
				_squareKilometers = unit;
			}
			return unit;
		}
	}

	public static Unit SquareFeet {
		get {
			Unit unit = _squareFeet;
			if (unit == null) {
				// Only the square-meter converter is stored. SquareFeet.Convert(v, SquareYards)
				// has no direct route in either direction, so it goes through SquareMeters as hub
				// once that unit is registered.
				unit = Register(CommonResources.SquareFeet_ShortString, CommonResources.SquareFeet_LongString, "SquareFeet", UnitConverter.New("SquareMeters", ConvertFromSquareMetersToSquareFeet, "SquareFeet"));
				_squareFeet = unit;
			}
			return unit;
		}
	}

	public static Unit SquareYards {
		get {
			Unit unit = _squareYards;
			if (unit == null) {
				unit = Register(CommonResources.SquareYards_ShortString, CommonResources.SquareYards_LongString, "SquareYards", UnitConverter.New("SquareMeters", ConvertFromSquareMetersToSquareYards, "SquareYards"));
				_squareYards = unit;
			}
			return unit;
		}
	}

	public static Unit Acres {
		get {
			Unit unit = _acres;
			if (unit == null) {
				unit = Register(CommonResources.Acres_ShortString, CommonResources.Acres_LongString, "Acres", UnitConverter.New("SquareMeters", ConvertFromSquareMetersToAcres, "Acres"));
				_acres = unit;
			}
			return unit;
		}
	}

	public static Unit SquareMiles {
		get {
			Unit unit = _squareMiles;
			if (unit == null) {
				unit = Register(CommonResources.SquareMiles_ShortString, CommonResources.SquareMiles_LongString, "SquareMiles", UnitConverter.New("SquareMeters", ConvertFromSquareMetersToSquareMiles, "SquareMiles"));
				_squareMiles = unit;
			}
			return unit;
		}
	}

	public const double CentimetersPerInch = 2.54;

	public const int CentimetersPerMeter = 100;

	/// <summary>
	/// Evaluated at compile time as 1/0.3048, about 3.28083989501312; the decimal length converters
	/// use that figure as a literal.
	/// </summary>
	public const double FeetPerMeter = 1/MetersPerInternationalFoot;

	public const double MetersPerInternationalFoot = 0.3048;

	public const double InternationalFeetPerMeter = 1/MetersPerInternationalFoot;

	/// <summary>
	/// The (double) cast makes this floating division, about 3.2808333 US survey feet per meter;
	/// without it 3937/1200 would be integer division and yield 3.
	/// </summary>
	public const double UsSurveyFeetPerMeter = (double)3937/1200;

	public const double FeetPerMile = 5280;

	public const double MetersPerMile = 1609.344;

	public const double MetersPerNauticalMile = 1852;

	public const double MetersPerYard = 0.9144;

	public const double MillimetersPerInch = 25.4;

	/// <summary>
	/// Combined with GallonsPerLiter in the gallons-per-acre and liters-per-hectare converters.
	/// </summary>
	public const double AcresPerHectare = 2.471054;

	/// <summary>
	/// Shared by the pressure converters and by the HertzPerPsi and HertzPerKiloPascal pair.
	/// </summary>
	public const double PsiPerKiloPascal = 0.1450377;

	public const double GallonsPerLiter = 0.264172;

	public const double MetersPerKilometer = 1000;

	public const double MilesPerMeter = 0.000621371192;

	public const double SecondsPerMinute = 60;

	public const double NauticalMilesPerMeter = 0.000539956803;

	public const double SquareFeetPerSquareMeter = 10.7639;

	public const double SquareMetersPerHectare = 10000;

	public const double SquareMetersPerSquareKilometer = 1000000;

	public const double SquareMilesPerSquareMeter = 3.86102e-07;

	public const double SquareYardsPerSquareMeter = 1.19599;

	public const double YardsPerMeter = 1/MetersPerYard;

	/// <summary>
	/// Converts from HectoliterPerHectare by multiplying by 1.1484004; HectoliterPerHectare holds
	/// the matching division, so the two registrations are inverses.
	/// </summary>
	public static Unit BushelsPerAcre {
		get {
			Unit unit = _bushelsPerAcre;
			if (unit == null) {
				unit = Register(CommonResources.ExtensionMethods_ToShortString_bu_ac, CommonResources.ExtensionMethods_ToLongString_bushels_per_acre, "BushelsPerAcre", UnitConverter.New("HectoliterPerHectare", ConvertFromHectolitersPerHectareToBushelsPerAcre, "BushelsPerAcre"));
				_bushelsPerAcre = unit;
			}
			return unit;
		}
	}

	public static Unit Celsius {
		get {
			Unit unit = _celsius;
			if (unit == null) {
				// Uses the UnitConverter.New overload that takes the from and to names first and
				// the function last; the to name still has to be "Celsius" to pass
				// ValidateConverter.
				unit = Register(CommonResources.degreeCelsius, CommonResources.ExtensionMethods_ToLongString_degrees_celcius, "Celsius", UnitConverter.New("Fahrenheit", "Celsius", ConvertFromFahrenheitToCelsius));
				_celsius = unit;
			}
			return unit;
		}
	}

	public static Unit Centimeters {
		get {
			Unit unit = _centimeters;
			if (unit == null) {
				// Meters and millimeters are registered under the singular names "Meter" and
				// "Millimeter", so converter keys must use those spellings to be found.
				unit = Register(CommonResources.ToShortString_Centimeters, CommonResources.ToLongString_Centimeters, "Centimeters", UnitConverter.New("Inches", ConvertFromInchesToCentimeters, "Centimeters"), UnitConverter.New("Feet", ConvertFromFeetToCentimeters, "Centimeters"), UnitConverter.New("Millimeter", ConvertFromMillimetersToCentimeters, "Centimeters"), UnitConverter.New("Meter", ConvertFromMetersToCentimeters, "Centimeters"));
				_centimeters = unit;
			}
			return unit;
		}
	}

	/// <summary>
	/// Expression-bodied form of the same lazy registration: ?? returns the stored unit, otherwise
	/// assigns and returns the result of Register.
	/// </summary>
	public static Unit Count => _count ?? (_count = Register(CommonResources.ExtensionMethods_ToShortString_cnt, CommonResources.ExtensionMethods_ToLongString_count, "Count", UnitConverter.New("Count")));

	public static Unit CubicCentimeters {
		get {
			Unit unit = _cubicCentimeters;
			if (unit == null) {
				unit = Register(CommonResources.cmCubic, CommonResources.ExtensionMethods_ToLongString_cubic_centimeters, "CubicCentimeters", UnitConverter.New("CubicInches", ConvertFromCubicInchesToCubicCentimeters, "CubicCentimeters"));
				_cubicCentimeters = unit;
			}
			return unit;
		}
	}

	/// <summary>
	/// Registered with no converters. CubicCentimeters holds the cubic-inch converter, so
	/// CubicInches.Convert(16.387064d, CubicCentimeters) takes the reverse route: one cubic inch
	/// converts to 16.387064 cm³, and 16.387064 divided by that gives 1.
	/// </summary>
	public static Unit CubicInches => _cubicInches ?? (_cubicInches = Register(CommonResources.inchCubic, CommonResources.ExtensionMethods_ToLongString_cubic_inches, "CubicInches"));

	public static Unit Degrees => _degree ?? (_degree = Register(CommonResources.Degrees_ShortString, CommonResources.Degrees_LongString, "Degrees"));

	public static Unit DeviceCoefficient {
		get {
			Unit unit = _deviceCoefficient;
			if (unit == null) {
				// Registered with empty display strings; its only converter, from
				// NegativeDeviceCoefficient, takes the absolute value.
				unit = Register(string.Empty, string.Empty, "DeviceCoefficient", UnitConverter.New("NegativeDeviceCoefficient", "DeviceCoefficient", ConvertFromNegativeDeviceCoefficientToDeviceCoefficient));
				_deviceCoefficient = unit;
			}
			return unit;
		}
	}

	public static Unit Fahrenheit {
		get {
			Unit unit = _fahrenheit;
			if (unit == null) {
				unit = Register(CommonResources.degreeFahrenheit, CommonResources.ExtensionMethods_ToLongString_degrees_Fahrenheit, "Fahrenheit", UnitConverter.New("Celsius", "Fahrenheit", ConvertFromCelsiusToFahrenheit));
				_fahrenheit = unit;
			}
			return unit;
		}
	}

	public static Unit Feet {
		get {
			Unit unit = _feet;
			if (unit == null) {
				// Both converters have a double branch and a decimal branch, so a double input
				// keeps double arithmetic and anything else is computed in decimal.
				unit = Register(CommonResources.ExtensionMethods_ToShortString_ft, CommonResources.ExtensionMethods_ToLongString_feet, "Feet", UnitConverter.New("Meter", ConvertFromMetersToFeet, "Feet"), UnitConverter.New("Inches", ConvertFromInchesToFeet, "Feet"));
				_feet = unit;
			}
			return unit;
		}
	}

	public static Unit UsFeet {
		get {
			Unit unit = _feetUs;
			if (unit == null) {
				// US survey feet convert from international feet, inches and meters; the meter and
				// inch converters use UsSurveyFeetPerMeter.
				unit = Register(CommonResources.ToShortString_FeetUS, CommonResources.ToLongString_FeetUS, "UsFeet", UnitConverter.New("Feet", ConvertFromFeetToFeetUS, "UsFeet"), UnitConverter.New("Inches", ConvertFromInchesToUsFeet, "UsFeet"), UnitConverter.New("Meter", ConvertFromMetersToFeetUS, "UsFeet"));
				_feetUs = unit;
			}
			return unit;
		}
	}

	public static Unit FeetPerSecond => _feetPerSecond ?? (_feetPerSecond = Register(CommonResources.ToShortString_FeetPerSecond, CommonResources.ToLongString_FeetPerSecond, "FeetPerSecond"));

	public static Unit Grams {
		get {
			Unit unit = _grams;
			if (unit == null) {
				unit = Register(CommonResources._g, CommonResources.ExtensionMethods_ToLongString_grams, "Grams", UnitConverter.New("Kilograms", ConvertFromKilogramsToGrams, "Grams"), UnitConverter.New("Pounds", ConvertFromPoundsToGrams, "Grams"));
				_grams = unit;
			}
			return unit;
		}
	}

	public static Unit GramsPerHectoliter {
		get {
			Unit unit = _gramsPerHectoliter;
			if (unit == null) {
				unit = Register(CommonResources._g_hL, CommonResources.ExtensionMethods_ToLongString_grams_per_hectoliter, "GramsPerHectoliter", UnitConverter.New("KilogramsPerHectoliter", ConvertFromKilogramsPerHectoliterToGramsPerHectoliter, "GramsPerHectoliter"), UnitConverter.New("PoundsPerBushel", ConvertFromPoundsPerBushelToGramsPerHectoliter, "GramsPerHectoliter"));
				_gramsPerHectoliter = unit;
			}
			return unit;
		}
	}

	public static Unit HectoliterPerHectare {
		get {
			Unit unit = _hectoliterPerHectare;
			if (unit == null) {
				unit = Register(CommonResources.ExtensionMethods_ToShortString_hL_ha, CommonResources.ExtensionMethods_ToLongString_hectolitres_per_hectare, "HectoliterPerHectare", UnitConverter.New("BushelsPerAcre", ConvertFromBushelsPerAcreToHectolitersPerHectare, "HectoliterPerHectare"));
				_hectoliterPerHectare = unit;
			}
			return unit;
		}
	}

	/// <summary>
	/// Registered with no converters, so Hertz converts only to itself or to None unless another
	/// unit holds a Hertz converter.
	/// </summary>
	public static Unit Hertz => _hertz ?? (_hertz = Register(CommonResources.ToShortString_Hertz, CommonResources.ToLongString_Hertz, "Hertz"));

	public static Unit Inches {
		get {
			Unit unit = _inches;
			if (unit == null) {
				// Converts from feet by multiplying by 12 and from meters through centimeters per
				// inch.
				unit = Register(CommonResources.ExtensionMethods_ToShortString_Inch, CommonResources.ToLongString_Inches, "Inches", UnitConverter.New("Feet", ConvertFromFeetToInches, "Inches"), UnitConverter.New("Meter", ConvertFromMetersToInches, "Inches"));
				_inches = unit;
			}
			return unit;
		}
	}

	public static Unit Kilograms {
		get {
			Unit unit = _kilograms;
			if (unit == null) {
				unit = Register(CommonResources._kg, CommonResources.ExtensionMethods_ToLongString_kilograms, "Kilograms", UnitConverter.New("Grams", ConvertFromGramsToKilograms, "Kilograms"), UnitConverter.New("Pounds", ConvertFromPoundsToKilograms, "Kilograms"));
				_kilograms = unit;
			}
			return unit;
		}
	}

	public static Unit KilogramsPerHectare {
		get {
			Unit unit = _kilogramsPerHectare;
			if (unit == null) {
				unit = Register(CommonResources.ExtensionMethods_ToShortString_kg_ha, CommonResources.ExtensionMethods_ToLongString_kilograms_per_hectare, "KilogramsPerHectare", UnitConverter.New("MetricTonsPerHectare", ConvertFromMetricTonsPerHectareToKilogramsPerHectare, "KilogramsPerHectare"));
				_kilogramsPerHectare = unit;
			}
			return unit;
		}
	}

	public static Unit KilogramsPerHectoliter {
		get {
			Unit unit = _kilogramsPerHectoliter;
			if (unit == null) {
				unit = Register(CommonResources.ExtensionMethods_ToShortString_kg_hL, CommonResources.ExtensionMethods_ToLongString_kilograms_per_hectoliter, "KilogramsPerHectoliter", UnitConverter.New("GramsPerHectoliter", ConvertFromGramsPerHectoliterToKilogramsPerHectoliter, "KilogramsPerHectoliter"), UnitConverter.New("PoundsPerBushel", ConvertFromPoundsPerBushelToKilogramsPerHectoliter, "KilogramsPerHectoliter"));
				_kilogramsPerHectoliter = unit;
			}
			return unit;
		}
	}

	public static Unit Kilometer {
		get {
			Unit unit = _kilometer;
			if (unit == null) {
				// Every converter scales its source straight to kilometers, except the mile one,
				// which chains miles to feet to meters to kilometers.
				unit = Register(CommonResources.ToShortString_Kilometers, CommonResources.ToLongString_Kilometers, "Kilometer", UnitConverter.New("Feet", ConvertFeetToKilometers, "Kilometer"), UnitConverter.New("Centimeters", ConvertCentimetersToKilometers, "Kilometer"), UnitConverter.New("Mile", ConvertMilesToKilometers, "Kilometer"), UnitConverter.New("Yard", ConvertYardsToKilometers, "Kilometer"), UnitConverter.New("NauticalMile", ConvertNauticalMilesToKilometers, "Kilometer"), UnitConverter.New("Millimeter", ConvertMillimetersToKilometers, "Kilometer"));
				_kilometer = unit;
			}
			return unit;
		}
	}

	public static Unit KilometersPerHour {
		get {
			Unit unit = _kilometersPerHour;
			if (unit == null) {
				unit = Register(CommonResources.ToShortString_KilometersPerHour, CommonResources.ToLongString_KilometersPerHour, "KilometersPerHour", UnitConverter.New("FeetPerSecond", ConvertFromFeetPerSecondToKilometersPerHour, "KilometersPerHour"), UnitConverter.New("MetersPerSecond", ConvertFromMetersPerSecondToKilometersPerHour, "KilometersPerHour"), UnitConverter.New("MilesPerHour", ConvertFromMilesPerHourToKilometersPerHour, "KilometersPerHour"));
				_kilometersPerHour = unit;
			}
			return unit;
		}
	}

	public static Unit Knots {
		get {
			Unit unit = _knots;
			if (unit == null) {
				// Feet-per-second, miles-per-hour and kilometers-per-hour sources are first turned
				// into meters per second and then share the one meters-per-second-to-knots ratio.
				unit = Register(CommonResources.ToShortString_Knots, CommonResources.ToLongString_Knots, "Knots", UnitConverter.New("FeetPerSecond", ConvertFromFeetPerSecondToKnots, "Knots"), UnitConverter.New("MetersPerSecond", ConvertMetersPerSecondToKnots, "Knots"), UnitConverter.New("MilesPerHour", ConvertMilesPerHourToKnots, "Knots"), UnitConverter.New("KilometersPerHour", ConvertKilometersPerHourToKnots, "Knots"));
				_knots = unit;
			}
			return unit;
		}
	}

	/// <summary>
	/// Returned by ToLongString and ToString; the source unit appears through this text in
	/// UnitConversionException messages.
	/// </summary>
	public string LongDisplay { get; }

	public static Unit Megahertz => _megahertz ?? (_megahertz = Register(CommonResources.ExtensionMethods_ToShortString_Mhz, CommonResources.ExtensionMethods_ToLongString_megahertz, "Megahertz"));

	public static Unit Meter {
		get {
			Unit unit = _meter;
			if (unit == null) {
				// Meter holds the widest set of direct length converters, which lets it act as the
				// hub in FindChainHub for many length pairs without a direct converter once it is
				// registered.
				unit = Register(CommonResources.ExtensionMethods_ToShortString_m, CommonResources.ExtensionMethods_ToLongString_meters, "Meter", UnitConverter.New("Feet", ConvertFromFeetToMeters, "Meter"), UnitConverter.New("UsFeet", ConvertFromUSFeetToMeters, "Meter"), UnitConverter.New("Centimeters", ConvertCentimetersToMeters, "Meter"), UnitConverter.New("Mile", ConvertMilesToMeters, "Meter"), UnitConverter.New("Yard", ConvertYardsToMeters, "Meter"), UnitConverter.New("NauticalMile", ConvertNauticalMilesToMeters, "Meter"), UnitConverter.New("Millimeter", ConvertMillimetersToMeters, "Meter"), UnitConverter.New("Kilometer", ConvertKilometersToMeters, "Meter"));
				_meter = unit;
			}
			return unit;
		}
	}

	public static Unit MetersPerSecond {
		get {
			Unit unit = _metersPerSecond;
			if (unit == null) {
				unit = Register(CommonResources.ToShortString_MetersPerSecond, CommonResources.ToLongString_MetersPerSecond, "MetersPerSecond", UnitConverter.New("FeetPerSecond", ConvertFromFeetPerSecondToMetersPerSecond, "MetersPerSecond"));
				_metersPerSecond = unit;
			}
			return unit;
		}
	}

	public static Unit MetricTonsPerHectare {
		get {
			Unit unit = _metricTonsPerHectare;
			if (unit == null) {
				unit = Register(CommonResources.ExtensionMethods_ToShortString_t_ha, CommonResources.ExtensionMethods_ToLongString_tons_per_hectare, "MetricTonsPerHectare", UnitConverter.New("KilogramsPerHectare", ConvertFromKilogramsPerHectareToMetricTonsPerHectare, "MetricTonsPerHectare"));
				_metricTonsPerHectare = unit;
			}
			return unit;
		}
	}

	public static Unit Microseconds {
		get {
			Unit unit = _microseconds;
			if (unit == null) {
				unit = Register(CommonResources.ExtensionMethods_ToShortString_uV, CommonResources.ExtensionMethods_ToLongString_microseconds, "Microseconds", UnitConverter.New("Milliseconds", ConvertFromMillisecondsToMicroseconds, "Microseconds"));
				_microseconds = unit;
			}
			return unit;
		}
	}

	public static Unit Microvolts {
		get {
			Unit unit = _microvolts;
			if (unit == null) {
				unit = Register(CommonResources.ExtensionMethods_ToShortString_uV, CommonResources.ExtensionMethods_ToLongString_microvolts, "Microvolts", UnitConverter.New("Volts", ConvertFromVoltsToMicrovolts, "Microvolts"), UnitConverter.New("Millivolts", ConvertFromMillivoltsToMicrovolts, "Microvolts"));
				_microvolts = unit;
			}
			return unit;
		}
	}

	public static Unit Mile {
		get {
			Unit unit = _mile;
			if (unit == null) {
				// Holds no converter from "Meter", but Meter holds one from "Mile", so
				// Mile.Convert(1609.344d, Meter) takes the reverse route: one mile converts to
				// about 1609.344 m, and dividing gives about 1 mile.
				unit = Register(CommonResources.ToShortString_Miles, CommonResources.ToLongString_Miles, "Mile", UnitConverter.New("Feet", ConvertFeetToMiles, "Mile"), UnitConverter.New("Centimeters", ConvertCentimetersToMiles, "Mile"), UnitConverter.New("Yard", ConvertYardsToMiles, "Mile"), UnitConverter.New("NauticalMile", ConvertNauticalMilesToMiles, "Mile"), UnitConverter.New("Millimeter", ConvertMillimetersToMiles, "Mile"));
				_mile = unit;
			}
			return unit;
		}
	}

	public static Unit MilesPerHour {
		get {
			Unit unit = _milesPerHour;
			if (unit == null) {
				unit = Register(CommonResources.ToShortString_MilesPerHour, CommonResources.ToLongString_MilesPerHour, "MilesPerHour", UnitConverter.New("FeetPerSecond", ConvertFromFeetPerSecondToMilesPerHour, "MilesPerHour"), UnitConverter.New("MetersPerSecond", ConvertMetersPerSecondToMilesPerHour, "MilesPerHour"));
				_milesPerHour = unit;
			}
			return unit;
		}
	}

	public static Unit Millimeter {
		get {
			Unit unit = _millimeter;
			if (unit == null) {
				unit = Register(CommonResources.ToShortString_Millimeters, CommonResources.ToLongString_Millimeters, "Millimeter", UnitConverter.New("Meter", ConvertMetersToMillimeters, "Millimeter"), UnitConverter.New("Centimeters", ConvertCentimetersToMillimeters, "Millimeter"), UnitConverter.New("Feet", ConvertFromFeetToMillimeters, "Millimeter"), UnitConverter.New("Inches", ConvertFromInchesToMillimeters, "Millimeter"));
				_millimeter = unit;
			}
			return unit;
		}
	}

	public static Unit Milliseconds {
		get {
			Unit unit = _milliseconds;
			if (unit == null) {
				unit = Register(CommonResources.ExtensionMethods_ToShortString_ms, CommonResources.ExtensionMethods_ToLongString_milliseconds, "Milliseconds", UnitConverter.New("Microseconds", ConvertFromMicrosecondsToMilliseconds, "Milliseconds"));
				_milliseconds = unit;
			}
			return unit;
		}
	}

	public static Unit Millivolts {
		get {
			Unit unit = _millivolts;
			if (unit == null) {
				unit = Register(CommonResources.ExtensionMethods_ToShortString_mV, CommonResources.ExtensionMethods_ToLongString_millivolts, "Millivolts", UnitConverter.New("Microvolts", ConvertFromMicrovoltsToMillivolts, "Millivolts"), UnitConverter.New("Volts", ConvertFromVoltsToMillivolts, "Millivolts"));
				_millivolts = unit;
			}
			return unit;
		}
	}

	/// <summary>
	/// Registry key and the sole basis of equality and hash code; the constructor that takes a name
	/// rejects null.
	/// </summary>
	public string Name { get; }

	public static Unit NauticalMile {
		get {
			Unit unit = _nauticalMile;
			if (unit == null) {
				unit = Register(CommonResources.ToShortString_NauticalMiles, CommonResources.ToLongString_NauticalMiles, "NauticalMile", UnitConverter.New("Centimeters", ConvertCentimetersToNauticalMiles, "NauticalMile"), UnitConverter.New("Millimeter", ConvertMillimetersToNauticalMiles, "NauticalMile"), UnitConverter.New("Feet", ConvertFeetToNauticalMiles, "NauticalMile"));
				_nauticalMile = unit;
			}
			return unit;
		}
	}

	public static Unit NegativeDeviceCoefficient {
		get {
			Unit unit = _negativeDeviceCoefficient;
			if (unit == null) {
				// The converter from DeviceCoefficient flips the sign of the value.
				unit = Register(string.Empty, string.Empty, "NegativeDeviceCoefficient", UnitConverter.New("DeviceCoefficient", "NegativeDeviceCoefficient", ConvertFromDeviceCoefficientToNegativeDeviceCoefficient));
				_negativeDeviceCoefficient = unit;
			}
			return unit;
		}
	}

	/// <summary>
	/// Registered with no converters; Convert returns any value unchanged when the target is None.
	/// </summary>
	public static Unit None => _none ?? (_none = Register(string.Empty, string.Empty, "None"));

	/// <summary>
	/// Short and long display use the same resource text.
	/// </summary>
	public static Unit Packets => _packets ?? (_packets = Register(CommonResources.ExtensionMethods_ToLongString_packets, CommonResources.ExtensionMethods_ToLongString_packets, "Packets", UnitConverter.New("Packets")));

	public static Unit Percent {
		get {
			Unit unit = _percent;
			if (unit == null) {
				// The converter is keyed "None", so Percent.Convert(v, None) runs
				// ConvertFromPercentToPercent.
				unit = Register(CommonResources._percent, CommonResources.ExtensionMethods_ToLongString_percent, "Percent", UnitConverter.New("None", ConvertFromPercentToPercent, "Percent"));
				_percent = unit;
			}
			return unit;
		}
	}

	/// <summary>
	/// No converters of its own; Grams and Kilograms hold the converters from pounds.
	/// </summary>
	public static Unit Pounds => _pounds ?? (_pounds = Register(CommonResources.ExtensionMethods_ToShortString_lb, CommonResources.ExtensionMethods_ToLongString_pounds, "Pounds"));

	public static Unit PoundsPerAcre {
		get {
			Unit unit = _poundsPerAcre;
			if (unit == null) {
				unit = Register(CommonResources.ExtensionMethods_ToShortString_lbs_ac, CommonResources.ExtensionMethods_ToLongString_pounds_per_acre, "PoundsPerAcre", UnitConverter.New("TonsPerAcre", ConvertFromTonsPerAcreToPoundsPerAcre, "PoundsPerAcre"));
				_poundsPerAcre = unit;
			}
			return unit;
		}
	}

	/// <summary>
	/// No converters of its own; GramsPerHectoliter and KilogramsPerHectoliter hold the converters
	/// from pounds per bushel.
	/// </summary>
	public static Unit PoundsPerBushel => _poundsPerBushel ?? (_poundsPerBushel = Register(CommonResources.ExtensionMethods_ToShortString_lb_bu, CommonResources.ExtensionMethods_ToLongString_pounds_per_bushel, "PoundsPerBushel"));

	/// <summary>
	/// Returned by ToShortString; it is empty for units registered with string.Empty, such as None.
	/// </summary>
	public string ShortDisplay { get; }

	public static Unit TonsPerAcre {
		get {
			Unit unit = _tonsPerAcre;
			if (unit == null) {
				unit = Register(CommonResources.ExtensionMethods_ToShortString_t_ac, CommonResources.ExtensionMethods_ToLongString_tons_per_acre, "TonsPerAcre", UnitConverter.New("PoundsPerAcre", ConvertFromPoundsPerAcreToTonsPerAcre, "TonsPerAcre"));
				_tonsPerAcre = unit;
			}
			return unit;
		}
	}

	public static Unit Volts {
		get {
			Unit unit = _volts;
			if (unit == null) {
				unit = Register(CommonResources.ExtensionMethods_ToShortString_V, CommonResources.ExtensionMethods_ToLongString_volts, "Volts", UnitConverter.New("Microvolts", ConvertFromMicrovoltsToVolts, "Volts"), UnitConverter.New("Millivolts", ConvertFromMillivoltsToVolts, "Volts"));
				_volts = unit;
			}
			return unit;
		}
	}

	public static Unit Yard {
		get {
			Unit unit = _yard;
			if (unit == null) {
				// Converts from feet by dividing by 3 and from the metric and nautical units
				// through meters.
				unit = Register(CommonResources.ToShortString_Yards, CommonResources.ToLongString_Yards, "Yard", UnitConverter.New("Feet", ConvertFeetToYards, "Yard"), UnitConverter.New("Centimeters", ConvertCentimetersToYards, "Yard"), UnitConverter.New("NauticalMile", ConvertNauticalMilesToYards, "Yard"), UnitConverter.New("Millimeter", ConvertMillimetersToYards, "Yard"));
				_yard = unit;
			}
			return unit;
		}
	}

	public static Unit GallonsPerAcre {
		get {
			Unit unit = _gallonsPerAcre;
			if (unit == null) {
				// Pairs with LitersPerHectare, which holds the inverse computation with the same
				// two constants.
				unit = Register(CommonResources.GallonsPerAcre_ShortString, CommonResources.GallonsPerAcre_LongString, "GallonsPerAcre", UnitConverter.New("LitersPerHectare", ConvertLitersPerHectareToGallonsPerAcre, "GallonsPerAcre"));
				_gallonsPerAcre = unit;
			}
			return unit;
		}
	}

	public static Unit GallonsPerMinute {
		get {
			Unit unit = _gallonsPerMinute;
			if (unit == null) {
				unit = Register(CommonResources.GallonsPerMinute_ShortString, CommonResources.GallonsPerMinute_LongString, "GallonsPerMinute", UnitConverter.New("LitersPerMinute", ConvertLitersPerMinuteToGallonsPerMinute, "GallonsPerMinute"));
				_gallonsPerMinute = unit;
			}
			return unit;
		}
	}

	public static Unit HertzPerKiloPascal {
		get {
			Unit unit = _hertzPerKiloPascal;
			if (unit == null) {
				unit = Register(CommonResources.HertzPerKiloPascal_ShortString, CommonResources.HertzPerKiloPascal_LongString, "HertzPerKiloPascal", UnitConverter.New("HertzPerPsi", ConvertHertzPerPsiToHertzPerKiloPascal, "HertzPerKiloPascal"));
				_hertzPerKiloPascal = unit;
			}
			return unit;
		}
	}

	public static Unit HertzPerPsi {
		get {
			Unit unit = _hertzPerPsi;
			if (unit == null) {
				unit = Register(CommonResources.HertzPerPsi_ShortString, CommonResources.HertzPerPsi_LongString, "HertzPerPsi", UnitConverter.New("HertzPerKiloPascal", ConvertHertzPerKiloPascalToHertzPerPsi, "HertzPerPsi"));
				_hertzPerPsi = unit;
			}
			return unit;
		}
	}

	public static Unit KiloPascals {
		get {
			Unit unit = _kiloPascals;
			if (unit == null) {
				unit = Register(CommonResources.KiloPascals_ShortString, CommonResources.KiloPascals_LongString, "KiloPascals", UnitConverter.New("Psi", ConvertPsiToKiloPascals, "KiloPascals"));
				_kiloPascals = unit;
			}
			return unit;
		}
	}

	public static Unit LitersPerHectare {
		get {
			Unit unit = _litersPerHectare;
			if (unit == null) {
				unit = Register(CommonResources.LitersPerHectare_ShortString, CommonResources.LitersPerHectare_LongString, "LitersPerHectare", UnitConverter.New("GallonsPerAcre", ConvertGallonsPerAcreToLitersPerHectare, "LitersPerHectare"));
				_litersPerHectare = unit;
			}
			return unit;
		}
	}

	public static Unit LitersPerMinute {
		get {
			Unit unit = _litersPerMinute;
			if (unit == null) {
				unit = Register(CommonResources.LitersPerMinute_ShortString, CommonResources.LitersPerMinute_LongString, "LitersPerMinute", UnitConverter.New("GallonsPerMinute", ConvertGallonsPerMinuteToLitersPerMinute, "LitersPerMinute"));
				_litersPerMinute = unit;
			}
			return unit;
		}
	}

	public static Unit Psi {
		get {
			Unit unit = _psi;
			if (unit == null) {
				// Converts from KiloPascals by multiplying by PsiPerKiloPascal; KiloPascals holds
				// the matching division.
				unit = Register(CommonResources.Psi_ShortString, CommonResources.Psi_ShortString, "Psi", UnitConverter.New("KiloPascals", ConvertKiloPascalsToPsi, "Psi"));
				_psi = unit;
			}
			return unit;
		}
	}

	public static Unit PulsesPerGallon {
		get {
			Unit unit = _pulsesPerGallon;
			if (unit == null) {
				// Pairs with PulsesPerLiter; one divides by GallonsPerLiter and the other
				// multiplies by it, so they are inverses.
				unit = Register(CommonResources.PulsesPerGallon_ShortString, CommonResources.PulsesPerGallon_LongString, "PulsesPerGallon", UnitConverter.New("PulsesPerLiter", ConvertPulsesPerLiterToPulsesPerGallon, "PulsesPerGallon"));
				_pulsesPerGallon = unit;
			}
			return unit;
		}
	}

	public static Unit PulsesPerLiter {
		get {
			Unit unit = _pulsesPerLiter;
			if (unit == null) {
				unit = Register(CommonResources.PulsesPerLiter_ShortString, CommonResources.PulsesPerLiter_LongString, "PulsesPerLiter", UnitConverter.New("PulsesPerGallon", ConvertPulsesPerGallonToPulsesPerLiter, "PulsesPerLiter"));
				_pulsesPerLiter = unit;
			}
			return unit;
		}
	}

	public static Unit Minutes {
		get {
			Unit unit = _minutes;
			if (unit == null) {
				// Minutes and Seconds each hold the converter from the other, dividing or
				// multiplying by SecondsPerMinute.
				unit = Register(CommonResources.Minutes_ShortString, CommonResources.Minutes_LongString, "Minutes", UnitConverter.New("Seconds", ConvertSecondsToMinutes, "Minutes"));
				_minutes = unit;
			}
			return unit;
		}
	}

	public static Unit Seconds {
		get {
			Unit unit = _seconds;
			if (unit == null) {
				unit = Register(CommonResources.Seconds_ShortString, CommonResources.Seconds_LongString, "Seconds", UnitConverter.New("Minutes", ConvertMinutesToSeconds, "Seconds"));
				_seconds = unit;
			}
			return unit;
		}
	}

	/// <summary>
	/// The amount of one of this unit, used in Convert's reverse route as input to the source
	/// unit's converter. It is boxed as a double, so that call takes each converter's double branch
	/// where one exists; a subclass can override it to supply another value.
	/// </summary>
	protected internal virtual object Single => 1d;

	/// <summary>
	/// Counts only units already in the shared registry; a lazily created unit counts once its
	/// property has been read.
	/// </summary>
	internal static int TotalRegistered => RegisteredUnits.Count;

	/// <summary>
	/// Converters keyed by FromUnitName, each with ToUnitName equal to Name. The deserialization
	/// constructor can replace it with a registered unit's dictionary, after which both instances
	/// share that one dictionary.
	/// </summary>
	private readonly Dictionary<string, UnitConverter> _converters = new();


	/// <summary>
	/// Rebuilds a unit from the three strings written by GetObjectData.
	/// </summary>
	protected Unit(SerializationInfo info, StreamingContext context)
	{
		Name=info.GetString("Name");
		LongDisplay=info.GetString("LongDisplay");
		ShortDisplay=info.GetString("ShortDisplay");
		// When a unit of this name can be found, this instance shares its converters; otherwise it
		// keeps the empty dictionary from the field initializer and can convert only by identity,
		// through a converter on the other unit, or through a hub.
		if(TryFindAndRegisterUnit(Name,out var unit))
			_converters=unit._converters;
	}

	/// <summary>
	/// Protected, so outside code gets instances from Register, Unknown or a subclass.
	/// </summary>
	protected Unit(string name,string shortDisplay,string longDisplay,params UnitConverter[] converters)
	{
		Name=name??throw new ArgumentNullException("name");
		ShortDisplay=shortDisplay;
		LongDisplay=longDisplay;
		// Each converter must target this unit. A second converter with the same FromUnitName
		// makes Dictionary.Add throw ArgumentException here, whereas UpdateConverter replaces.
		if(converters is not null)
			foreach(var converter in converters)
			{
				ValidateConverter(converter);
				_converters.Add(converter.FromUnitName,converter);
			}
	}

	/// <summary>
	/// string.Equals is ordinal and case-sensitive, so "meter" and "Meter" differ; unlike
	/// Equals(object), this overload does not compare runtime types.
	/// </summary>
	public bool Equals(Unit other)
	{
		if(other is null)
			return false;
		if(ReferenceEquals(this,other))
			return true;
		return string.Equals(Name,other.Name);
	}

	/// <summary>Stores an additional converter in the unit.</summary>
	private void AddConverter(params UnitConverter[] converters)
	{
		// A null array is ignored; each converter is validated and replaces any entry with the
		// same FromUnitName.
		if(converters is null)
			return;
		foreach(var converter in converters)
			UpdateConverter(converter);
	}

	/// <summary>Does a conversion exist between the two units.</summary>
	public bool CanConvert(Unit unit)
	{
		// Checks the same routes Convert uses: identity by name, a direct converter in either
		// direction, or a hub.
		if(unit == this)
			return true;
		if(HasDirectConverter(unit))
			return true;
		return FindChainHub(unit) is not null;
	}

	private bool HasDirectConverter(Unit other)
	{
		// Either direction counts: this unit may hold a converter from other, or other may hold
		// one from this unit, which Convert then inverts.
		return _converters.ContainsKey(other.Name)||other._converters.ContainsKey(Name);
	}
	/// <summary>
	/// Scans every registered unit in dictionary enumeration order and returns the first that
	/// connects directly to both ends, so only one intermediate step is tried and unread unit
	/// properties are not candidates. For Kilometer from Inches, Feet, Centimeters, Millimeter and
	/// Meter all qualify, and whichever enumerates first is used.
	/// </summary>
	private Unit FindChainHub(Unit other)
	{
		foreach(var hub in RegisteredUnits.Values)
		{
			// Skips the two endpoints themselves, compared by name.
			if(hub==this||hub==other) continue;
			if(!HasDirectConverter(hub)) continue;
			if(!hub.HasDirectConverter(other)) continue;
			return hub;
		}
		return null;
	}

	/// <summary>
	///    Convert the value from the UnitValue object's unit to the current unit.
	/// </summary>
	/// <param name="value">the value to convert.
	/// </param>
	/// <returns>the converted value</returns>
	/// <exception cref="UnitConversionException">thrown if the conversion is not supported.</exception>
	public object Convert(UnitValue value) {
		// Passes the held value and unit to the object overload; the result keeps whatever type
		// the chosen converter returns.
		return Convert(value.Value,value.Units);
	}

	/// <summary>Convert the double value from the given instance unit to this instance unit.</summary>
	/// <param name="value">the value to convert.
	/// </param>
	/// <param name="fromUnit">the type of unit the value is measured in.
	/// </param>
	/// <returns>the converted value
	/// </returns>
	/// <exception cref="UnitConversionException">thrown if the conversion is not supported.</exception>
	public double Convert(double value,Unit fromUnit) {
		return System.Convert.ToDouble(Convert((object)value,fromUnit));
	}

	/// <summary>Convert the decimal value from the given instance unit to this instance unit.</summary>
	/// <param name="value">the value to convert.
	/// </param>
	/// <param name="fromUnit">the type of unit the value is measured in.
	/// </param>
	/// <returns>the converted value
	/// </returns>
	/// <exception cref="UnitConversionException">thrown if the conversion is not supported.</exception>
	public decimal Convert(decimal value,Unit fromUnit) {
		// A decimal input takes decimal branches; converters that compute in double return a
		// double, which Convert.ToDecimal turns back and which throws OverflowException outside
		// decimal range.
		return System.Convert.ToDecimal(Convert((object)value,fromUnit));
	}

	/// <summary>Convert the given value from the "fromUnit" to this instance unit. If given a unit of the same type the value is returned directly.</summary>
	/// <param name="value">the value to convert.
	/// </param>
	/// <param name="fromUnit">the type of unit the value is measured in.
	/// </param>
	/// <returns>the converted value
	/// </returns>
	/// <exception cref="UnitConversionException">thrown if the conversion is not supported.</exception>
	public object Convert(object value,Unit fromUnit) {
		// Identity by name: the value comes back in its original type, not converted.
		if(fromUnit==this)
			return value;
		// Converting into None is a pass-through for any source unit.
		if(this==None)
			return value;
		// Preferred route: this unit's own converter keyed by the source name.
		if(_converters.TryGetValue(fromUnit.Name,out var converter))
			return converter.Convert(value);
		// Neither direction has a direct converter here, so a hub is the only remaining route.
		if(!fromUnit._converters.ContainsKey(Name))
		{
			var hub = FindChainHub(fromUnit);
			if(hub is not null)
			{
				// Convert via intermediate hub: fromUnit -> hub -> this
				var intermediate = hub.Convert(value,fromUnit);
				// The hub was chosen for having a direct converter with this unit, so this call
				// ends in the direct or reverse route and at most one hub step happens.
				return Convert(intermediate,hub);
			}
			// The source unit is formatted through ToString, so its LongDisplay appears, while
			// this unit appears by Name.
			throw new UnitConversionException(string.Format("No converter found to convert {0} to {1}",fromUnit,Name));
		}
		// Reverse route: the source holds a converter from this unit. One of this unit (Single) is
		// converted into the source unit and the value is divided by that ratio. Yard.Convert(1d,
		// Mile): Mile.Convert(1d, Yard) gives 3/5280, about 0.000568, and 1 divided by it gives
		// about 1760 yards.
		object reversedValue;
		try
		{
			// Only a boxed double takes this branch; int, decimal and other numeric inputs go
			// through decimal arithmetic.
			if(value is double)
			{
				double thisDouble = System.Convert.ToDouble(value);
				// How many source units make one of this unit, computed by the source's own
				// converter.
				double otherConverted = System.Convert.ToDouble(fromUnit.Convert(Single,this));
				double divided = thisDouble/otherConverted;
				// When the ratio is exactly 1, the value passes through unchanged.
				if(otherConverted.Equals(1.0))
					divided = thisDouble;
				reversedValue = System.Convert.ToDouble(divided);
			}
			else
			{
				// Convert.ToDecimal throws for non-numeric or out-of-range values; the catch below
				// reports that as UnitConversionException.
				decimal thisDecimal = System.Convert.ToDecimal(value);
				decimal otherConverted = System.Convert.ToDecimal(fromUnit.Convert(Single,this));
				// A zero ratio makes decimal division throw DivideByZeroException, which is also
				// reported below; the double branch yields infinity or NaN instead of throwing.
				decimal divided = thisDecimal/otherConverted;
				if(otherConverted.Equals(1.0m))
					divided = thisDecimal;
				reversedValue = System.Convert.ToDecimal(divided);
			}
		}
		catch
		{
			// Any exception in the reverse computation, including one thrown by the converter
			// itself, is replaced by this one without being attached as an inner exception.
			throw new UnitConversionException(string.Format("The reverse conversion from {0} to {1} cannot be inferred",fromUnit,Name));
		}
		return reversedValue;
	}

	/// <summary>Convert the given int value from the "fromUnit" to this instance unit.</summary>
	/// <param name="value">the value to convert.
	/// </param>
	/// <param name="fromUnit">the type of unit the value is measured in.
	/// </param>
	/// <returns>the converted value
	/// </returns>
	/// <exception cref="UnitConversionException">thrown if the conversion is not supported.</exception>
	public int Convert(int value,Unit fromUnit) {
		// The object overload usually returns a decimal, and Convert.ToInt32 rounds to the nearest
		// integer with ties to even: 7 inches to feet is about 0.583, giving 1, and 30 inches to
		// feet is 2.5, giving 2.
		return System.Convert.ToInt32(Convert((object)value,fromUnit));
	}

	/// <summary>
	/// Any numeric input comes back as decimal: 250000 cm gives 2.5 km.
	/// </summary>
	private static object ConvertCentimetersToKilometers(object arg) {
		var centimeters = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		return centimeters*0.00001m;
	}

	private static object ConvertCentimetersToMeters(object arg) {
		var centimeters = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		return centimeters*0.01m;
	}

	/// <summary>
	/// Goes through feet: multiplies by the decimal reciprocal of 30.48 cm per foot, then divides
	/// by 5280 ft per mile; 160934.4 cm gives about 1 mile, off slightly because the reciprocal is
	/// rounded.
	/// </summary>
	private static object ConvertCentimetersToMiles(object arg) {
		var centimeters = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		var feet = centimeters*(1m/30.48m);
		return ConvertFeetToMiles(feet);
	}

	/// <summary>
	/// Returns decimal for any numeric input: 2.5 cm gives 25 mm.
	/// </summary>
	private static object ConvertCentimetersToMillimeters(object value) {
		var centimeters = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return centimeters*10;
	}

	/// <summary>
	/// Chains through meters; the boxed decimal from ConvertCentimetersToMeters is read again by
	/// the next function.
	/// </summary>
	private static object ConvertCentimetersToNauticalMiles(object arg) {
		var meters = ConvertCentimetersToMeters(arg);
		return ConvertMetersToNauticalMiles(meters);
	}

	/// <summary>
	/// ConvertMetersToYards takes a decimal parameter, hence the explicit ToDecimal on the boxed
	/// intermediate.
	/// </summary>
	private static object ConvertCentimetersToYards(object arg) {
		var meters = System.Convert.ToDecimal(ConvertCentimetersToMeters(arg));
		return ConvertMetersToYards(meters);
	}

	/// <summary>
	/// Divides by feet per meter and then by 1000: 3280.84 ft gives about 1 km.
	/// </summary>
	private static object ConvertFeetToKilometers(object arg) {
		var feet = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		return (feet/3.28083989501312m)/1000;
	}

	/// <summary>
	/// Divides by 3.28083989501312 feet per meter; ConvertFromFeetToMeters instead multiplies by
	/// 0.3048, and the two agree up to decimal rounding.
	/// </summary>
	private static object ConvertFeetToMeters(object arg) {
		var feet = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		return feet/3.28083989501312m;
	}

	/// <summary>
	/// 5280 feet per mile; the centimeter, millimeter, yard and nautical-mile routes to miles all
	/// finish here.
	/// </summary>
	private static object ConvertFeetToMiles(object arg) {
		var feet = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		return feet/5280;
	}

	private static object ConvertFeetToNauticalMiles(object arg) {
		var feet = ConvertFeetToMeters(arg);
		return ConvertMetersToNauticalMiles(feet);
	}

	/// <summary>
	/// 3 feet per yard: 7.5 ft gives 2.5 yd.
	/// </summary>
	private static object ConvertFeetToYards(object feet) {
		return System.Convert.ToDecimal(feet,CultureInfo.InvariantCulture)/3m;
	}

	/// <summary>
	/// Divides by the same factor that ConvertFromHectolitersPerHectareToBushelsPerAcre multiplies
	/// by, so the two undo each other.
	/// </summary>
	private static object ConvertFromBushelsPerAcreToHectolitersPerHectare(object value) {
		var bpa = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return bpa/1.1484004m;
	}

	/// <summary>
	/// 100 °C: 9/5 × 100 + 32 gives 212 °F, and −40 °C maps to −40 °F.
	/// </summary>
	private static object ConvertFromCelsiusToFahrenheit(object value) {
		var c = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return ((9m/5m)*c)+32m;
	}

	/// <summary>
	/// 16.387064 cm³ per cubic inch: 10 in³ gives 163.87064 cm³.
	/// </summary>
	private static object ConvertFromCubicInchesToCubicCentimeters(object value) {
		var inches = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return inches*16.387064m;
	}

	/// <summary>
	/// Sign flip in both directions: 2.5 becomes −2.5 and −2.5 becomes 2.5.
	/// </summary>
	private static object ConvertFromDeviceCoefficientToNegativeDeviceCoefficient(object value) {
		var dc = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return dc*-1m;
	}

	private static object ConvertFromDeviceQValueToQValue(object value) {
		var deviceQValue = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return deviceQValue/10000m;
	}

	/// <summary>
	/// 212 °F: (212 − 32) × 5 / 9 gives 100 °C.
	/// </summary>
	private static object ConvertFromFahrenheitToCelsius(object value) {
		var f = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return ((f-32m)*5m)/9m;
	}

	/// <summary>
	/// One foot per second is 0.3048 m/s, and times 3.6 that is 1.09728 km/h.
	/// </summary>
	private static object ConvertFromFeetPerSecondToKilometersPerHour(object arg) {
		var ft = System.Convert.ToDecimal(arg);
		return ft*1.09728m;
	}

	/// <summary>
	/// Chains through meters per second: 10 ft/s gives 3.048 m/s, which gives about 5.925 knots.
	/// </summary>
	private static object ConvertFromFeetPerSecondToKnots(object value) {
		object mps = ConvertFromFeetPerSecondToMetersPerSecond(value);
		return ConvertMetersPerSecondToKnots(mps);
	}

	private static object ConvertFromFeetPerSecondToMetersPerSecond(object arg) {
		var ft = System.Convert.ToDecimal(arg);
		return ft*0.3048m;
	}

	/// <summary>
	/// 3600 seconds per hour over 5280 feet per mile: 88 ft/s gives about 60 mph, since the ratio
	/// is stored as a rounded decimal.
	/// </summary>
	private static object ConvertFromFeetPerSecondToMilesPerHour(object arg) {
		var ft = System.Convert.ToDecimal(arg);
		return ft*(3600m/5280m);
	}

	/// <summary>
	/// The double branch divides by FeetPerMeter and multiplies by 100, so 1 ft gives about 30.48
	/// cm; other inputs use the same steps in decimal.
	/// </summary>
	private static object ConvertFromFeetToCentimeters(object arg) {
		if(arg is double)
		{
			var ft = (double)arg;
			return ft/FeetPerMeter*CentimetersPerMeter;
		}
		else
		{
			var ft = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return ft/3.28083989501312m*CentimetersPerMeter;
		}
	}

	/// <summary>
	/// 12 inches per foot, in double for a double input and in decimal otherwise.
	/// </summary>
	private static object ConvertFromFeetToInches(object arg) {
		if(arg is double)
		{
			var ft = (double)arg;
			return ft*12d;
		}
		else
		{
			var ft = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return ft*12m;
		}
	}

	private static object ConvertFromInchesToFeet(object arg) {
		if(arg is double)
		{
			var inch = (double)arg;
			return inch/12d;
		}
		else
		{
			var inch = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return inch/12m;
		}
	}

	/// <summary>
	/// Exact 0.3048 m per international foot: 10 ft gives 3.048 m.
	/// </summary>
	private static object ConvertFromFeetToMeters(object value) {
		var ft = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return ft*0.3048m;
	}

	/// <summary>
	/// Multiplies by the US survey foot in meters, 1200/3937, written as a rounded decimal literal.
	/// </summary>
	private static object ConvertFromUSFeetToMeters(object value) {
		var ft = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return ft*0.304800609601219m;
	}

	/// <summary>
	/// Converts inches to meters at 0.0254, then to US survey feet with the double ratio cast to
	/// decimal: 12 in gives about 0.999998 US ft.
	/// </summary>
	private static object ConvertFromInchesToUsFeet(object value) {
		var inches = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		var meters = inches*0.0254m;
		return meters*(decimal)UsSurveyFeetPerMeter;
	}

	/// <summary>
	/// 304.8 mm per foot.
	/// </summary>
	private static object ConvertFromFeetToMillimeters(object value) {
		var ft = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return ft*304.8m;
	}

	/// <summary>
	/// Divides by 1000 per hectoliter: 2500 g/hL gives 2.5 kg/hL.
	/// </summary>
	private static object ConvertFromGramsPerHectoliterToKilogramsPerHectoliter(object value) {
		var gpl = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return gpl*0.001m;
	}

	private static object ConvertFromGramsToKilograms(object value) {
		var grams = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return grams*0.001m;
	}

	private static object ConvertFromHectolitersPerHectareToBushelsPerAcre(object value) {
		var hlha = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return hlha*1.1484004m;
	}

	/// <summary>
	/// 2.54 cm per inch, through the double constant for a double input and a decimal literal
	/// otherwise.
	/// </summary>
	private static object ConvertFromInchesToCentimeters(object arg) {
		if(arg is double)
		{
			var inch = (double)arg;
			return inch*Unit.CentimetersPerInch;
		}
		else
		{
			var inch = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return inch*2.54m;
		}
	}

	private static object ConvertFromInchesToMillimeters(object value) {
		var inches = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return inches*25.4m;
	}

	/// <summary>
	/// 1000 kg per metric ton: 2500 kg/ha gives 2.5 t/ha.
	/// </summary>
	private static object ConvertFromKilogramsPerHectareToMetricTonsPerHectare(object value) {
		var leftValue = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return leftValue/1000m;
	}

	private static object ConvertFromKilogramsPerHectoliterToGramsPerHectoliter(object value) {
		var kgpl = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return kgpl*1000m;
	}

	private static object ConvertFromKilogramsToGrams(object value) {
		var kilo = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return kilo*1000m;
	}

	/// <summary>
	/// 3600 seconds per hour over 1000 meters per kilometer, 3.6: 10 m/s gives 36 km/h.
	/// </summary>
	private static object ConvertFromMetersPerSecondToKilometersPerHour(object arg) {
		var metersPerSecond = System.Convert.ToDecimal(arg);
		return metersPerSecond*(3600m/1000m);
	}

	/// <summary>
	/// CentimetersPerMeter is an int constant, so the same expression works in both double and
	/// decimal arithmetic.
	/// </summary>
	private static object ConvertFromMetersToCentimeters(object arg) {
		if(arg is double)
		{
			var m = (double)arg;
			return m*CentimetersPerMeter;
		}
		else
		{
			var m = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return m*CentimetersPerMeter;
		}
	}

	/// <summary>
	/// 1 m gives about 3.28083989501312 ft in both branches.
	/// </summary>
	private static object ConvertFromMetersToFeet(object arg) {
		if(arg is double)
		{
			var meters = (double)arg;
			return meters*FeetPerMeter;
		}
		else
		{
			var meters = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return meters*3.28083989501312m;
		}
	}

	/// <summary>
	/// Scales feet by 0.999998 in both branches; the decimal branch first casts the double constant
	/// to decimal.
	/// </summary>
	private static object ConvertFromFeetToFeetUS(object arg) {
		const double metricConvert = 0.999998;
		if(arg is double)
		{
			var feet = (double)arg;
			return feet*metricConvert;
		}
		else
		{
			var feet = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return feet*(decimal)metricConvert;
		}
	}

	/// <summary>
	/// 1 m gives about 3.2808333 US survey feet.
	/// </summary>
	private static object ConvertFromMetersToFeetUS(object arg) {
		if(arg is double)
		{
			var meters = (double)arg;
			return meters*UsSurveyFeetPerMeter;
		}
		else
		{
			var meters = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return meters*(decimal)UsSurveyFeetPerMeter;
		}
	}

	/// <summary>
	/// Meters to centimeters, then divides by 2.54 cm per inch: 1 m gives about 39.37 in.
	/// </summary>
	private static object ConvertFromMetersToInches(object arg) {
		if(arg is double)
		{
			var meter = (double)arg;
			return (meter*CentimetersPerMeter)/Unit.CentimetersPerInch;
		}
		else
		{
			var meter = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return (meter*CentimetersPerMeter)/2.54m;
		}
	}

	private static object ConvertFromMetricTonsPerHectareToKilogramsPerHectare(object value) {
		var rightValue = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return rightValue*1000m;
	}

	/// <summary>
	/// 1000 microseconds per millisecond: 2500 µs gives 2.5 ms.
	/// </summary>
	private static object ConvertFromMicrosecondsToMilliseconds(object value) {
		var microsecond = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return microsecond*0.001m;
	}

	private static object ConvertFromMicrovoltsToMillivolts(object value) {
		var microvolt = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return microvolt*0.001m;
	}

	/// <summary>
	/// One million microvolts per volt: 1,500,000 µV gives 1.5 V.
	/// </summary>
	private static object ConvertFromMicrovoltsToVolts(object value) {
		var microvolt = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return microvolt*0.000001m;
	}

	/// <summary>
	/// 1.609344 km per mile: 10 mph gives 16.09344 km/h.
	/// </summary>
	private static object ConvertFromMilesPerHourToKilometersPerHour(object arg) {
		var milesPerHour = System.Convert.ToDecimal(arg);
		return milesPerHour*1.609344m;
	}

	/// <summary>
	/// 10 mm per centimeter, in double or decimal to match the input.
	/// </summary>
	private static object ConvertFromMillimetersToCentimeters(object arg) {
		if(arg is double)
		{
			var m = (double)arg;
			return m*0.1d;
		}
		else
		{
			var m = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return m*0.1m;
		}
	}

	private static object ConvertFromMillisecondsToMicroseconds(object value) {
		var milliseconds = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return milliseconds*1000;
	}

	private static object ConvertFromMillivoltsToMicrovolts(object value) {
		var millivolts = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return millivolts*1000;
	}

	private static object ConvertFromMillivoltsToVolts(object value) {
		var millivolts = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return millivolts*0.001m;
	}

	/// <summary>
	/// Takes the absolute value rather than flipping the sign, so −3 and 3 both give 3.
	/// </summary>
	private static object ConvertFromNegativeDeviceCoefficientToDeviceCoefficient(object value) {
		var ndc = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return Math.Abs(ndc);
	}

	/// <summary>
	/// Values strictly between 0 and 1 are taken as fractions and scaled by 100, while 0, 1,
	/// negatives and anything above 1 pass through: 0.25 gives 25, 1 stays 1, 1.5 stays 1.5, and
	/// both 0.5 and 50 end up as 50.
	/// </summary>
	private static object ConvertFromPercentToPercent(object value) {
		if(value is double)
		{
			var percent = (double)value;
			return percent is > 0.0 and < 1.0 ? percent*100d : percent;
		}
		else
		{
			var percent = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
			return percent is > 0.0m and < 1.0m ? percent*100 : percent;
		}
	}

	/// <summary>
	/// 2000 pounds per ton: 3000 lb/ac gives 1.5 t/ac.
	/// </summary>
	private static object ConvertFromPoundsPerAcreToTonsPerAcre(object value) {
		var ppa = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return ppa/2000m;
	}

	/// <summary>
	/// The same factor as the kilogram version, scaled by 1000 for grams.
	/// </summary>
	private static object ConvertFromPoundsPerBushelToGramsPerHectoliter(object value) {
		var ppb = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return ppb*1287.18591m;
	}

	private static object ConvertFromPoundsPerBushelToKilogramsPerHectoliter(object value) {
		var ppb = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return ppb*1.28718591m;
	}

	/// <summary>
	/// 453.59237 g per pound: 2 lb gives 907.18474 g.
	/// </summary>
	private static object ConvertFromPoundsToGrams(object value) {
		var poundsLeft = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return poundsLeft*453.59237m;
	}

	private static object ConvertFromPoundsToKilograms(object value) {
		var poundsLeft = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return poundsLeft*0.45359237m;
	}

	private static object ConvertFromQValueToDeviceQValue(object value) {
		var holderQValue = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return holderQValue*10000m;
	}

	/// <summary>
	/// 1.5 t/ac gives 3000 lb/ac.
	/// </summary>
	private static object ConvertFromTonsPerAcreToPoundsPerAcre(object value) {
		var tonsLeft = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return tonsLeft*2000m;
	}

	private static object ConvertFromVoltsToMicrovolts(object value) {
		var volts = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return volts*1000000;
	}

	private static object ConvertFromVoltsToMillivolts(object value) {
		var volts = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return volts*1000;
	}

	/// <summary>
	/// Double arithmetic: gallons per acre times acres per hectare gives gallons per hectare, and
	/// dividing by gallons per liter gives liters: 1 gal/ac gives about 9.354 L/ha.
	/// </summary>
	private static object ConvertGallonsPerAcreToLitersPerHectare(object gpa) {
		return System.Convert.ToDouble(gpa)*Unit.AcresPerHectare/Unit.GallonsPerLiter;
	}

	/// <summary>
	/// Divides by gallons per liter: 10 gal/min gives about 37.854 L/min.
	/// </summary>
	private static object ConvertGallonsPerMinuteToLitersPerMinute(object gps) {
		return System.Convert.ToDouble(gps)/Unit.GallonsPerLiter;
	}

	private static object ConvertHectaresToSquareMeters(object ha) {
		return System.Convert.ToDouble(ha)*Unit.SquareMetersPerHectare;
	}

	/// <summary>
	/// Dividing a per-kilopascal rate by psi per kilopascal gives the per-psi rate: 1.450377 Hz/kPa
	/// gives 10 Hz/psi.
	/// </summary>
	private static object ConvertHertzPerKiloPascalToHertzPerPsi(object ppk) {
		return System.Convert.ToDouble(ppk)/Unit.PsiPerKiloPascal;
	}

	/// <summary>
	/// 10 Hz/psi times 0.1450377 psi per kPa gives 1.450377 Hz/kPa.
	/// </summary>
	private static object ConvertHertzPerPsiToHertzPerKiloPascal(object ppp) {
		return System.Convert.ToDouble(ppp)*Unit.PsiPerKiloPascal;
	}

	/// <summary>
	/// Divides by 3.6 to reach meters per second, then reuses the knots ratio: 1.852 km/h gives
	/// about 1 knot.
	/// </summary>
	private static object ConvertKilometersPerHourToKnots(object value) {
		var kilometerLength = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		var metersPerSecond = kilometerLength/3.6m;
		return ConvertMetersPerSecondToKnots(metersPerSecond);
	}

	/// <summary>
	/// 1000 m per km: 2.5 km gives 2500 m.
	/// </summary>
	private static object ConvertKilometersToMeters(object arg) {
		var meters = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		return meters*1000m;
	}

	/// <summary>
	/// 100 kPa gives 14.50377 psi.
	/// </summary>
	private static object ConvertKiloPascalsToPsi(object kpa) {
		return System.Convert.ToDouble(kpa)*Unit.PsiPerKiloPascal;
	}

	/// <summary>
	/// Reverses ConvertGallonsPerAcreToLitersPerHectare with the same two constants: about 9.354
	/// L/ha gives about 1 gal/ac.
	/// </summary>
	private static object ConvertLitersPerHectareToGallonsPerAcre(object lph) {
		return System.Convert.ToDouble(lph)*Unit.GallonsPerLiter/Unit.AcresPerHectare;
	}

	private static object ConvertLitersPerMinuteToGallonsPerMinute(object lps) {
		return System.Convert.ToDouble(lps)*Unit.GallonsPerLiter;
	}

	/// <summary>
	/// 900/463 is 3600 seconds per hour over 1852 meters per nautical mile, reduced: 10 m/s gives
	/// about 19.44 knots.
	/// </summary>
	private static object ConvertMetersPerSecondToKnots(object value) {
		var metersLeft = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return metersLeft*(900m/463m);
	}

	/// <summary>
	/// 3600 seconds per hour over 1609.344 meters per mile: 10 m/s gives about 22.37 mph.
	/// </summary>
	private static object ConvertMetersPerSecondToMilesPerHour(object arg) {
		var metersPerSecond = System.Convert.ToDecimal(arg);
		return metersPerSecond*(3600m/1609.344m);
	}

	/// <summary>
	/// Divides by 0.3048 m per foot; the millimeter-to-mile chain uses this step.
	/// </summary>
	private static object ConvertMetersToFeet(object arg) {
		var meters = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		return meters*1m/0.3048m;
	}

	private static object ConvertMetersToKilometers(object arg) {
		var meters = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		return meters*0.001m;
	}

	private static object ConvertMetersToMillimeters(object value) {
		var meters = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		return meters*1000;
	}

	/// <summary>
	/// 1852 m per nautical mile: 3704 m gives 2 nautical miles.
	/// </summary>
	private static object ConvertMetersToNauticalMiles(object arg) {
		var meters = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		return meters*(1m/1852m);
	}

	/// <summary>
	/// Takes and returns decimal, unlike the object-based converters around it, so callers unbox
	/// their intermediate result first.
	/// </summary>
	private static decimal ConvertMetersToYards(decimal meter) {
		return System.Convert.ToDecimal(meter)*(1m/0.9144m);
	}

	private static object ConvertMilesPerHourToKnots(object value) {
		var milesLeft = System.Convert.ToDecimal(value,CultureInfo.InvariantCulture);
		var metersPerSecond = milesLeft*(1609.344m/3600m);
		return ConvertMetersPerSecondToKnots(metersPerSecond);
	}

	/// <summary>
	/// 5280 feet per mile.
	/// </summary>
	private static object ConvertMilesToFeet(decimal mile) {
		return mile*5280;
	}

	/// <summary>
	/// Chains miles to feet to meters to kilometers: 1 mile gives about 1.609344 km.
	/// </summary>
	private static object ConvertMilesToKilometers(object arg) {
		var miles = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		var meters = ConvertMilesToMeters(miles);
		return ConvertMetersToKilometers(meters);
	}

	/// <summary>
	/// Goes through feet and divides by feet per meter, so 1 mile gives about 1609.344 m.
	/// </summary>
	private static object ConvertMilesToMeters(object arg) {
		var miles = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		var feet = ConvertMilesToFeet(miles);
		return ConvertFeetToMeters(feet);
	}

	private static object ConvertMillimetersToKilometers(object arg) {
		var millimeters = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		return millimeters*0.000001m;
	}

	private static object ConvertMillimetersToMeters(object arg) {
		var millimeters = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		return millimeters*0.001m;
	}

	/// <summary>
	/// Millimeters to meters, then to feet by dividing by 0.3048, then to miles by dividing by
	/// 5280: 1,609,344 mm gives about 1 mile.
	/// </summary>
	private static object ConvertMillimetersToMiles(object arg) {
		var millimeters = ConvertMillimetersToMeters(arg);
		var feet = ConvertMetersToFeet(millimeters);
		return ConvertFeetToMiles(feet);
	}

	private static object ConvertMillimetersToNauticalMiles(object arg) {
		var millimeters = ConvertMillimetersToMeters(arg);
		return ConvertMetersToNauticalMiles(millimeters);
	}

	private static object ConvertMillimetersToYards(object arg) {
		var meters = System.Convert.ToDecimal(ConvertMillimetersToMeters(arg),CultureInfo.InvariantCulture);
		return ConvertMetersToYards(meters);
	}

	/// <summary>
	/// 1.5 minutes gives 90 seconds, in double arithmetic.
	/// </summary>
	private static object ConvertMinutesToSeconds(object min) {
		return System.Convert.ToDouble(min)*Unit.SecondsPerMinute;
	}

	private static object ConvertNauticalMilesToKilometers(object arg) {
		var nauticalMiles = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		return nauticalMiles*1.852m;
	}

	private static object ConvertNauticalMilesToMeters(object arg) {
		var nauticalMiles = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		return nauticalMiles*1852m;
	}

	/// <summary>
	/// Goes through yards: 1 nautical mile is 1852 m, about 2025.37 yd, which is about 1.1508
	/// miles.
	/// </summary>
	private static object ConvertNauticalMilesToMiles(object arg) {
		var nauticalMile = ConvertNauticalMilesToYards(arg);
		return ConvertYardsToMiles(nauticalMile);
	}

	private static object ConvertNauticalMilesToYards(object arg) {
		var nauticalMile = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		var meters = ConvertNauticalMilesToMeters(nauticalMile);
		return ConvertMetersToYards(System.Convert.ToDecimal(meters));
	}

	/// <summary>
	/// Division reverses ConvertKiloPascalsToPsi: 14.50377 psi gives 100 kPa.
	/// </summary>
	private static object ConvertPsiToKiloPascals(object psi) {
		return System.Convert.ToDouble(psi)/Unit.PsiPerKiloPascal;
	}

	/// <summary>
	/// 1000 pulses per gallon gives 264.172 pulses per liter.
	/// </summary>
	private static object ConvertPulsesPerGallonToPulsesPerLiter(object ppg) {
		return System.Convert.ToDouble(ppg)*Unit.GallonsPerLiter;
	}

	/// <summary>
	/// 264.172 pulses per liter gives 1000 pulses per gallon.
	/// </summary>
	private static object ConvertPulsesPerLiterToPulsesPerGallon(object ppl) {
		return System.Convert.ToDouble(ppl)/Unit.GallonsPerLiter;
	}

	/// <summary>
	/// 90 seconds gives 1.5 minutes.
	/// </summary>
	private static object ConvertSecondsToMinutes(object s) {
		return System.Convert.ToDouble(s)/Unit.SecondsPerMinute;
	}

	private static object ConvertSquareMetersToHectares(object sm) {
		return System.Convert.ToDouble(sm)/Unit.SquareMetersPerHectare;
	}

	/// <summary>
	/// 0.0009144 km per yard: 1000 yd gives 0.9144 km.
	/// </summary>
	private static object ConvertYardsToKilometers(object arg) {
		var yards = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		return yards*0.0009144m;
	}

	private static object ConvertYardsToMeters(object arg) {
		var yards = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		return yards*0.9144m;
	}

	/// <summary>
	/// Triples to feet and divides by 5280: 1760 yd gives 1 mile.
	/// </summary>
	private static object ConvertYardsToMiles(object arg) {
		var yards = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
		var feet = yards*3;
		return ConvertFeetToMiles(feet);
	}

	/// <summary>
	/// Requires identical runtime types, so a subclass instance never equals a plain Unit of the
	/// same Name through this overload or through ==, which reaches it via object.Equals.
	/// </summary>
	public override bool Equals(object obj) {
		if(obj is null) {
			return false;
		}
		else if(ReferenceEquals(this,obj)) {
			return true;
		}
		else if(obj.GetType()!=GetType()) {
			return false;
		}
		else {
			return Equals((Unit)obj);
		}
	}

	/// <summary>
	/// Last step of TryFindAndRegisterUnit, raised with a null sender when a name is neither
	/// registered nor produced by a Unit property; a handler answers by setting the event args'
	/// Unit.
	/// </summary>
	public static event EventHandler<FindUnitEventArgs> FindAndRegisterUnit;

	public override int GetHashCode()
	{
		// Matches Equals by hashing only Name; a null Name, possible after deserialization, hashes
		// to 0.
		return Name?.GetHashCode() ?? 0;
	}

	public static Unit GetRegistered(string fromUnit)
	{
		// The dictionary indexer throws KeyNotFoundException for an unknown name; IsRegistered or
		// TryFindAndRegisterUnit test first.
		return RegisteredUnits[fromUnit];
	}

	public static bool IsRegistered(string unitName)
	{
		return RegisteredUnits.ContainsKey(unitName);
	}

	public static bool IsRegistered(Unit unit)
	{
		return IsRegistered(unit.Name);
	}

	/// <summary>
	/// object.Equals handles nulls first: two nulls are equal, one null is not.
	/// </summary>
	public static bool operator ==(Unit left, Unit right) {
		return Equals(left,right);
	}

	public static bool operator !=(Unit left, Unit right) {
		return !Equals(left,right);
	}

	protected static void RaiseFindAndRegisterUnit(FindUnitEventArgs e)
	{
		FindAndRegisterUnit?.Invoke(null,e);
	}

	/// <summary>
	/// Idempotent by name: the first call creates and stores the unit, and later calls with that
	/// name return the same instance after merging their converters, replacing any with the same
	/// FromUnitName, while their display strings are ignored.
	/// </summary>
	public static Unit Register(string shortDisplay,string longDisplay,string name,params UnitConverter[] converters)
	{
		// Locking the registry makes the check-then-add atomic among Register callers;
		// RegisterUnit and the read methods do not take this lock.
		lock(RegisteredUnits)
		{
			if(IsRegistered(name))
			{
				var unit = GetRegistered(name);
				unit.AddConverter(converters);
				return unit;
			}
			// The constructor validates the converters, so one whose ToUnitName differs from name
			// throws before anything is registered.
			var newUnit = new Unit(name,shortDisplay,longDisplay, converters);
			return RegisterUnit(newUnit);
		}
	}

	/// <summary>
	/// Adds a prebuilt unit, such as a subclass instance; a duplicate name throws
	/// InvalidOperationException instead of merging as Register does.
	/// </summary>
	public static Unit RegisterUnit(Unit unit)
	{
		if(IsRegistered(unit))
		{
			throw new InvalidOperationException("Unit is already registered");
		}
		RegisteredUnits.Add(unit.Name,unit);
		return unit;
	}

	public string ToLongString()
	{
		return LongDisplay;
	}

	public string ToShortString()
	{
		return ShortDisplay;
	}

	/// <summary>
	/// Also used when a Unit is formatted into a string, as in the conversion error messages.
	/// </summary>
	public override string ToString() {
		return LongDisplay;
	}

	/// <summary>
	/// Resolution order: a null name gives None and false; a registered name gives that unit; then
	/// each Unit-typed property is read; finally FindAndRegisterUnit is raised. When all fail the
	/// result is None and false.
	/// </summary>
	public static bool TryFindAndRegisterUnit(string stringValue,out Unit unit)
	{
		if(stringValue is null)
		{
			unit=None;
			return false;
		}
		if(IsRegistered(stringValue))
		{
			unit=GetRegistered(stringValue);
			return true;
		}
		var type = typeof(Unit);
		foreach(var pi in type.GetRuntimeProperties())
		{
			if(pi.PropertyType==typeof(Unit))
			{
				// Reading a property runs its lazy getter, so every property reached before a
				// match gets registered as a side effect.
				var currentUnit = (Unit)pi.GetValue(null,null);
				// Ordinal, case-sensitive comparison against the registered name.
				if(currentUnit is not null&&currentUnit.Name.Equals(stringValue))
				{
					unit=currentUnit;
					return true;
				}
			}
		}
		var e = new FindUnitEventArgs(stringValue);
		RaiseFindAndRegisterUnit(e);
		// A unit supplied by an event handler is returned as is; it is not added to the registry
		// here.
		if(e.Unit is not null)
		{
			unit=e.Unit;
			return true;
		}
		unit=None;
		return false;
	}

	/// <summary>
	///    This generates a temporary instance of Unit to mark a unit that's not recognized so that it will pass through without
	///    conversion.
	/// </summary>
	/// <param name="unitName">the name of the unknown unit</param>
	/// <returns>a temporary Unit instance</returns>
	public static Unit Unknown(string unitName)
	{
		// The result is not registered, so IsRegistered is false for it and FindChainHub never
		// uses it as a hub; its one converter maps its own name to itself unchanged.
		return new Unit(unitName,unitName,unitName,UnitConverter.New(unitName,unitName,o => o));
	}

	/// <summary>Stores an additional converter in the unit.</summary>
	private void UpdateConverter(UnitConverter converter)
	{
		// Validation happens before the write, so a rejected converter leaves the dictionary
		// untouched.
		ValidateConverter(converter);
		_converters[converter.FromUnitName]=converter;
	}

	private void ValidateConverter(UnitConverter converter)
	{
		// A converter must point at this unit; a mismatch throws InvalidOperationException naming
		// the unit and both ends of the converter.
		if(converter.ToUnitName!=Name)
			throw new InvalidOperationException(string.Format("This unit {0} cannot have a converter to convert {1} to {2}",Name,converter.FromUnitName,converter.ToUnitName));
	}

	/// <summary>
	/// Backing fields for the lazy area properties; each stays null until its property is first
	/// read.
	/// </summary>
	private static Unit _squareMeters;

	private static Unit _hectares;

	private static Unit _squareKilometers;

	private static Unit _squareFeet;

	private static Unit _squareYards;

	private static Unit _acres;

	private static Unit _squareMiles;

	/// <summary>
	/// A double input divides by SquareMilesPerSquareMeter, and any other input divides by the same
	/// figure as a decimal literal: 1 square mile gives about 2,589,988 m².
	/// </summary>
	private static object ConvertFromSquareMilesToSquareMeters(object arg)
	{
		if(arg is double)
		{
			var sqMile = (double)arg;
			return sqMile/Unit.SquareMilesPerSquareMeter;
		}
		else
		{
			var sqMile = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return sqMile/0.000000386102m;
		}
	}

	/// <summary>
	/// 1,000,000 m² gives about 0.386102 square miles.
	/// </summary>
	private static object ConvertFromSquareMetersToSquareMiles(object arg)
	{
		if(arg is double)
		{
			var sqMeter = (double)arg;
			return sqMeter*Unit.SquareMilesPerSquareMeter;
		}
		else
		{
			var sqMeter = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return sqMeter*0.000000386102m;
		}
	}

	/// <summary>
	/// Divides by acres per square meter: 1 acre gives about 4046.87 m².
	/// </summary>
	private static object ConvertAcresToSquareMeters(object arg)
	{
		if(arg is double)
		{
			var acres = (double)arg;
			return acres/Unit.AcresPerSquareMeter;
		}
		else
		{
			var acres = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return acres/0.000247105m;
		}
	}

	/// <summary>
	/// 10,000 m² gives 2.47105 acres.
	/// </summary>
	private static object ConvertFromSquareMetersToAcres(object arg)
	{
		if(arg is double)
		{
			var sqMeter = (double)arg;
			return sqMeter*Unit.AcresPerSquareMeter;
		}
		else
		{
			var sqMeter = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return sqMeter*0.000247105m;
		}
	}

	/// <summary>
	/// Public, while the other area converters are private; dividing by 1.19599 yd² per m² turns
	/// 1.19599 yd² into 1 m².
	/// </summary>
	public static object ConvertFromSquareYardsToSquareMeters(object arg)
	{
		if(arg is double)
		{
			var sqYard = (double)arg;
			return sqYard/Unit.SquareYardsPerSquareMeter;
		}
		else
		{
			var sqYard = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return sqYard/1.19599m;
		}
	}

	/// <summary>
	/// 10 m² gives 11.9599 yd².
	/// </summary>
	private static object ConvertFromSquareMetersToSquareYards(object arg)
	{
		if(arg is double)
		{
			var sqMeter = (double)arg;
			return sqMeter*Unit.SquareYardsPerSquareMeter;
		}
		else
		{
			var sqMeter = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return sqMeter*1.19599m;
		}
	}

	/// <summary>
	/// 1 m² gives 10.7639 ft².
	/// </summary>
	private static object ConvertFromSquareMetersToSquareFeet(object arg)
	{
		if(arg is double)
		{
			var sqMt = (double)arg;
			return sqMt*Unit.SquareFeetPerSquareMeter;
		}
		else
		{
			var sqMt = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return sqMt*10.7639m;
		}
	}

	/// <summary>
	/// 10.7639 ft² gives 1 m².
	/// </summary>
	private static object ConvertFromSquareFeetToSquareMeters(object arg)
	{
		if(arg is double)
		{
			var sqFt = (double)arg;
			return sqFt/Unit.SquareFeetPerSquareMeter;
		}
		else
		{
			var sqFt = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return sqFt/10.7639m;
		}
	}

	/// <summary>
	/// 10,000 m² per hectare: 25,000 m² gives 2.5 ha.
	/// </summary>
	private static object ConvertFromSquareMetersToHectares(object arg)
	{
		if(arg is double)
		{
			var m = (double)arg;
			return m/Unit.SquareMetersPerHectare;
		}
		else
		{
			var m = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return m/10000m;
		}
	}

	/// <summary>
	/// Multiplies up to square meters and divides by 10,000: 1 km² gives 100 ha.
	/// </summary>
	private static object ConvertFromSquareKilometersToHectares(object arg)
	{
		if(arg is double)
		{
			var m = (double)arg;
			return (m*Unit.SquareMetersPerSquareKilometer)/Unit.SquareMetersPerHectare;
		}
		else
		{
			var m = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return (m*1000000m)/10000m;
		}
	}

	/// <summary>
	/// 2.5 ha gives 25,000 m².
	/// </summary>
	private static object ConvertFromHectaresToSquareMeters(object arg)
	{
		if(arg is double)
		{
			var m = (double)arg;
			return m*Unit.SquareMetersPerHectare;
		}
		else
		{
			var m = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return m*10000m;
		}
	}

	/// <summary>
	/// Multiplies to square meters and divides by 1,000,000: 100 ha gives 1 km².
	/// </summary>
	private static object ConvertFromHectaresToSquareKilometers(object arg)
	{
		if(arg is double)
		{
			var m = (double)arg;
			return (m*Unit.SquareMetersPerHectare)/Unit.SquareMetersPerSquareKilometer;
		}
		else
		{
			var m = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return (m*10000m)/1000000m;
		}
	}

	/// <summary>
	/// 2,500,000 m² gives 2.5 km².
	/// </summary>
	private static object ConvertFromSquareMetersToSquareKilometers(object arg)
	{
		if(arg is double)
		{
			var m = (double)arg;
			return m/Unit.SquareMetersPerSquareKilometer;
		}
		else
		{
			var m = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return m/1000000m;
		}
	}

	/// <summary>
	/// 2.5 km² gives 2,500,000 m².
	/// </summary>
	private static object ConvertFromSquareKilometersToSquareMeters(object arg)
	{
		if(arg is double)
		{
			var m = (double)arg;
			return m*Unit.SquareMetersPerSquareKilometer;
		}
		else
		{
			var m = System.Convert.ToDecimal(arg,CultureInfo.InvariantCulture);
			return m*1000000m;
		}
	}

	/// <summary>
	/// Writes only the name and display strings; converters are not serialized and are recovered by
	/// name in the deserialization constructor.
	/// </summary>
	public void GetObjectData(SerializationInfo info,StreamingContext context)
	{
		info.AddValue("Name",Name);
		info.AddValue("ShortDisplay",ShortDisplay);
		info.AddValue("LongDisplay",LongDisplay);
	}

	/// <summary>
	/// Shared registry keyed by Name with the default ordinal, case-sensitive string comparer;
	/// Register locks on this dictionary itself.
	/// </summary>
	protected internal static readonly Dictionary<string,Unit> RegisteredUnits = new Dictionary<string,Unit>();

	/// <summary>
	/// Backing fields for the remaining lazy unit properties, each null until its property is first
	/// read.
	/// </summary>
	private static Unit _bushelsPerAcre;

	private static Unit _celsius;

	private static Unit _centimeters;

	private static Unit _count;

	private static Unit _cubicCentimeters;

	private static Unit _cubicInches;

	private static Unit _degree;

	private static Unit _deviceCoefficient;

	private static Unit _fahrenheit;

	private static Unit _feet;

	private static Unit _feetUs;

	private static Unit _feetPerSecond;

	private static Unit _gallonsPerAcre;

	private static Unit _gallonsPerMinute;

	private static Unit _grams;

	private static Unit _gramsPerHectoliter;

	private static Unit _hectoliterPerHectare;

	private static Unit _hertz;

	private static Unit _hertzPerKiloPascal;

	private static Unit _hertzPerPsi;

	private static Unit _inches;

	private static Unit _kilograms;

	private static Unit _kilogramsPerHectare;

	private static Unit _kilogramsPerHectoliter;

	private static Unit _kilometer;

	private static Unit _kilometersPerHour;

	private static Unit _kiloPascals;

	private static Unit _knots;

	private static Unit _litersPerHectare;

	private static Unit _litersPerMinute;

	private static Unit _megahertz;

	private static Unit _meter;

	private static Unit _metersPerSecond;

	private static Unit _metricTonsPerHectare;

	private static Unit _microseconds;

	private static Unit _microvolts;

	private static Unit _mile;

	private static Unit _milesPerHour;

	private static Unit _millimeter;

	private static Unit _milliseconds;

	private static Unit _millivolts;

	private static Unit _minutes;

	private static Unit _nauticalMile;

	private static Unit _negativeDeviceCoefficient;

	private static Unit _none;

	private static Unit _packets;

	private static Unit _percent;

	private static Unit _pounds;

	private static Unit _poundsPerAcre;

	private static Unit _poundsPerBushel;

	private static Unit _psi;

	private static Unit _pulsesPerGallon;

	private static Unit _pulsesPerLiter;

	private static Unit _seconds;

	private static Unit _tonsPerAcre;

	private static Unit _volts;

	private static Unit _yard;
}
