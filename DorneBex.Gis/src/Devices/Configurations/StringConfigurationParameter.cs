/*
 * Holds a string-valued configuration parameter and raises ValueChanged only when the text
 * actually changes. SetValue turns a UnitValue into text in the unit chosen by Units. Validate
 * records the unit system, then tries the unit-aware validator, then the plain validator, and
 * otherwise accepts any non-null string. Units must be set, directly or through Validate, before
 * SetValue, or it throws.
 */
namespace DorneBex.Gis.Devices.Configurations;

using System;
using DorneBex.Core.Units;

public class StringConfigurationParameter : ConfigurationParameter
{
	private readonly Func<string, UnitSystem, bool> _unitValidator;
	protected Func<string, bool> _validator;
	private string _value;

	public event EventHandler ValueChanged;

	/// <summary>
	/// This overload has no unit-aware validator and uses Unit.None for both units, so Validate
	/// falls through to the plain validator stored here.
	/// </summary>
	public StringConfigurationParameter(string displayName, Func<string, bool> validator = null,
		bool disableAutocorrection = false) : this(displayName, null, Unit.None, Unit.None, null,
			disableAutocorrection)
	{
		_validator = validator;
	}

	public StringConfigurationParameter(string displayName, Func<string, UnitSystem, bool> validator,
		Unit imperialUnit, Unit metricUnit, string stringFormat = null, bool disableAutocorrection = false,
		ConfigurationParameterType configurationParameterType = ConfigurationParameterType.StringEntry) : base(
		configurationParameterType)
	{
		_unitValidator = validator;
		ImperialUnit = imperialUnit;
		MetricUnit = metricUnit;
		StringFormat = stringFormat;
		DisplayName = displayName;
		DisableAutocorrection = disableAutocorrection;
	}

	public bool DisableAutocorrection { get; protected set; }

	public Unit ImperialUnit { get; }

	public InputScope InputScope { get; set; }

	public Unit MetricUnit { get; }

	public string StringFormat { get; set; }

	public UnitSystem? Units { get; set; }

	public string Value
	{
		get => _value;
		set
		{
			// String inequality compares content, so assigning equal text raises no event.
			if (_value != value)
			{
				_value = value;
				ValueChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	public event EventHandler RelatedParameterChanged;

	public void SetValue(UnitValue unitValue)
	{
		// A null Units also reaches the discard arm and throws.
		var convertUnit = Units switch
		{
			UnitSystem.Imperial => ImperialUnit,
			UnitSystem.Metric => MetricUnit,
			_ => throw new ArgumentOutOfRangeException()
		};

		// With a unit of None or null, the value keeps its own unit.
		var convertedValue = convertUnit is not null && convertUnit != Unit.None ? unitValue.ConvertTo(convertUnit) : unitValue;

		if (StringFormat != null)
		{
			// StringFormat takes priority, so "F2" turns 3.14159 into "3.14". Without it, a null
			// inner value leaves Value unchanged.
			Value = convertedValue.ToDouble().ToString(StringFormat);
		}
		else if (convertedValue.Value is not null)
		{
			Value = convertedValue.Value.ToString();
		}
	}

	public bool Validate(string value, UnitSystem units = UnitSystem.Metric)
	{
		// Storing the units lets a later SetValue or Validate() use the same system.
		Units = units;

		if (_unitValidator is not null)
		{
			return _unitValidator.Invoke(value, units);
		}

		if (_validator is not null)
		{
			return _validator.Invoke(value);
		}

		return value is not null;
	}

	public override bool Validate()
	{
		// Falls back to Metric when Units was never set.
		return Validate(Value, Units ?? UnitSystem.Metric);
	}

	internal virtual void RaiseRelatedParameterChanged()
	{
		RelatedParameterChanged?.Invoke(this, EventArgs.Empty);
	}
}
