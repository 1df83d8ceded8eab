/*
 * Presents the values of an enum type T as a pick list. Display names come from the abstract
 * GetDisplayValue and are built once into a cached name-to-value map. AvailableItems rebuilds its
 * items from that map on every read, dropping values IsEligible rejects and attaching
 * GetDescription text. The other helpers convert between enum values, ints, display names and enum
 * names, and GetValueFromString is the parser they share.
 */
namespace DorneBex.Core.Configurations
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	public abstract class EnumPickListConfigurationParameter<T> : PickListConfigurationParameter
		where T : struct
	{
		private IReadOnlyDictionary<string, T> _displayValues;

		/// <summary>
		/// Reading AvailableItems here runs GetDisplayValue, GetDescription and IsEligible before a
		/// derived constructor's body. The first item whose Item equals selectedItem becomes
		/// selected. If no item matches, or IsEligible hides the value, SelectedItem stays unset.
		/// </summary>
		protected EnumPickListConfigurationParameter(DeviceConfiguration parent, T selectedItem)
			: base(parent)
		{
			foreach (PickListItem tempItem in this.AvailableItems)
			{
				if (tempItem.Item.Equals(selectedItem))
				{
					this.SelectedItem = tempItem;

					break;
				}
			}
		}

		protected EnumPickListConfigurationParameter(DeviceConfiguration parent)
			: base(parent)
		{
		}

		/// <summary>
		/// Each read builds new PickListItem objects, so callers match items through
		/// PickListItem.Equals, which compares only Item, and not by reference.
		/// </summary>
		public sealed override IList<PickListItem> AvailableItems
		{
			get
			{
				List<PickListItem> result = new List<PickListItem>();

				foreach (KeyValuePair<string, T> pair in this.DisplayValues)
				{
					var pickListItem = new PickListItem(pair.Value, pair.Key);
					pickListItem.Description = this.GetDescription(pair.Value);

					if (this.IsEligible(pickListItem, pair.Value))
					{
						result.Add(pickListItem);
					}
				}

				return result;
			}
		}

		public IReadOnlyDictionary<string, T> DisplayValues
		{
			get
			{
				// Built on first read and kept for the object's lifetime, so CreateDisplayValues
				// runs at most once.
				return this._displayValues ?? (this._displayValues = this.CreateDisplayValues());
			}
		}

		protected IReadOnlyList<T> Types
		{
			get
			{
				// Recomputed on every read, in Enum.GetValues order.
				return Enum.GetValues(typeof(T)).Cast<T>().ToList();
			}
		}

		public string ConvertToDisplay(T type)
		{
			foreach (KeyValuePair<string, T> display in this.DisplayValues)
			{
				if (type.Equals(display.Value))
				{
					return display.Key;
				}
			}

			// Falls back to the enum's own ToString, which is the member name, or the number when
			// no member has that value.
			return type.ToString();
		}

		public override List<Tuple<string, string>> GetAdditionalDescriptions()
		{
			return this.AvailableItems.Where(item => !string.IsNullOrEmpty(item.Description)).Select(item => new Tuple<string, string>(item.DisplayName, item.Description)).ToList();
		}

		public PickListItem GetItem(T enumValue)
		{
			return this.AvailableItems.FirstOrDefault(item => enumValue.Equals(item.Item));
		}

		/// <summary>
		/// For a string, an empty string gives null, and plain digits such as "3" return 3 without
		/// checking that 3 is a defined member. Otherwise the string is parsed as a display name or
		/// enum name. Any other object goes through Convert.ToInt32, where a failure returns null
		/// and a null value gives 0.
		/// </summary>
		public int? GetValueAsInt(object value)
		{
			if (value is int)
			{
				return (int)value;
			}

			if (value is string)
			{
				string temp = (string)value;
			
				if (string.IsNullOrEmpty(temp))
				{
					return null;
				}
			
				int intResult;
			
				if (int.TryParse(temp, out intResult))
				{
					return intResult;
				}
				
				// A string that is neither a number nor a known name makes GetValueFromString
				// return null, and null is returned.
				object enumObject = this.GetValueFromString(temp);

				if (enumObject == null)
				{
					return null;
				}

				T enumResult = (T)enumObject;
				return Convert.ToInt32(enumResult);
			}

			try
			{
				return Convert.ToInt32(value);
			}
			catch (Exception)
			{
				return null;
			}
		}

		public string GetValueAsString(object value)
		{
			if (value is T)
			{
				T enumValue = (T)value;
				return this.ConvertToDisplay(enumValue);
			}

			if (value is int)
			{
				// Unboxing a boxed int as T only succeeds when T's underlying type is int;
				// otherwise this throws InvalidCastException.
				T enumIntValue = (T)(object)(int)value;
				return this.ConvertToDisplay(enumIntValue);
			}

			return value as string;
		}

		public object GetValueFromInt(int value)
		{
			return (T)(object)value;
		}

		/// <summary>
		/// Tries the exact display-name key, then a case-insensitive enum name, then an integer.
		/// With a display name "Fast" for member High, "Fast" returns High, "high" returns High,
		/// and unknown text returns null. Enum.TryParse already accepts numeric strings such as
		/// "5".
		/// </summary>
		public object GetValueFromString(string value)
		{
			if (this.DisplayValues.ContainsKey(value))
			{
				return this.DisplayValues[value];
			}
			
			T enumValue;
		
			if (Enum.TryParse(value, true, out enumValue))
			{
				return enumValue;
			}
		
			int intValue;
		
			if (int.TryParse(value, out intValue))
			{
				return (T)(object)intValue;
			}
		
			return null;
		}

		public void Select(T enumValue)
		{
			// GetItem returns null for a value missing from AvailableItems, which clears the
			// selection.
			this.SelectedItem = this.GetItem(enumValue);
		}

		protected virtual IReadOnlyDictionary<string, T> CreateDisplayValues()
		{
			Dictionary<string, T> displayValues = new Dictionary<string, T>();

			foreach (T type in this.Types)
			{
				string displayValue = this.GetDisplayValue(type);
				// Add throws if GetDisplayValue returns the same text for two entries of Types, or
				// returns null.
				displayValues.Add(displayValue, type);
			}

			return displayValues;
		}

		protected abstract string GetDisplayValue(T type);

		protected virtual string GetDescription(T value)
		{
			return null;
		}

		/// <summary>
		/// Returning false hides the value from AvailableItems, and therefore from GetItem, Select
		/// and the constructor's selection.
		/// </summary>
		protected virtual bool IsEligible(PickListItem value, T enumValue)
		{
			return true;
		}
	}
}
