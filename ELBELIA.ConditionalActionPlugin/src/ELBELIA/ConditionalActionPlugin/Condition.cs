/*
 * Evaluates one rule of a conditional action: Variable picks a runtime quantity (flush flag, cycle
 * number, weight, moisture, test weight or one of three ID strings), Operator picks the
 * comparison, and the stored string Value is the operand, parsed according to the variable.
 * IsSatisfied reads measurements from the attachment, choosing retrieved or accumulated readings
 * by the evaluation point, and sends numeric comparisons through IsDoubleConditionSatisfied. ID
 * values are fetched asynchronously from the attachment for the given observer.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ConditionalActionPlugin
{
    public class Condition
    {
        public LogicOperators LogicOperator { get; set; }

        public ConditionOperators Operator { get; set; }

        public string Value { get; set; }

        public ConditionVariables Variable { get; set; }

        public async Task<bool> IsSatisfied(EvaluationPoint evaluationPoint, ConditionalActionAttachment conditionalActionAttachment, int observer, int cycle,
            int completedCycles, bool flush , ILogger logger)
        {
            switch (Variable)
            {
                case ConditionVariables.IsFlush:
                    // A null or empty Value counts as false; otherwise it must be a boolean string
                    // such as "True", or Convert throws FormatException.
                    var flushValue = !string.IsNullOrEmpty(Value) && Convert.ToBoolean(Value);

                    // Only Equal is tested; every other operator acts as not-equal, so GreaterThan
                    // with Value "true" and flush false returns true.
                    if (Operator == ConditionOperators.Equal)
                    {
                        return flush == flushValue;
                    }
                    return (flush != flushValue);

                case ConditionVariables.CycleCount:
                    // Compared against the cycle argument, not completedCycles, and Contains is
                    // not handled here and throws; for example Value "3" with GreaterThanOrEqual
                    // is true from cycle 3 on.
                    var cycleCountValue = Convert.ToInt32(Value);
                    switch (Operator)
                    {
                        case ConditionOperators.Equal:
                            return cycleCountValue.Equals(cycle);

                        case ConditionOperators.GreaterThan:
                            return cycle > cycleCountValue;

                        case ConditionOperators.LessThan:
                            return cycle < cycleCountValue;

                        case ConditionOperators.GreaterThanOrEqual:
                            return cycle >= cycleCountValue;

                        case ConditionOperators.LessThanOrEqual:
                            return cycle <= cycleCountValue;

                        case ConditionOperators.NotEqual:
                            return cycle != cycleCountValue;

                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                case ConditionVariables.Weight:
                    // At the three cycle-completion evaluation points the last retrieved reading
                    // is used, otherwise the running total; a missing reading becomes 0, so with
                    // no total yet, Value "5" and LessThan give 0 < 5, which is true.
                    var weight = evaluationPoint.IsAfterCycleCompletes() || evaluationPoint.IsBeforeCycleCompletes() || evaluationPoint.IsBeforeSubCycleCompletes()
                        ? conditionalActionAttachment.LastWeightRetrieved ?? 0
                        : conditionalActionAttachment.LastWeightTotal ?? 0;

                    return IsDoubleConditionSatisfied(weight);

                case ConditionVariables.Moisture:
                    // Same choice as weight: the last retrieved moisture at cycle-completion
                    // points, else the average, with null read as 0.
                    var moisture = evaluationPoint.IsAfterCycleCompletes() || evaluationPoint.IsBeforeCycleCompletes() || evaluationPoint.IsBeforeSubCycleCompletes()
                        ? conditionalActionAttachment.LastMoistureRetrieved ?? 0
                        : conditionalActionAttachment.LastMoistureAverage ?? 0;

                    return IsDoubleConditionSatisfied(moisture);

                case ConditionVariables.TestWeight:
                    // Test weight follows the same pattern, using the average outside the
                    // cycle-completion points.
                    var testWeight = evaluationPoint.IsAfterCycleCompletes() || evaluationPoint.IsBeforeCycleCompletes() || evaluationPoint.IsBeforeSubCycleCompletes()
                        ? conditionalActionAttachment.LastTestWeightRetrieved ?? 0
                        : conditionalActionAttachment.LastTestWeightAverage ?? 0;

                    return IsDoubleConditionSatisfied(testWeight);

                case ConditionVariables.ID1:
                case ConditionVariables.ID2:
                case ConditionVariables.ID3:
                    // A missing ID comes back as an empty string, so Equal against an empty Value
                    // matches it; GetIdNumber maps ID1 to ID3 onto 1 to 3.
                    var idValueString = (await conditionalActionAttachment.GetIdValue(GetIdNumber(Variable), observer)) ?? string.Empty;
                    var value = Value ?? string.Empty;

                    switch (Operator)
                    {
                        case ConditionOperators.Equal:
                            // Equality is ordinal and case-sensitive, so "ab" does not equal "AB".
                            return value.Equals(idValueString);

                        case ConditionOperators.GreaterThan:
                        case ConditionOperators.LessThan:
                        case ConditionOperators.GreaterThanOrEqual:
                        case ConditionOperators.LessThanOrEqual:
                            // Both sides must parse as doubles in the current culture; a
                            // non-numeric ID such as "A12" logs a warning and makes the condition
                            // false rather than throwing.
                            if (!double.TryParse(idValueString, out var idDouble) || !double.TryParse(value, out var valueDouble))
                            {
                                logger?.LogWarning("ID value '{Id}' was not numeric for comparison operator '{Operator}' and value '{Value};", idValueString, Operator, value);
                                return false;
                            }
                            // The parsed ID is the left side and Value is parsed again inside the
                            // helper: ID "12", Value "10" and GreaterThan give 12 > 10, true.
                            return IsDoubleConditionSatisfied(idDouble);

                        case ConditionOperators.NotEqual:
                            return !idValueString.Equals(value);

                        case ConditionOperators.Contains:
                            // Substring test, case-sensitive; an empty Value matches any ID.
                            return idValueString.Contains(value);

                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private int GetIdNumber(ConditionVariables variable)
        {
            switch (variable)
            {
                case ConditionVariables.ID1:
                    return 1;

                case ConditionVariables.ID2:
                    return 2;

                case ConditionVariables.ID3:
                    return 3;

                default:
                    throw new ArgumentOutOfRangeException(nameof(variable), variable, null);
            }
        }

        private bool IsDoubleConditionSatisfied(double value)
        {
            // Value is converted with the current culture and throws when it is not numeric; a
            // null Value converts to 0.
            var doubleValue = Convert.ToDouble(Value);
            switch (Operator)
            {
                // Equal and NotEqual use exact double equality, with no tolerance for rounding in
                // stored readings.
                case ConditionOperators.Equal:
                    return value.Equals(doubleValue);

                case ConditionOperators.GreaterThan:
                    return value > doubleValue;

                case ConditionOperators.LessThan:
                    return value < doubleValue;

                case ConditionOperators.GreaterThanOrEqual:
                    return value >= doubleValue;

                case ConditionOperators.LessThanOrEqual:
                    return value <= doubleValue;

                case ConditionOperators.NotEqual:
                    return !value.Equals(doubleValue);

                default:
                    // Contains and any other operator end up here, so numeric variables reject
                    // Contains by throwing.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
