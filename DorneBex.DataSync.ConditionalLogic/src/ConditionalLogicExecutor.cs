/*
 * Evaluates one conditional-logic rule, taken from a record type trait, against a mutable record's
 * trait data, and then runs that rule's then or else actions. EvaluateCondition walks the rule's
 * filters and picks a type-specific evaluator for each matching trait data. The recursive overload
 * applies nested filters, and the combined outcome is stored in ConditionsRequirementMet.
 * OnAllConditionsMetChanged then runs style, show/hide and set-value actions, persisting changes
 * through the optional storage; without storage, edits stay on the in-memory record only. Clearing
 * a style calls back into the sibling executors returned by the conditions delegate and reads
 * their ConditionsRequirementMet, so those siblings need to have been evaluated first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.DataSync.ConditionalLogic.TraitDataConditionEvaluators;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Logic;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.DataSync.Template;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync.ConditionalLogic
{
	public class ConditionalLogicExecutor
	{
		/// <summary>
		/// The trait whose metadata carries the rule; its name is used in log messages.
		/// </summary>
		private readonly RecordTypeTrait _conditionalRecordTypeTrait;
		/// <summary>
		/// The record being evaluated and modified; every action reads and writes its Data and
		/// Style directly.
		/// </summary>
		private readonly MutableRecord _record;
		/// <summary>
		/// May be null, in which case nothing is saved, missing target traits are not created, and
		/// restored attachments or links are treated as invalid.
		/// </summary>
		private readonly IDataStorage _storage;
		/// <summary>
		/// Returns the executors for all rules on the form, including this one; it is invoked again
		/// each time a style is cleared, so it reflects the current list.
		/// </summary>
		private readonly Func<List<ConditionalLogicExecutor>> _conditions;
		private readonly ILogger _logger;

		/// <summary>
		/// Throws ArgumentNullException when the trait's metadata or its ConditionalLogic is null;
		/// conditionalRecordTypeTrait itself must not be null.
		/// </summary>
		public ConditionalLogicExecutor(Func<List<ConditionalLogicExecutor>> conditions, RecordTypeTrait conditionalRecordTypeTrait, MutableRecord record, ILogger logger, IDataStorage storage = null)
		{
			_conditions = conditions;
			_conditionalRecordTypeTrait = conditionalRecordTypeTrait;
			_record = record;
			FormConditionMetaData = _conditionalRecordTypeTrait.MetaData?.ConditionalLogic ?? throw new ArgumentNullException(nameof(FormConditionMetaData), "Record type trait must represent conditional logic");
			_storage = storage;
			_logger = logger;
		}

		public ConditionalActionMetaData FormConditionMetaData { get; }

		/// <summary>
		/// Stays false until EvaluateCondition runs, and is read by sibling executors when they
		/// clear a style.
		/// </summary>
		public bool ConditionsRequirementMet { get; private set; }

		/// <summary>
		/// Returns null for any trait data type not listed, such as link data; the caller logs this
		/// and counts the filter as an unknown outcome.
		/// </summary>
		private TraitDataConditionEvaluator GetEvaluator(IMutableTraitData traitData)
		{
			return traitData switch
			{
				MutableBoolTraitData boolTraitData => new BoolTraitDataConditionEvaluator(boolTraitData, _logger),
				MutableStringTraitData stringTraitData => new StringTraitDataConditionEvaluator(stringTraitData, _logger),
				MutableNumberTraitData numberTraitData => new NumberTraitDataConditionEvaluator(numberTraitData, _logger),
				MutableDecimalTraitData decimalTraitData => new DecimalTraitDataConditionEvaluator(decimalTraitData, _logger),
				MutableDateTimeTraitData dateTimeTraitData => new DateTimeTraitDataConditionEvaluator(dateTimeTraitData, _logger),
				MutableGeospatialTraitData geospatialTraitData => new GeoSpatialTraitDataConditionEvaluator(geospatialTraitData, _logger),
				MutableBlobTraitData blobTraitData => new BlobTraitDataConditionEvaluator(blobTraitData, _logger),
				MutableAttachmentTraitData attachmentTraitData => new AttachmentTraitDataConditionEvaluator(attachmentTraitData, _logger),
				_ => null
			};
		}

		/// <summary>
		/// A rule with no filters is always met.
		/// </summary>
		public void EvaluateCondition()
		{
			if (FormConditionMetaData.ConditionFilters == null)
			{
				ConditionsRequirementMet = true;

				return;
			}

			var allConditionsMet = false;
			// Holds one entry per filter whose trait exists on the record; null means the
			// evaluator could not decide. Filters whose trait is absent add nothing.
			var conditionsMet = new List<bool?>();

			var recordTraitData = _record.Data;
			foreach (var filter in FormConditionMetaData.ConditionFilters)
			{
				try
				{
					// Only the first entry with the filter's TraitId is evaluated, even if several
					// share it.
					var matchingTraitEntry = recordTraitData.FirstOrDefault(x => x.Key.TraitId == filter.TraitId);
					if (matchingTraitEntry.Key != null)
					{
						var traitData = recordTraitData[matchingTraitEntry.Key];

						var evaluator = GetEvaluator(traitData);
						bool? conditionMet = null;

						if (evaluator != null)
						{
							conditionMet = EvaluateCondition(evaluator, filter);
						}
						else
						{
							_logger.LogWarning("Failed to find condition evaluator for {0}", traitData.GetType());
						}

						conditionsMet.Add(conditionMet);
					}
				}
				catch (Exception ex)
				{
					// The exception is logged and rethrown, so ConditionsRequirementMet keeps its
					// previous value.
					_logger.LogWarning("Failed to evaluate {0}", filter.DisplayName);
					_logger.LogError(ex, "Failed to evaluate conditional logic");
					throw;
				}

				// Despite its name, allConditionsMet selects "any" mode when true. With one filter
				// it comes from that filter's ChainLogic; with several, each filter except the
				// last overwrites it, so the last of those decides. For filters [A(Or), B(And)], A
				// sets Or mode and B is skipped.
				if (!(FormConditionMetaData.ConditionFilters?.Length > 1) ||
					FormConditionMetaData.ConditionFilters[FormConditionMetaData.ConditionFilters.Length - 1] != filter)
				{
					allConditionsMet = filter.ChainLogic == LogicOperator.Or;
				}
			}

			// In Or mode one true outcome is enough; otherwise at least one outcome is needed and
			// all must be true, with null counting as false. Outcomes [true, null] give true in Or
			// mode and false in And mode; an empty list gives false either way.
			ConditionsRequirementMet = allConditionsMet
				? conditionsMet.Any(p => p.GetValueOrDefault())
				: conditionsMet.Any() && conditionsMet.All(p => p.GetValueOrDefault());
		}

		/// <summary>
		/// Runs a single action; unknown action types throw.
		/// </summary>
		private async Task ExecuteAction(ConditionalAction action)
		{
			switch (action.Type)
			{
				case ConditionalActionType.SetStyle:
				case ConditionalActionType.ClearStyle:
					await ExecuteStyleAction(action);
					break;

				// These action types are accepted but only logged.
				case ConditionalActionType.MakeRequired:
				case ConditionalActionType.MakeUnrequired:
					_logger.LogDebug($"Action: {action.Type} skipped.");
					break;

				case ConditionalActionType.Show:
					await ExecuteShowHideAction(action.TargetTraitId, true).ConfigureAwait(false);
					break;

				case ConditionalActionType.Hide:
					await ExecuteShowHideAction(action.TargetTraitId, false).ConfigureAwait(false);
					break;

				case ConditionalActionType.SetValue:
					await ExecuteSetValueAction(action.TargetTraitId, action.Data).ConfigureAwait(false);
					break;

				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Hiding marks every matching trait data as deleted when it holds values. Showing
		/// undeletes it only if its kept values still pass PreviouslyHiddenValuesAreStillValid.
		/// Each change is saved separately.
		/// </summary>
		private async Task ExecuteShowHideAction(string targetTraitId, bool showField)
		{
			var targetTraitDatas = _record.Data.Where(x => x.Key.TraitId == targetTraitId).Select(x => x.Value).ToList();

			_logger.LogDebug("Executing " + (showField ? "Show" : "Hide") + " action: " +
			                 _conditionalRecordTypeTrait.GetTraitName());

			if (targetTraitDatas?.Count > 0)
			{
				foreach (var target in targetTraitDatas)
				{
					if (showField)
					{
						var previousValues = target.GetValues();
						// Only data that was hidden and still keeps its values can be restored;
						// data that was never hidden is left alone.
						if (previousValues != null && target.Deleted)
						{
							var ableToRecoverTarget = await PreviouslyHiddenValuesAreStillValid(target, previousValues);
							if (ableToRecoverTarget)
							{
								target.Deleted = false;
								await UpdateTraitData(target);
							}
						}
					}
					else
					{
						var previousValues = target.Values;
						if (previousValues != null && previousValues.Length > 0)
						{
							target.Deleted = true;
							await UpdateTraitData(target);

							// When hiding a map field, we need to manually save the record in order to remove
							// the map metadata from the record.
							if (target is MutableGeospatialTraitData && _storage != null)
							{
								await _storage.Update(_record).ConfigureAwait(false);
							}
						}
					}
				}
			}
			else
			{
				_logger.LogWarning($"Failed to find/create trait data for target trait: {targetTraitId} and record: {_record.Id}.");
			}
		}

		/// <summary>
		/// Sets data on every trait data with the target TraitId. When none exists and storage is
		/// present, an empty trait data of the trait's DataType is created, added to the record,
		/// and the record is saved before the value is written.
		/// </summary>
		private async Task ExecuteSetValueAction(string targetTraitId, object data)
		{
			var targetTraitDatas = _record.Data.Where(x => x.Key.TraitId == targetTraitId).Select(x => x.Value).ToList();

			_logger.LogDebug(
				"Executing conditional action: " + _conditionalRecordTypeTrait.GetTraitName());

			if (!targetTraitDatas.Any())
			{
				if (_storage == null)
				{
					// Without storage the record type traits cannot be looked up, so the action
					// quietly does nothing.
					return;
				}

				_logger.LogDebug("Target trait: " + targetTraitId +
				                " wasn't found on the record trait data so adding it now.");
				var recordTypeTraits = await _storage.GetRecordTypeTraits(_record.RecordType).ConfigureAwait(false);
				// If the record type has no trait with this id, nothing is created and the warning
				// below is logged.
				var targetRecordType = recordTypeTraits.FirstOrDefault(x => x.TraitId == targetTraitId);
				var targetTrait = targetRecordType?.Trait;
				if (targetRecordType != null && targetTrait != null)
				{
					IMutableTraitData targetTraitData = null;
					switch (targetTrait.DataType)
					{
						case DataType.String:
							targetTraitData = new MutableStringTraitData(targetTrait, null);
							break;
						case DataType.Number:
							targetTraitData = new MutableNumberTraitData(targetTrait, null);
							break;
						case DataType.Decimal:
							targetTraitData = new MutableDecimalTraitData(targetTrait, null);
							break;
						case DataType.Bool:
							targetTraitData = new MutableBoolTraitData(targetTrait, null, false);
							break;
						case DataType.DateTime:
							targetTraitData = new MutableDateTimeTraitData(targetTrait, null);
							break;
						case DataType.GeoSpatial:
							targetTraitData = new MutableGeospatialTraitData(targetTrait, null);
							break;
						case DataType.Attachment:
							targetTraitData = new MutableAttachmentTraitData(targetTrait, null);
							break;
						case DataType.Link:
							targetTraitData = new MutableLinkTraitData(targetTrait);
							break;
						default:
							// Data types without a case here, such as blob, throw out of the
							// action.
							throw new NotSupportedException($"Cant set values for target conditions of type: {targetTrait.DataType}");
					}

					_record.Add(targetRecordType, targetTraitData);

					targetTraitDatas.Add(targetTraitData);

					await _storage.Update(_record).ConfigureAwait(false);
				}
			}

			if (targetTraitDatas?.Count > 0)
			{
				foreach (var target in targetTraitDatas)
				{
					await SetValue(target, data);
				}
			}
			else
			{
				_logger.LogWarning(
					"Failed to find/create trait data for target trait: {0} and record: {1}.", targetTraitId, _record.Id);
			}
		}

		/// <summary>
		/// ClearStyle resets the style and then lets other rules reapply theirs. SetStyle writes
		/// the style carried by the action.
		/// </summary>
		private async Task ExecuteStyleAction(ConditionalAction action)
		{
			// Clear the current style so that any style will be saved
			// when no conditions are met.
			var recordOriginalStyle = _record.Style;
			if (action.Type == ConditionalActionType.ClearStyle)
			{
				var originalStyle = _record.Style;

				_record.Style = null;

				// Each sibling's SetStyle branch is replayed according to its current
				// ConditionsRequirementMet, so a style from another rule that still applies
				// replaces the null. The replay runs every action in that branch, not only the
				// style ones.
				if (_conditions.Invoke()?.Count > 0)
				{
					foreach (var condition in _conditions.Invoke())
					{
						if (condition == this)
						{
							continue;
						}

						if (condition.FormConditionMetaData?.ThenActions?.Length > 0 && condition.FormConditionMetaData.ThenActions.Any(a => a.Type == ConditionalActionType.SetStyle) &&
						    condition.ConditionsRequirementMet)
						{
							await condition.OnAllConditionsMetChanged(true);
						}

						if (condition.FormConditionMetaData?.ElseActions?.Length > 0 && condition.FormConditionMetaData.ElseActions.Any(a => a.Type == ConditionalActionType.SetStyle) &&
						    !condition.ConditionsRequirementMet)
						{
							await condition.OnAllConditionsMetChanged(false);
						}
					}
				}

				// Saves only when a style was present and no sibling set a new one; a sibling's
				// SetStyle already saves its own change.
				if (originalStyle != null && _record.Style == null && _storage != null)
				{
					await _storage.Update(_record).ConfigureAwait(false);
				}
			}
			else
			{
				StyleMetaData styleMetaData;

				// The style arrives either as a typed object or as a JSON object deserialized from
				// stored metadata; any other shape aborts the action without changing the style.
				if (action.Data is StyleMetaData metaData)
				{
					styleMetaData = metaData;
				}
				else if (action.Data is JObject jObject)
				{
					styleMetaData = jObject.ToObject<StyleMetaData>();
				}
				else
				{
					_logger.LogWarning("Unable to extract style from {0}", action.Data);
					_logger.LogError("Failed to extract style from conditional action meta data");

					return;
				}

				_logger.LogInformation("Setting conditional record style");

				_record.Style = styleMetaData;

				// Compared with !=, so a freshly deserialized style usually differs from the
				// current one and triggers a save.
				if (recordOriginalStyle != styleMetaData && _storage != null)
				{
					await _storage.Update(_record).ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// Decides whether values kept on hidden trait data may be shown again. Attachments must
		/// each convert to an AttachmentInfo still present in storage. Links must each be a string
		/// id of a record that can still be looked up. All other types always pass, and an empty
		/// array passes for every type.
		/// </summary>
		private async Task<bool> PreviouslyHiddenValuesAreStillValid(IMutableTraitData traitData, object[] preExistingValues)
		{
			switch (traitData)
			{
				case MutableAttachmentTraitData _:
				{
					if (_storage == null)
					{
						_logger.LogWarning("No storage to validate attachment values");

						return false;
					}

					foreach (var preExistingValue in preExistingValues)
					{
						// The preExistingValues will either be a serialized attachment info if we are restored
						// from a previous model object, or an actual AttachmentInfo if the current app session
						// deleted the trait data.
						var attachmentInfo = preExistingValue is JObject info ? info.ToObject<AttachmentInfo>() : preExistingValue as AttachmentInfo;

						if (attachmentInfo == null)
						{
							_logger.LogWarning("Failed to validate if attachment exists");

							return false;
						}

						var attachmentExistsInDatabase = await _storage.HasAttachment(attachmentInfo.Id);
						if (!attachmentExistsInDatabase)
						{
							_logger.LogWarning("Tried to bring back attachment " + attachmentInfo.Name + " that no longer exists in the database");

							return false;
						}
					}

					return true;
				}

				case MutableLinkTraitData _:
				{
					if (_storage == null)
					{
						return false;
					}

					foreach (var preExistingValue in preExistingValues)
					{
						if (preExistingValue is not string targetRecordId)
						{
							return false;
						}

						var targetRecord = await _storage.LookupAsync<Record>(targetRecordId);
						if (targetRecord == null)
						{
							_logger.LogWarning("Tried to bring back link value to record with id " + targetRecordId +
							                   " but it no longer exists in the database");

							return false;
						}
					}

					break;
				}

				default:
					// Every other trait will be reassigned the original values that were pre-existing.
					break;
			}

			return true;
		}

		/// <summary>
		/// Converts the action data to the trait's type with Convert and writes it along with its
		/// display text. Conversion or storage failures are caught, logged and shown as an error
		/// toast rather than rethrown, so later actions still run.
		/// </summary>
		private async Task SetValue(IMutableTraitData traitData, object setValue)
		{
			try
			{
				switch (traitData)
				{
					case MutableBoolTraitData boolTraitData:
					{
						// Only a change is written, so repeating the same value causes no save.
						var boolValue = Convert.ToBoolean(setValue);
						if (boolTraitData.Value != boolValue)
						{
							boolTraitData.Value = boolValue;
							boolTraitData.DisplayText = boolValue.ToString();

							await UpdateTraitData(boolTraitData);
						}

						break;
					}

					case MutableDateTimeTraitData dateTimeTraitData:
					{
						// DateAndTime values display in local time in the short general format;
						// every other type displays only the date, in the offset's own time zone.
						Func<DateTimeOffset, DateTimeValueTypes?, string> toStringFunc = (dateTime, dateTimeValueType) =>
						{
							if (dateTimeValueType == DateTimeValueTypes.DateAndTime)
							{
								return dateTime.LocalDateTime.ToString("g");
							}

							return dateTime.ToString("MM/dd/yy");
						};

						if (setValue is DateTimeOffset offset)
						{
							dateTimeTraitData.Value = offset;
						}
						else
						{
							var dateTimeValue = Convert.ToDateTime(setValue);
							// The DateTime-to-DateTimeOffset cast uses the value's Kind, so a
							// parsed unspecified time gets the local offset. Dates are always
							// written, even when unchanged.
							dateTimeTraitData.Value = (DateTimeOffset)dateTimeValue;
						}

						dateTimeTraitData.DisplayText = toStringFunc(dateTimeTraitData.Value, dateTimeTraitData.DateType);

						await UpdateTraitData(dateTimeTraitData);

						break;
					}

					case MutableDecimalTraitData decimalTraitData:
					{
						var decimalValue = Convert.ToDouble(setValue);
						// float.Epsilon is the smallest positive float, so practically any
						// difference counts as a change; setting 2.5 over 2.5 writes nothing.
						if (Math.Abs(decimalTraitData.Value - decimalValue) > float.Epsilon)
						{
							decimalTraitData.Value = decimalValue;

							decimalTraitData.DisplayText = decimalValue.ToString(CultureInfo.CurrentCulture);

							await UpdateTraitData(decimalTraitData);
						}

						break;
					}

					case MutableNumberTraitData numberTraitData:
					{
						// Convert.ToInt64 rounds fractional numbers to the nearest even value, so
						// 2.5 becomes 2, while a string such as "2.5" throws and is reported by
						// the catch below.
						var longValue = Convert.ToInt64(setValue);
						if (numberTraitData.Value != longValue)
						{
							numberTraitData.Value = longValue;
							numberTraitData.DisplayText = longValue.ToString();

							await UpdateTraitData(numberTraitData);
						}

						break;
					}

					case MutableStringTraitData stringTraitData:
					{
						var stringValue = Convert.ToString(setValue);
						if (stringTraitData.Value != stringValue)
						{
							// Select list fields store the option's own text, matched without
							// case, rather than the raw value; no match clears the field. Without
							// storage there are no options to match, so the raw value is kept.
							if (stringTraitData.StringType == StringValueTypes.SelectList && _storage != null)
							{
								var selectListItem = await GetMatchingSelectListItem(traitData.Trait, stringValue);
								if (selectListItem != null)
								{
									stringTraitData.Values = new[] { selectListItem.Text };
									stringTraitData.DisplayText = selectListItem.Text;
								}
								else
								{
									_logger.LogWarning("Failed to find matching select list option for text: {0}", stringValue);

									stringTraitData.Values = null;
									stringTraitData.DisplayText = null;
								}
							}
							else
							{
								stringTraitData.Value = stringValue;
								stringTraitData.DisplayText = stringValue;
							}

							await UpdateTraitData(stringTraitData);
						}

						break;
					}

					default:
						_logger.LogError("Nothing handled the set value action for " + _conditionalRecordTypeTrait.GetTraitName());
						_logger.LogWarning("Failed to set conditional value {0} on {1} ({2})", setValue,
							traitData.Trait.Name, GetType().Name);

						break;
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to set conditional value");

				await ToastNotification.ShowError("The 'set value' conditional logic failed for " + traitData.Trait.Name, "Form Condition Failed");
			}
		}

		/// <summary>
		/// Saves an immutable snapshot of one trait data; without storage the change stays on the
		/// mutable record only.
		/// </summary>
		private async Task UpdateTraitData<T>(T traitData) where T : IMutableTraitData
		{
			if (_storage != null)
			{
				await _storage.Update(traitData.ToImmutableObject());
			}
		}

		/// <summary>
		/// Runs the then actions when conditionsMet is true and the else actions otherwise. Actions
		/// are awaited one after another in array order, so each later action sees the effects of
		/// the earlier ones.
		/// </summary>
		public async Task OnAllConditionsMetChanged(bool conditionsMet)
		{
			ConditionalAction[] actionsToExecute;

			if (conditionsMet)
			{
				actionsToExecute = FormConditionMetaData.ThenActions;
				if (actionsToExecute == null)
				{
					_logger.LogWarning("No 'then' conditional actions found to execute on {0}", _conditionalRecordTypeTrait.GetTraitName());

					return;
				}
			}
			else
			{
				actionsToExecute = FormConditionMetaData.ElseActions;
				if (actionsToExecute == null)
				{
					_logger.LogInformation("No 'else' conditional actions found to execute on " + _conditionalRecordTypeTrait.GetTraitName());

					return;
				}
			}

			foreach (var action in actionsToExecute)
			{
				await ExecuteAction(action);
			}
		}

		/// <summary>
		/// Virtual so a subclass can replace the evaluation. Nested filters are checked with the
		/// same evaluator, meaning against the outer filter's trait data rather than their own
		/// TraitId. A null outcome from the outer filter is returned at once.
		/// </summary>
		public virtual bool? EvaluateCondition(TraitDataConditionEvaluator conditionEvaluator, TraitFilter filter)
		{
			var filterMatches = conditionEvaluator.InternalEvaluateCondition(filter);
			if (filterMatches == null)
			{
				return null;
			}

			if (filter.NestedFilters == null)
			{
				return filterMatches;
			}

			// These short-circuits apply only when NestedLogic is set; with it unset, every nested
			// filter is walked using ChainLogic.
			if (filter.NestedLogic == LogicOperator.And && filterMatches == false)
			{
				return false;
			}

			if (filter.NestedLogic == LogicOperator.Or && filterMatches == true)
			{
				return true;
			}

			foreach (var nestedFilter in filter.NestedFilters)
			{
				var nestedFilterMatches = EvaluateCondition(conditionEvaluator, nestedFilter);

				// A nested filter can only force the result: under Or any true returns true, and
				// under And any false returns false. Null nested outcomes are ignored. For Or with
				// outer false and nested [false, true] the result is true; for And with outer true
				// and nested [true, null] it stays true.
				switch (filter.NestedLogic ?? filter.ChainLogic)
				{
					case LogicOperator.Or:
						if (nestedFilterMatches == true)
						{
							return true;
						}

						break;
					case LogicOperator.And:
						if (nestedFilterMatches == false)
						{
							return false;
						}

						break;
					default:
						// Thrown when neither operator is set to Or or And, including when both
						// are null.
						throw new ArgumentOutOfRangeException();
				}
			}

			// No nested filter forced a result, so the outer filter's own outcome stands.
			return filterMatches;
		}

		/// <summary>
		/// Requires non-null storage. The query narrows to this trait's selectable values whose
		/// metadata contains the text, and the first option whose Text equals it ignoring case
		/// under the current culture is returned; "yes" matches an option "Yes". Returns null when
		/// none match.
		/// </summary>
		private async Task<SelectListItem> GetMatchingSelectListItem(Trait trait, string rawOptionText)
		{
			var selectListSettings = await _storage.GetTemplateData(new TemplateDataQuery
			{
				TraitId = trait.Id,
				Type = TemplateDataType.SelectableValue,
				MetaDataContains = rawOptionText
			});

			foreach (var templateData in selectListSettings)
			{
				var selectListSetting = templateData.ToSelectListData();

				if (selectListSetting.Value.Text.Equals(rawOptionText, StringComparison.CurrentCultureIgnoreCase))
				{
					return selectListSetting.Value;
				}
			}

			return null;
		}
	}
}
