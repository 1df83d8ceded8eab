/*
 * A free-text configuration entry checked by a unit-aware validator, a plain validator or a list
 * of allowed values. It can also be filled from a unit value converted to the imperial or metric
 * unit. Validate stores the unit system it is given, and SetValue reads that system to choose the
 * target unit. SetValue therefore needs a prior Validate call or a direct Units assignment.
 */
namespace DorneBex.Core.Configurations
{
	using System;
	using System.Collections.Generic;
	using Units;

	public class StringConfigurationParameter : ConfigurationParameter
	{
		private readonly Func<string, UnitSystem, bool> _unitValidator;
		private readonly Func<string, bool> _validator;

		public StringConfigurationParameter(DeviceConfiguration parent, string displayName, Func<string, bool> validator = null)
			: this(parent, displayName, null, validator)
		{
		}

		/// <summary>
		/// Chains with no plain validator and no selectable items, so in this form Validate
		/// consults only the unit validator.
		/// </summary>
		public StringConfigurationParameter(DeviceConfiguration parent, string displayName, Func<string, UnitSystem, bool> validator, Unit imperialUnit, Unit metricUnit, string stringFormat = null)
			: this(parent, displayName, null, null)
		{
			this._unitValidator = validator;
			this.ImperialUnit = imperialUnit;
			this.MetricUnit = metricUnit;
			this.StringFormat = stringFormat;
		}

		public StringConfigurationParameter(DeviceConfiguration parent, string displayName, IList<string> selectableItems, Func<string, bool> validator = null)
			: base(parent, ConfigurationParameterType.StringEntry)
		{
			this.SelectableItems = selectableItems;
			this._validator = validator;
			this.DisplayName = displayName;
		}

		public event EventHandler SelectableItemsChanged;

		public Unit ImperialUnit { get; }

		public Unit MetricUnit { get; }

		public IList<string> SelectableItems { get; private set; }

		public string StringFormat { get; set; }

		public UnitSystem? Units { get; set; }

		public string Value { get; set; }

		public void SetValue(UnitValue unitValue)
		{
			Unit convertTo;

			switch (this.Units)
			{
				case UnitSystem.Imperial:
					convertTo = this.ImperialUnit;
					break;
				case UnitSystem.Metric:
					convertTo = this.MetricUnit;
					break;
				default:
					// Reached when Units is still null, which it is until Validate or the Units
					// setter supplies a system.
					throw new ArgumentOutOfRangeException();
			}

			UnitValue convertedValue = unitValue.ConvertTo(convertTo);

			// With StringFormat "0.0", a converted 12.34 becomes "12.3". Without a format, Value's
			// own ToString is used, and Value keeps its old text when the converted Value is null.
			if (this.StringFormat != null)
			{
				this.Value = convertedValue.ToDouble().ToString(this.StringFormat);
			}
			else
			{
				if (convertedValue.Value != null)
				{
					this.Value = convertedValue.Value.ToString();
				}
			}
		}

		public void UpdateSelectableItems(IList<string> selectableItems)
		{
			if (this.SelectableItems == null)
			{
				// Requires an existing list. Passing null here afterwards makes Validate accept
				// any non-null text.
				throw new InvalidOperationException("Selectable items must have existed previously in order to be updated");
			}

			this.SelectableItems = selectableItems;
			this.RaiseSelectableItemsChanged();
		}

		public bool Validate(string value, UnitSystem units = UnitSystem.Metric)
		{
			this.Units = units;

			// Precedence is the unit validator, then the plain validator, then the built-in rule;
			// the first one present decides alone.
			if (this._unitValidator != null)
			{
				return this._unitValidator.Invoke(value, units);
			}

			if (this._validator != null)
			{
				return this._validator.Invoke(value);
			}

			if (value == null)
			{
				return false;
			}

			// The comparison ignores case through ToLower, so "Auto" accepts "AUTO". An empty list
			// counts as no list and accepts any non-null text.
			if (this.SelectableItems != null && this.SelectableItems.Count > 0)
			{
				foreach (string item in this.SelectableItems)
				{
					if (item != null && item.ToLower() == value.ToLower())
					{
						return true;
					}
				}

				return false;
			}

			return true;
		}

		protected virtual void RaiseSelectableItemsChanged()
		{
			EventHandler handler = this.SelectableItemsChanged;

			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}
	}
}
