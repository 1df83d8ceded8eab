/*
 * Drives ConditionalLogicExecutor against one in-memory Inspection record holding Status, Depth
 * and Reason trait data. Each test builds a Logic trait whose metadata holds condition filters and
 * Then/Else actions, wraps it in an executor, evaluates the condition and applies the outcome. It
 * then checks the target trait data. Show and Hide toggle the Reason data's Deleted flag, and
 * SetValue writes both the value and its display text.
 */
using DorneBex.DataSync.ConditionalLogic;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Logic;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitValueTypes;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorneBex.DataSync.IO.Tests;

public class ConditionalLogicTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so the constructor rebuilds the record and its
    /// trait data every time.
    /// </summary>
    private readonly RecordType _inspection = new("Inspection", 4, "#e53935");
    private readonly Trait _status = new("Status", DataType.String);
    private readonly Trait _depth = new("Depth", DataType.Number);
    private readonly Trait _reason = new("Reason", DataType.String);
    private readonly MutableStringTraitData _statusData;
    private readonly MutableNumberTraitData _depthData;
    private readonly MutableStringTraitData _reasonData;
    private readonly MutableRecord _record;

    public ConditionalLogicTests()
    {
        _statusData = new MutableStringTraitData(_status, "Closed", "Closed");
        _depthData = new MutableNumberTraitData(_depth, "3", 3);
        _reasonData = new MutableStringTraitData(_reason, "Leak", "Leak");
        // The record starts with Status "Closed", Depth 3 and Reason "Leak", keyed by record type
        // and trait.
        _record = new MutableRecord("Pump", _inspection, new Dictionary<RecordTypeTrait, IMutableTraitData>
        {
            [new RecordTypeTrait(_inspection, _status)] = _statusData,
            [new RecordTypeTrait(_inspection, _depth)] = _depthData,
            [new RecordTypeTrait(_inspection, _reason)] = _reasonData,
        });
    }

    /// <summary>
    /// The lambda returns the list that the executor is added to afterwards, so the list is
    /// complete whenever the executor reads it. Then shows Reason and Else hides it.
    /// </summary>
    private ConditionalLogicExecutor Executor(params TraitFilter[] filters)
    {
        var condition = new RecordTypeTrait(_inspection, new Trait("Show reason", DataType.Logic))
        {
            MetaData = new RecordTypeTraitMetaData
            {
                ConditionalLogic = new ConditionalActionMetaData
                {
                    ConditionFilters = filters,
                    ThenActions = [new ConditionalAction { Type = ConditionalActionType.Show, TargetTraitId = _reason.Id }],
                    ElseActions = [new ConditionalAction { Type = ConditionalActionType.Hide, TargetTraitId = _reason.Id }],
                }
            }
        };
        List<ConditionalLogicExecutor> executors = [];
        executors.Add(new ConditionalLogicExecutor(() => executors, condition, _record, NullLogger.Instance));
        return executors[0];
    }

    /// <summary>
    /// As a form field sets it: the value and the text shown for it.
    /// </summary>
    private void SetStatus(string status)
    {
        _statusData.Value = status;
        _statusData.DisplayText = status;
    }

    /// <summary>
    /// EvaluateCondition only sets ConditionsRequirementMet; passing that result to
    /// OnAllConditionsMetChanged is what applies the Then or Else actions.
    /// </summary>
    private static async Task Run(ConditionalLogicExecutor executor)
    {
        executor.EvaluateCondition();
        await executor.OnAllConditionsMetChanged(executor.ConditionsRequirementMet);
    }

    [Fact]
    public async Task A_field_is_hidden_and_shown_again_with_its_value_as_the_trait_value_changes()
    {
        // The filter value is lower case while the status reads "Closed". The first run leaving
        // Reason visible therefore shows that the equality comparison ignores case.
        var executor = Executor(new TraitFilter(_status.Id, "closed") { Comparison = Comparison.Equal });

        await Run(executor);
        Assert.False(_reasonData.Deleted);

        SetStatus("Open");
        await Run(executor);
        Assert.False(executor.ConditionsRequirementMet);
        Assert.True(_reasonData.Deleted);

        SetStatus("Closed");
        await Run(executor);
        Assert.False(_reasonData.Deleted);
        // Hiding only marked the data Deleted, so once it is shown again its original value "Leak"
        // is still there.
        Assert.Equal("Leak", _reasonData.Value);
    }

    [Fact]
    public void Chained_filters_pass_under_or_when_one_matches_and_under_and_only_when_all_do()
    {
        // The chain logic on the first filter joins it to the next one. Depth is 3, so Deeper(2)
        // holds, while Status is "Closed", so the "Open" filter fails: Or gives true, And gives
        // false, and And with a "Closed" filter gives true.
        TraitFilter Deeper(int depth, LogicOperator chain) => new(_depth.Id, depth) { Comparison = Comparison.GreaterThan, ChainLogic = chain };
        var open = new TraitFilter(_status.Id, "Open") { Comparison = Comparison.Equal };

        var either = Executor(Deeper(2, LogicOperator.Or), open);
        either.EvaluateCondition();
        Assert.True(either.ConditionsRequirementMet);

        var both = Executor(Deeper(2, LogicOperator.And), open);
        both.EvaluateCondition();
        Assert.False(both.ConditionsRequirementMet);

        var deepAndClosed = Executor(Deeper(2, LogicOperator.And), new TraitFilter(_status.Id, "Closed") { Comparison = Comparison.Equal });
        deepAndClosed.EvaluateCondition();
        Assert.True(deepAndClosed.ConditionsRequirementMet);
    }

    [Fact]
    public async Task Set_value_on_a_select_list_field_without_storage_keeps_the_value()
    {
        // The trait is a select list with no choices set up for it; SetValue must still write
        // "Pump".
        var kind = new Trait("Kind", DataType.String) { ValueType = (int)StringValueTypes.SelectList };
        var kindData = new MutableStringTraitData(kind, "Valve", "Valve");
        _record.Add(new RecordTypeTrait(_inspection, kind), kindData);
        // No condition filters are given, and the assertions below show that the Then action still
        // runs.
        var condition = new RecordTypeTrait(_inspection, new Trait("Set kind", DataType.Logic))
        {
            MetaData = new RecordTypeTraitMetaData
            {
                ConditionalLogic = new ConditionalActionMetaData
                {
                    ThenActions = [new ConditionalAction { Type = ConditionalActionType.SetValue, TargetTraitId = kind.Id, Data = "Pump" }],
                }
            }
        };
        List<ConditionalLogicExecutor> executors = [];
        executors.Add(new ConditionalLogicExecutor(() => executors, condition, _record, NullLogger.Instance));

        await Run(executors[0]);

        Assert.Equal("Pump", kindData.Value);
        Assert.Equal("Pump", kindData.DisplayText);
    }
}
