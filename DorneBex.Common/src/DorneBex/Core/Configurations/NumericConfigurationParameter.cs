/*
 * Holds an integer configuration entry whose setter clamps to MinValue and MaxValue, with optional
 * imperial and metric units.
 */
namespace DorneBex.Core.Configurations
{
	using Units;

	public class NumericConfigurationParameter : ConfigurationParameter
	{
		private int _value;

		public NumericConfigurationParameter(DeviceConfiguration parent, int value = 0, string displayName = null, string description = null)
			: base(parent, ConfigurationParameterType.NumericEntry)
		{
			this.DisplayName = displayName;
			this.Description = description;
			this.MaxValue = int.MaxValue;
			// The constructor's value is stored without clamping, and the bounds start at 0 and
			// int.MaxValue.
			this._value = value;
		}

		public bool DisplayAsSlider { get; set; }

		public Unit ImperialUnits { get; set; }

		public int MaxValue { get; set; }

		public Unit MetricUnits { get; set; }

		public int MinValue { get; set; }

		public int Value
		{
			get
			{
				return this._value;
			}

			set
			{
				// Clamps against the bounds current at assignment. With MinValue 0 and MaxValue
				// 10, 15 stores 10 and -3 stores 0. If MinValue exceeds MaxValue, MinValue wins
				// because it is checked second.
				if (value > this.MaxValue)
				{
					value = this.MaxValue;  
				}
				
				if (value < this.MinValue)
				{
					value = this.MinValue; 
				}
				
				this._value = value;
			}
		}
	}
}
