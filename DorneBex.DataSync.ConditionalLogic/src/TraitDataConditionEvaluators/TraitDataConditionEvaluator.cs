using System;
using System.Linq;
using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Model.Query;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync.ConditionalLogic.TraitDataConditionEvaluators
{
	/// <summary>
	/// Decides one condition filter against one field of the record. A deleted field counts as
	/// empty. Null means the comparison cannot be decided for this kind of data (or the filter value
	/// does not fit it); the executor treats that as not met.
	/// </summary>
	public abstract class TraitDataConditionEvaluator
	{
		protected TraitDataConditionEvaluator(IMutableTraitData traitData, ILogger logger)
		{
			TraitData = traitData ?? throw new ArgumentNullException(nameof(traitData));
			Logger = logger;
		}

		protected IMutableTraitData TraitData { get; }

		protected ILogger Logger { get; }

		public bool? InternalEvaluateCondition(TraitFilter filter)
		{
			var values = TraitData.Deleted
				? Array.Empty<object>()
				: (TraitData.Values ?? Array.Empty<object>()).Where(v => v is not null && !(v is string s && s.Length == 0)).ToArray();
			var compareValue = Unwrap(filter.Value);

			// Emptiness decides these for every kind of data, as a record query does: an empty field
			// contains only a null value and equals nothing.
			switch (filter.Comparison)
			{
				case Comparison.IsNullOrEmpty:
					return values.Length == 0;
				case Comparison.IsNotNullOrEmpty:
					return values.Length > 0;
			}

			if (values.Length == 0)
			{
				return filter.Comparison switch
				{
					Comparison.Contains => compareValue == null,
					Comparison.DoesNotContain => compareValue != null,
					Comparison.NotEqual => true,
					_ => false
				};
			}

			var result = Compare(values, filter.Comparison, compareValue);
			if (result == null)
			{
				Logger?.LogDebug("Condition {Comparison} {Value} cannot be decided for {Trait}", filter.Comparison, compareValue, TraitData.Trait?.Name);
			}

			return result;
		}

		/// <summary>
		/// Compares the field's non-empty values with the filter value.
		/// </summary>
		protected abstract bool? Compare(object[] values, Comparison comparison, object? compareValue);

		/// <summary>
		/// Filter values read from template JSON arrive as tokens; arrays (a Between range) become
		/// object arrays.
		/// </summary>
		protected static object? Unwrap(object? value) => value switch
		{
			JValue token => token.Value,
			JArray array => array.Select(t => Unwrap(t)).ToArray(),
			object[] array => array.Select(Unwrap).ToArray(),
			_ => value
		};
	}
}
