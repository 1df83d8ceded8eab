/*
 * Decides conditions on text and yes/no fields, and gives no answer for geometry, blob and
 * attachment fields. The text evaluator builds a list of candidate texts and a list of targets,
 * and reduces each comparison to whether any pair is equal or any text contains any target,
 * negating the result for the Not forms. The yes/no evaluator converts the condition value to a
 * bool and checks it against the field's bool values.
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
	/// Text is matched without case against each value and the display text, so a select list
	/// field matches both its option ids and the option text it shows.
	/// </summary>
	public class StringTraitDataConditionEvaluator : TraitDataConditionEvaluator
	{
		public StringTraitDataConditionEvaluator(MutableStringTraitData traitData, ILogger logger) : base(traitData, logger)
		{
		}

		protected override bool? Compare(object[] values, Comparison comparison, object? compareValue)
		{
			var texts = values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)!)
				.Append(TraitData.DisplayText)
				.Where(t => !string.IsNullOrEmpty(t))
				.ToArray();
			// An array condition value gives several targets, any of which may match. A null one
			// gives a single empty target, and since every text contains the empty string,
			// Contains is then true and DoesNotContain is false.
			var targets = (compareValue as object[] ?? [compareValue])
				.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty)
				.ToArray();

			bool AnyEquals() => texts.Any(t => targets.Any(c => string.Equals(t, c, StringComparison.CurrentCultureIgnoreCase)));
			bool AnyContains() => texts.Any(t => targets.Any(c => t.Contains(c, StringComparison.CurrentCultureIgnoreCase)));

			// With several targets, NotEqual is true only when no text equals any of them: texts
			// "a" and "b" against targets "b" and "c" give false.
			return comparison switch
			{
				Comparison.Equal => AnyEquals(),
				Comparison.NotEqual => !AnyEquals(),
				Comparison.Contains => AnyContains(),
				Comparison.DoesNotContain => !AnyContains(),
				_ => null
			};
		}
	}

	public class BoolTraitDataConditionEvaluator : TraitDataConditionEvaluator
	{
		public BoolTraitDataConditionEvaluator(MutableBoolTraitData traitData, ILogger logger) : base(traitData, logger)
		{
		}

		protected override bool? Compare(object[] values, Comparison comparison, object? compareValue)
		{
			if (!TryConvert(compareValue, out var target))
			{
				Logger?.LogWarning("Condition value {Value} is not a yes/no value", compareValue);
				return null;
			}

			// Record values that are not bools are ignored, so a field holding only the text
			// "true" never matches.
			var matches = values.OfType<bool>().Any(v => v == target);
			return comparison switch
			{
				Comparison.Equal or Comparison.Contains => matches,
				Comparison.NotEqual or Comparison.DoesNotContain => !matches,
				_ => null
			};
		}

		private static bool TryConvert(object? value, out bool result)
		{
			switch (value)
			{
				case bool flag:
					result = flag;
					return true;
				case string text when bool.TryParse(text, out result):
					return true;
				// Only an exact "1" or "0" after trimming is taken; other digits such as "2" fail,
				// and the condition is then logged and left undecided.
				case string text when text.Trim() is "1" or "0":
					result = text.Trim() == "1";
					return true;
				// Any nonzero number counts as true, so both 2 and -0.5 give true; numeric types
				// not listed here, such as float, fall to the default case and fail.
				case long or int or double or decimal:
					result = Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
					return true;
				default:
					result = false;
					return false;
			}
		}
	}

	/// <summary>
	/// Map, blob and attachment fields can only be tested for being empty or not.
	/// </summary>
	public class GeoSpatialTraitDataConditionEvaluator : TraitDataConditionEvaluator
	{
		public GeoSpatialTraitDataConditionEvaluator(MutableGeospatialTraitData traitData, ILogger logger) : base(traitData, logger)
		{
		}

		/// <summary>
		/// The base decides emptiness tests and empty fields before this is reached, so any other
		/// comparison on these fields gives null.
		/// </summary>
		protected override bool? Compare(object[] values, Comparison comparison, object? compareValue) => null;
	}

	public class BlobTraitDataConditionEvaluator : TraitDataConditionEvaluator
	{
		public BlobTraitDataConditionEvaluator(MutableBlobTraitData traitData, ILogger logger) : base(traitData, logger)
		{
		}

		protected override bool? Compare(object[] values, Comparison comparison, object? compareValue) => null;
	}

	public class AttachmentTraitDataConditionEvaluator : TraitDataConditionEvaluator
	{
		public AttachmentTraitDataConditionEvaluator(MutableAttachmentTraitData traitData, ILogger logger) : base(traitData, logger)
		{
		}

		protected override bool? Compare(object[] values, Comparison comparison, object? compareValue) => null;
	}
}
