/*
 * ConditionViewModel edits one condition row of the conditional action designer: a variable, a
 * comparison operator, a logic operator and a text value. Weight and TestWeight values are shown
 * in display units. GetDisplayValue converts the stored device-unit value when a row is loaded,
 * and GetCondition converts back through GetDefaultUnitValue when it is saved. Edits to Operator
 * or Value re-run Invalidate, which clears this row's messages on the parent and adds any new
 * ones. Errors live on the parent designer and are added and removed by their exact message text,
 * so the formatted strings must match on both sides.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ELBELIA.ConditionalActionPlugin.ViewModels;

public partial class ConditionViewModel : ViewModelBase
{
    /// <summary>
    /// Owner of the Conditions collection and the error list; every validation message this row
    /// produces is added to or removed from it.
    /// </summary>
    private readonly ConditionalActionDesignerViewModel _parent;

    /// <summary>
    /// Replaced by UpdateAvailableOperators on each Variable change; the constructor fills it
    /// before any binding reads it.
    /// </summary>
    [ObservableProperty]
    private IList<ConditionOperators> _availableOperators = null!;

    [ObservableProperty]
    private IList<LogicOperators> _availableLogicOperators = [LogicOperators.And, LogicOperators.Or];

    [ObservableProperty]
    private IList<ConditionVariables> _conditionVariables = Enum.GetValues<ConditionVariables>().ToList();

    [ObservableProperty]
    private bool _isLogicOperatorVisible;

    [ObservableProperty]
    private LogicOperators _logicOperator;

    [ObservableProperty]
    private ConditionOperators _operator;

    /// <summary>
    /// Holds the user's text, in display units for Weight and TestWeight; it is converted to device
    /// units only when saving or range-checking.
    /// </summary>
    [ObservableProperty]
    private string _value = null!;

    [ObservableProperty]
    private string? _valueUnits;

    [ObservableProperty]
    private ConditionVariables _variable;

    public ConditionViewModel(ConditionalActionDesignerViewModel parent, ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        _parent = parent ?? throw new ArgumentNullException(nameof(parent));
        // The generated setter raises OnVariableChanged only when the value actually changes, so
        // if the first variable equals the field's default, no callback runs; the explicit call on
        // the next line guarantees AvailableOperators is filled.
        Variable = ConditionVariables.FirstOrDefault();
        UpdateAvailableOperators();
    }

    public ConditionViewModel(ConditionalActionDesignerViewModel parent, Condition condition, ILoggerFactory loggerFactory)
        : this(parent, loggerFactory)
    {
        // Variable is set first because its change handler may reset Operator to the first allowed
        // one; the following Operator assignment then restores the stored operator.
        Variable = condition.Variable;
        LogicOperator = condition.LogicOperator;
        Operator = condition.Operator;
        // Stored values are in device units, so Weight and TestWeight are converted to display
        // units before they reach the editable text.
        Value = GetDisplayValue(condition);
    }

    /// <summary>
    /// Expression-bodied, so the units are read from GrainGageDataUnits on each access rather than
    /// captured once.
    /// </summary>
    private static DevicePropertyUnits TestWeightUnits => GrainGageDataUnits.TestWeightDataSourceUnits;

    private static DevicePropertyUnits WeightUnits => GrainGageDataUnits.WeightDataSourceUnits;

    public Condition GetCondition()
    {
        // Value passes through GetDefaultUnitValue, so Weight and TestWeight are saved in device
        // units as invariant-culture text, while other variables are saved exactly as typed.
        return new Condition
        {
            LogicOperator = LogicOperator,
            Operator = Operator,
            Value = GetDefaultUnitValue(Value),
            Variable = Variable
        };
    }

    /// <summary>
    /// Returns false only for a non-numeric grain-gage value or a non-boolean IsFlush value;
    /// CycleCount and out-of-range errors are added to the parent but the method still returns
    /// true.
    /// </summary>
    public bool Invalidate()
    {
        // Clears the unit label and this row's earlier messages first, so a message from a
        // previous edit does not linger after the value changes.
        ValueUnits = null;
        RemoveErrors();
        // With no conditions on the parent there is nothing to check, and the row counts as valid.
        if (_parent.HasNoConditions)
        {
            return true;
        }

        switch (Variable)
        {
            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.Weight:
            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.Moisture:
            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.TestWeight:
                return ValidateGrainGageVariableRanges();

            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.IsFlush:
                bool temp;
                // An empty value is accepted; otherwise bool.TryParse must succeed, so "True" or
                // "false" pass and "yes" fails.
                if (!string.IsNullOrEmpty(Value) && !bool.TryParse(Value, out temp))
                {
                    _parent.AddError(Properties.Resources.InvalidBooleanValue);
                    return false;
                }
                break;

            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.CycleCount:
                // IsValidInt rejects negatives and fractions, so "-1", "2.5" and "" all add the
                // cycle-count error.
                if (!IsValidInt())
                {
                    _parent.AddError(Properties.Resources.CycleCountNumberError);
                }
                break;

            // ID values are free text and get no validation.
            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.ID1:
            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.ID2:
            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.ID3:
                break;

            default:
                throw new ArgumentOutOfRangeException();
        }

        return true;
    }

    public bool IsValidDouble()
    {
        // Parses with the current culture, since no format provider is passed; empty or null text
        // fails.
        return double.TryParse(Value, out _);
    }

    public bool IsValidInt()
    {
        // "0" passes, while "-3" parses but is rejected by the non-negative check.
        return int.TryParse(Value, out int intValue) &&
               intValue >= 0;
    }

    internal void RemoveErrors()
    {
        // Both the raw resource string and its form formatted with the current Variable are
        // removed, because ValidateGrainGageVariableRanges adds the formatted form.
        _parent.RemoveError(Properties.Resources.InvalidDoubleConditionValue);
        _parent.RemoveError(string.Format(Properties.Resources.InvalidDoubleConditionValue, Variable));
        _parent.RemoveError(Properties.Resources.CycleCountNumberError);
        _parent.RemoveError(Properties.Resources.InvalidBooleanValue);
    }

    private bool CanRemoveCondition()
    {
        // Removal is disabled until the parent has a Message and while only one condition remains,
        // so the designer always keeps at least one row.
        if (_parent?.Message is null)
        {
            return false;
        }

        if (_parent.Conditions.Count <= 1)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Gets the default unit value for a given value.
    /// </summary>
    private string GetDefaultUnitValue(string value)
    {
        // For Weight and TestWeight the display text is parsed (a failed parse leaves 0) and
        // converted back to device units; Moisture, IsFlush, CycleCount and ID values pass through
        // unchanged.
        switch (Variable)
        {
            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.Weight:
                double.TryParse(value, out double weight);
                return Convert.ToString(DevicePropertyFormatter.ConvertBackToDeviceUnits(weight, WeightUnits),
                    CultureInfo.InvariantCulture)!;
            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.TestWeight:
                double.TryParse(value, out double testWeight);
                return Convert.ToString(DevicePropertyFormatter.ConvertBackToDeviceUnits(testWeight, TestWeightUnits),
                    CultureInfo.InvariantCulture)!;
            default:
                return value;
        }
    }

    /// <summary>
    /// Gets the display value for a given <see cref="global::ELBELIA.ConditionalActionPlugin.ConditionVariables.Weight" />  or <see cref="global::ELBELIA.ConditionalActionPlugin.ConditionVariables.TestWeight" /> condition using
    /// the <see cref="DevicePropertyFormatter" />, this method will return the value in the current known user set units.
    /// This method will return the original <see cref="Condition.Value" /> if the <see cref="Condition.Variable" />
    /// is not <see cref="global::ELBELIA.ConditionalActionPlugin.ConditionVariables.Weight" /> or <see cref="global::ELBELIA.ConditionalActionPlugin.ConditionVariables.TestWeight" />.
    /// </summary>
    /// <param name="condition">The condition to get the display value for.</param>
    private string GetDisplayValue(Condition condition)
    {
        switch (condition.Variable)
        {
            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.Weight:
                // A failed parse leaves 0, which is then formatted as a display value.
                double.TryParse(condition.Value, out double weight);
                return Convert.ToString(
                    DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits("0.0#", WeightUnits, weight),
                    CultureInfo.InvariantCulture)!;

            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.TestWeight:
                double.TryParse(condition.Value, out double testWeight);
                return Convert.ToString(
                    DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits("0.0#", TestWeightUnits,
                        testWeight),
                    CultureInfo.InvariantCulture)!;

            default:
                return condition.Value;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRemoveCondition))]
    private void RemoveCondition()
    {
        // Invalidate runs after removal so RemoveErrors clears the messages this row had added; if
        // the parent now has no conditions it stops there.
        _parent.Conditions.Remove(this);
        Invalidate();
    }

    /// <summary>
    /// Weight, Moisture and TestWeight get only the four ordering comparisons, IsFlush gets only
    /// Equal and NotEqual, and ID1 to ID3 and CycleCount get all seven operators.
    /// </summary>
    private void UpdateAvailableOperators()
    {
        switch (Variable)
        {
            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.Weight:
            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.Moisture:
            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.TestWeight:
                AvailableOperators = new List<ConditionOperators>(4)
                {
                    ConditionOperators.GreaterThan, ConditionOperators.GreaterThanOrEqual, ConditionOperators.LessThan,
                    ConditionOperators.LessThanOrEqual
                };
                break;

            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.ID1:
            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.ID2:
            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.ID3:
                AvailableOperators = new List<ConditionOperators>(7)
                {
                    ConditionOperators.Equal, ConditionOperators.NotEqual, ConditionOperators.Contains,
                    ConditionOperators.GreaterThan, ConditionOperators.GreaterThanOrEqual, ConditionOperators.LessThan,
                    ConditionOperators.LessThanOrEqual
                };
                break;

            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.IsFlush:
                AvailableOperators = new List<ConditionOperators>(2)
                {
                    ConditionOperators.Equal, ConditionOperators.NotEqual
                };
                break;

            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.CycleCount:
                AvailableOperators = new List<ConditionOperators>(7)
                {
                    ConditionOperators.Equal, ConditionOperators.NotEqual,
                    ConditionOperators.Contains, ConditionOperators.GreaterThan, ConditionOperators.GreaterThanOrEqual,
                    ConditionOperators.LessThan, ConditionOperators.LessThanOrEqual
                };
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(Variable), Variable, null);
        }

        // An operator the new variable does not allow is replaced by the list's first entry; for
        // example, Contains on ID1 becomes GreaterThan when the variable changes to Weight. That
        // assignment triggers OnOperatorChanged and revalidation.
        if (!AvailableOperators.Contains(Operator))
        {
            Operator = AvailableOperators.First();
        }
    }

    /// <summary>
    /// Check for grain gage conditions, convert the condition value to device units
    /// and validate the value is within the valid range for the variable.
    /// </summary>
    private bool ValidateGrainGageVariableRanges()
    {
        double value;
        string unitFormat = "({0})";

        // The display text must parse as a double before any unit conversion; otherwise the
        // variable-specific invalid-number message is added and false is returned.
        if (!IsValidDouble())
        {
            _parent.AddError(string.Format(Properties.Resources.InvalidDoubleConditionValue, Variable));
            return false;
        }

        try
        {
            // Range limits are in device units, so the value is converted back before comparing; a
            // conversion failure is logged at trace level and reported like a non-numeric value.
            value = Convert.ToDouble(GetDefaultUnitValue(Value));
        }
        catch (Exception exception)
        {
            if (Logger.IsEnabled(LogLevel.Trace))
            {
                Logger.LogTrace(exception, "Error validating GrainGage variable ranges.");
            }

            _parent.AddError(string.Format(Properties.Resources.InvalidDoubleConditionValue, Variable));
            return false;
        }

        // Earlier range messages for this row are cleared, in both raw and formatted form, before
        // the new range check.
        _parent.RemoveError(Properties.Resources.InvalidValueForVariableFormat);
        _parent.RemoveError(string.Format(Properties.Resources.InvalidValueForVariableFormat, Variable));
        switch (Variable)
        {
            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.Weight:
                // ValueUnits shows the short unit name in parentheses next to the input.
                ValueUnits = string.Format(unitFormat,
                    DevicePropertyFormatter.ConvertToDisplayUnitsShort(WeightUnits));
                // The limits are inclusive: 45000 passes and 45000.1 adds the range error, but the
                // method still returns true.
                if (value is > 45000 or < -900)
                {
                    _parent.AddError(string.Format(Properties.Resources.InvalidValueForVariableFormat, Variable));
                }

                break;

            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.Moisture:
                ValueUnits = string.Format(unitFormat,
                    DevicePropertyFormatter.ConvertToDisplayUnitsShort(
                        new DevicePropertyUnits(DorneBex.Core.Units.Unit.Percent)));
                // Moisture is not converted by GetDefaultUnitValue, so the typed percentage is
                // checked directly against -10 to 100.
                if (value is > 100 or < -10)
                {
                    _parent.AddError(string.Format(Properties.Resources.InvalidValueForVariableFormat, Variable));
                }

                break;

            case global::ELBELIA.ConditionalActionPlugin.ConditionVariables.TestWeight:
                ValueUnits = string.Format(unitFormat,
                    DevicePropertyFormatter.ConvertToDisplayUnitsShort(TestWeightUnits));
                // TestWeight allows -900 to 450000 in device units.
                if (value is > 450000 or < -900)
                {
                    _parent.AddError(string.Format(Properties.Resources.InvalidValueForVariableFormat, Variable));
                }

                break;

            default:
                // Invalidate routes only the three grain-gage variables here, so other values
                // reach this branch only through a direct call.
                throw new ArgumentOutOfRangeException();
        }

        return true;
    }

    partial void OnOperatorChanged(ConditionOperators value)
    {
        // Each operator edit revalidates this row.
        Invalidate();
    }

    partial void OnValueChanged(string value)
    {
        // Each keystroke that changes Value revalidates this row and refreshes its unit label.
        Invalidate();
    }

    partial void OnVariableChanged(ConditionVariables value)
    {
        // Operators are refreshed before the parent revalidates, so any operator reset has already
        // happened when the parent's Invalidate runs.
        UpdateAvailableOperators();
        _parent.Invalidate();
    }
}
