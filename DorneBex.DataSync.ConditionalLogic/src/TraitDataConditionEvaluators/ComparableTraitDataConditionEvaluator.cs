/*
 * Compares a field's values with a condition value after turning both into one ordered type
 * through the subclass's TryConvert, then applies the comparison. The number and decimal
 * evaluators share the double conversion in TryConvertToDouble, and the date evaluator converts to
 * DateTimeOffset. A condition value that cannot be used gives null and logs a warning.
 */
using System;
using System.Globalization;
using System.Linq;
using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Model.Query;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync.ConditionalLogic.TraitDataConditionEvaluators
{
	/// <summary>
	/// Ordered values (numbers, dates): a field with several values matches when any value does,
	/// except NotEqual and DoesNotContain, which need every value to differ.
	/// </summary>
	public abstract class ComparableTraitDataConditionEvaluator<T> : TraitDataConditionEvaluator where T : IComparable<T>
	{
		protected ComparableTraitDataConditionEvaluator(IMutableTraitData traitData, ILogger logger) : base(traitData, logger)
		{
		}

		protected abstract bool TryConvert(object? value, out T result);

		protected override bool? Compare(object[] values, Comparison comparison, object? compareValue)
		{
			// Record values that do not convert are dropped rather than failing the test: "3" and
			// "x" leave just 3. If none convert, every Any comparison below is false and NotEqual
			// is true.
			var recordValues = values.Select(v => TryConvert(v, out var converted) ? (Ok: true, Value: converted) : (Ok: false, Value: default!))
				.Where(v => v.Ok)
				.Select(v => v.Value)
				.ToArray();

			if (comparison == Comparison.Between)
			{
				// A range must be a two-element array whose ends both convert; Unwrap in the base
				// turns a JSON array into such an object array.
				if (compareValue is not object[] { Length: 2 } range || !TryConvert(range[0], out var low) || !TryConvert(range[1], out var high))
				{
					Logger?.LogWarning("A 'between' condition needs two values, found {Value}", compareValue);
					return null;
				}

				// Both ends are inclusive, so range [1, 5] matches a value of 5, while a range
				// given high end first, such as [5, 1], matches nothing.
				return recordValues.Any(v => v.CompareTo(low) >= 0 && v.CompareTo(high) <= 0);
			}

			if (!TryConvert(compareValue, out var target))
			{
				Logger?.LogWarning("Condition value {Value} does not fit {Trait}", compareValue, TraitData.Trait?.Name);
				return null;
			}

			return comparison switch
			{
				Comparison.Equal or Comparison.Contains => recordValues.Any(v => v.CompareTo(target) == 0),
				Comparison.NotEqual or Comparison.DoesNotContain => recordValues.All(v => v.CompareTo(target) != 0),
				Comparison.GreaterThan => recordValues.Any(v => v.CompareTo(target) > 0),
				Comparison.GreaterThanOrEqual => recordValues.Any(v => v.CompareTo(target) >= 0),
				Comparison.LessThan => recordValues.Any(v => v.CompareTo(target) < 0),
				Comparison.LessThanOrEqual => recordValues.Any(v => v.CompareTo(target) <= 0),
				_ => null
			};
		}

		protected static bool TryConvertToDouble(object? value, out double result)
		{
			switch (value)
			{
				case null:
					result = 0;
					return false;
				case string text:
					// The invariant parse runs first, so "2.5" reads the same in every culture;
					// the current culture is a fallback, so "2,5" can still read as 2.5 where the
					// comma is the decimal separator.
					return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ||
					       double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
				// Booleans are IConvertible and would otherwise turn into 1 or 0; this case stops
				// them from counting as numbers.
				case bool:
					result = 0;
					return false;
				case IConvertible convertible:
					try
					{
						result = convertible.ToDouble(CultureInfo.InvariantCulture);
						return true;
					}
					catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
					{
						result = 0;
						return false;
					}
				default:
					result = 0;
					return false;
			}
		}
	}

	/// <summary>
	/// Whole numbers are compared as doubles, so a condition value of 2.5 orders correctly.
	/// </summary>
	public class NumberTraitDataConditionEvaluator : ComparableTraitDataConditionEvaluator<double>
	{
		public NumberTraitDataConditionEvaluator(MutableNumberTraitData traitData, ILogger logger) : base(traitData, logger)
		{
		}

		protected override bool TryConvert(object? value, out double result) => TryConvertToDouble(value, out result);
	}

	public class DecimalTraitDataConditionEvaluator : ComparableTraitDataConditionEvaluator<double>
	{
		public DecimalTraitDataConditionEvaluator(MutableDecimalTraitData traitData, ILogger logger) : base(traitData, logger)
		{
		}

		protected override bool TryConvert(object? value, out double result) => TryConvertToDouble(value, out result);
	}

	public class DateTimeTraitDataConditionEvaluator : ComparableTraitDataConditionEvaluator<DateTimeOffset>
	{
		public DateTimeTraitDataConditionEvaluator(MutableDateTimeTraitData traitData, ILogger logger) : base(traitData, logger)
		{
		}

		protected override bool TryConvert(object? value, out DateTimeOffset result)
		{
			switch (value)
			{
				case DateTimeOffset offset:
					result = offset;
					return true;
				case DateTime dateTime:
					// The DateTime's Kind sets the offset: Utc gives a zero offset, while Local
					// and Unspecified take the local offset.
					result = new DateTimeOffset(dateTime);
					return true;
				case string text:
					// Text without an offset is taken as local time, the same way a DateTime of
					// Unspecified kind is converted above.
					return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out result) ||
					       DateTimeOffset.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out result);
				default:
					result = default;
					return false;
			}
		}
	}
}
