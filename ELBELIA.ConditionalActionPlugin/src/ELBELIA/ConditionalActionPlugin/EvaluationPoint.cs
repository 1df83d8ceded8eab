/*
 * Defines the points at which a conditional action is evaluated, keeps a static id-keyed registry
 * of them, and validates a statement against its point. The eight built-in points are static
 * properties, and each registers itself through its DisplayName setter. GetEvaluationPoints copies
 * the registry and lets FetchEvaluationPoints handlers change the list before lookups by id.
 * DefaultEvaluationPoint.Initialize checks the attached device, the condition variables allowed at
 * that point, and that each named script or actuator exists, throwing InvalidOperationException on
 * the first mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ELBELIA.Devices;
using System.Windows.Data;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.ConditionalActionPlugin.Properties;

namespace ELBELIA.ConditionalActionPlugin
{
    /// <summary>Defines the event which the associated action will be taken.</summary>
    public abstract class EvaluationPoint
    {
        // Do not change these values.
        private const int AfterCycleCompletesId = 4;
        /// <summary>
        /// These ids are the integers a statement stores in its EvaluationPoint property and
        /// serializes, so they tie saved statements to these points; the Is... helpers compare
        /// against them.
        /// </summary>
        private const int AfterPlotCompletesId = 1;
        private const int BeforeCycleCompletesId = 3;
        private const int BeforePlotCompletesId = 0;
        private const int BeforeSubCycleCompletesId = 7;
        private const int OnCycleStartId = 5;
        private const int OnEnterPressId = 6;
        private const int OnPlotStartId = 2;
        
        // A list of defined evaluation points.
        private static readonly Dictionary<int, EvaluationPoint> CachedEvaluationPoints =
            new Dictionary<int, EvaluationPoint>();
        
        /// <summary>
        /// Backing field for DisplayName; only assigning through the property registers the point.
        /// </summary>
        private string _displayName;


        /// <summary>Initializes the condition check evaluation point and attaches the event handler(s).</summary>
        /// <param name="conditionalActionPlugin">The conditional action plugin.</param>
        /// <param name="statement">The Conditional Action being initialized.</param>
        public abstract void Initialize(ConditionalActionAttachment conditionalActionPlugin, IConditionalActionStatement statement);

        /// <summary>
        /// If a point with this id is already registered, the new instance copies its display name,
        /// and the setter then registers the new instance in its place. Example: another point
        /// built with id 5 would take OnCycleStart's name and replace it in the registry.
        /// </summary>
        protected EvaluationPoint(int id)
        {
            Id = id;
            if (CachedEvaluationPoints.TryGetValue(id, out var value))
            {
                DisplayName = value.DisplayName;
            }
        }
        public string DisplayName
        {
            get => _displayName;
            // Only a non-empty name registers the point, overwriting any earlier entry for the
            // same Id; clearing the name leaves the existing entry in place.
            set
            {
                _displayName = value;
                if (!string.IsNullOrEmpty(value))
                {
                    CachedEvaluationPoints[Id] = this;
                }
            }
        }


        public int Id { get; }

        /// <summary>
        /// Nullable ordering hint; the built-in points use values from 0 to 6.
        /// </summary>
        public int? SortOrder { get; set; }

        /// <summary>After plot completes.</summary>
        public static DefaultEvaluationPoint AfterPlotCompletes { get; } = new DefaultEvaluationPoint(AfterPlotCompletesId, Properties.Resources.Plot_completed) { SortOrder = 6 };

        /// <summary>Before sub-cycle completes.</summary>
        public static DefaultEvaluationPoint BeforeSubCycleCompletes { get; }= new DefaultEvaluationPoint(BeforeSubCycleCompletesId, Alta.Properties.Resource.EvaluationPointToStringConverter_Convert_Before_sub_cycle_evac) { SortOrder = 3 };

        /// <summary>
        /// The registry field must stay above these properties: static initializers run in textual
        /// order and each constructor here writes into the registry through DisplayName, so a
        /// dictionary declared later would still be null.
        /// </summary>
        public static DefaultEvaluationPoint OnEnterPress { get; } = new DefaultEvaluationPoint(OnEnterPressId, Properties.Resources.On_ENTER_press){ SortOrder = 0 };
        public static DefaultEvaluationPoint OnPlotStart { get; } = new DefaultEvaluationPoint(OnPlotStartId, Properties.Resources.Plot_is_starting){ SortOrder = 1 };
        public static DefaultEvaluationPoint BeforePlotCompletes { get; } = new DefaultEvaluationPoint(BeforePlotCompletesId, Properties.Resources.Plot_is_completing){ SortOrder = 5 };
        public static DefaultEvaluationPoint OnCycleStart { get; } = new DefaultEvaluationPoint(OnCycleStartId, Properties.Resources.Cycle_is_starting){ SortOrder = 2 };
        public static DefaultEvaluationPoint AfterCycleCompletes { get; } = new DefaultEvaluationPoint(AfterCycleCompletesId, Properties.Resources.Cycle_completed){ SortOrder = 5 };
        public static DefaultEvaluationPoint BeforeCycleCompletes { get; }= new DefaultEvaluationPoint(BeforeCycleCompletesId, Properties.Resources.Cycle_is_completing){ SortOrder = 4 };
        /// <summary>
        /// Handlers receive the registry snapshot and may add, remove or reorder points or replace
        /// the list; GetEvaluationPoint searches the result, so a point known only to a handler can
        /// still be resolved by id.
        /// </summary>
        public static event EventHandler<EvaluationPointsEventArgs> FetchEvaluationPoints;

        /// <summary>
        /// Searches the fetched list rather than the raw registry; First throws
        /// InvalidOperationException when no point has the id, and the earliest match wins if
        /// handlers add duplicates.
        /// </summary>
        public static EvaluationPoint GetEvaluationPoint(int evaluationPointId)
        {
            return GetEvaluationPoints().First(p => p.Id == evaluationPointId);
        }
        
        /// <summary>
        /// Each call copies the registry values into a new list, raises the event with it, and
        /// returns whatever list the args hold afterwards. Reading the registry field runs the
        /// static initializers first, so the built-in points are present on first use.
        /// </summary>
        public static List<EvaluationPoint> GetEvaluationPoints()
        {
            var args = new EvaluationPointsEventArgs(CachedEvaluationPoints.Values.ToList());
            RaiseFetchEvaluationPoints(args);
            return args.EvaluationPoints;
        }

        /// <summary>Determines whether the event which occurs after a cycle completes.</summary>
        public static bool IsAfterCycleCompletes(int id)
        {
            return id == AfterCycleCompletesId;
        }

        /// <summary>Determines whether the event which occurs after a plot completes.</summary>
        public static bool IsAfterPlotCompletes(int id)
        {
            return id == AfterPlotCompletesId;
        }

        /// <summary>Determines whether the event which occurs before a cycle completes.</summary>
        public static bool IsBeforeCycleCompletes(int id)
        {
            return id == BeforeCycleCompletesId;
        }

        /// <summary>Determines whether the event which occurs before a plot completes.</summary>
        public static bool IsBeforePlotCompletes(int id)
        {
            return id == BeforePlotCompletesId;
        }

        /// <summary>Determines whether the event which occurs before a sub_cycle completes.</summary>
        public static bool IsBeforeSubCycleCompletes(int id)
        {
            return id == BeforeSubCycleCompletesId;
        }

        /// <summary>Determines whether the event which occurs on cycle start.</summary>
        public static bool IsOnCycleStart(int id)
        {
            return id == OnCycleStartId;
        }

        /// <summary>Determines whether the event which occurs on enter pressed.</summary>
        public static bool IsOnEnterPress(int id)
        {
            return id == OnEnterPressId;
        }

        /// <summary>Determines whether the event which occurs on plot start.</summary>
        public static bool IsOnPlotStart(int id)
        {
            return id == OnPlotStartId;
        }

        /// <summary>
        /// Adds or replaces the entry for the point's Id whatever its DisplayName, so an unnamed
        /// point becomes fetchable; returns the same point for chaining.
        /// </summary>
        public static T Register<T>(T point) where T : EvaluationPoint
        {
            CachedEvaluationPoints[point.Id] = point;
            return point;
        }

        /// <summary>
        /// The sender is null because the event is static.
        /// </summary>
        private static void RaiseFetchEvaluationPoints(EvaluationPointsEventArgs e)
        {
            FetchEvaluationPoints?.Invoke(null, e);
        }

        /// <summary>
        /// Equal to a boxed int matching Id, or to a point of exactly the same runtime type with
        /// the same Id. Example: OnCycleStart.Equals(5) is true, but a subclass instance with id 5
        /// is not equal because the type check comes first.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj is int i)
            {
                return Equals(i);
            }
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((EvaluationPoint)obj);
        }

        /// <summary>
        /// The hash is the Id itself, matching Equals, so a point and its int id hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return Id;
        }

        /// <summary>Determines whether [is after cycle completes] [the specified identifier].</summary>
        public bool IsAfterCycleCompletes()
        {
            return IsAfterCycleCompletes(Id);
        }

        /// <summary>Determines whether [is after plot completes] [the specified identifier].</summary>
        public bool IsAfterPlotCompletes()
        {
            return IsAfterPlotCompletes(Id);
        }

        /// <summary>Determines whether [is before cycle completes] [the specified identifier].</summary>
        public bool IsBeforeCycleCompletes()
        {
            return IsBeforeCycleCompletes(Id);
        }

        /// <summary>Determines whether [is before plot completes] [the specified identifier].</summary>
        public bool IsBeforePlotCompletes()
        {
            return IsBeforePlotCompletes(Id);
        }

        /// <summary>Determines whether [is before sub_cycle completes] [the specified identifier].</summary>
        public bool IsBeforeSubCycleCompletes()
        {
            return IsBeforeSubCycleCompletes(Id);
        }

        /// <summary>Determines whether [is on cycle start] [the specified identifier].</summary>
        public bool IsOnCycleStart()
        {
            return IsOnCycleStart(Id);
        }

        /// <summary>Determines whether [is on enter press] [the specified identifier].</summary>
        public bool IsOnEnterPress()
        {
            return IsOnEnterPress(Id);
        }

        /// <summary>Determines whether [is on plot start] [the specified identifier].</summary>
        public bool IsOnPlotStart()
        {
            return IsOnPlotStart(Id);
        }

        protected bool Equals(EvaluationPoint other)
        {
            return Id == other.Id;
        }

        protected bool Equals(int other)
        {
            return Id == other;
        }
    }

    /// <summary>
    /// Built-in point type; its constructor is internal, and its Initialize only validates the
    /// statement against the attached device.
    /// </summary>
    public class DefaultEvaluationPoint : EvaluationPoint
    {
        internal DefaultEvaluationPoint(int id, string displayName) : base(id)
        {
            DisplayName = displayName;
        }

        /// <summary>
        /// Fails when the type property holds null, an empty string, or "none" in any letter case;
        /// Convert.ToString turns a null value into an empty string, so the same test catches it.
        /// </summary>
        private static void EnsureCorrectActuatorType(ConditionalActionAttachment conditionalActionAttachment, IConditionalActionStatement statement, IDeviceProperty typeProperty, ConditionalAction action)
        {
            var typeValue = Convert.ToString(typeProperty.Value);
            if (string.IsNullOrEmpty(typeValue) || typeValue.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    string.Format(Resources._0__does_not_have_an_actuator_named___1___that_the_conditional_action___2___requires + ". " +
                                  Resources.MakeSureActuatorTypeIsNotNone, conditionalActionAttachment.AttachedParent.Name,
                        action.PrimaryValue, statement.Name));
            }
        }

        /// <inheritdoc />
        public override void Initialize(ConditionalActionAttachment conditionalActionAttachment, IConditionalActionStatement statement)
        {
            // Points before a cycle, plot or sub-cycle completes are allowed only when the parent
            // is an IHMGrainGage.
            if ( IsBeforeCycleCompletes() 
                 || IsBeforePlotCompletes()
                 || IsBeforeSubCycleCompletes()
               )
            {
                if (!(conditionalActionAttachment.AttachedParent is IHMGrainGage))
                {
                    throw new InvalidOperationException(string.Format(Resources.Conditional_action___0___must_be_used_with_a_GrainGage_device, statement.Name));
                }
            }

            // The first condition that breaks a rule throws, so later conditions are not reported.
            foreach (var condition in statement.Conditions)
            {
                if (condition.Variable == ConditionVariables.PlotCount 
                    || condition.Variable == ConditionVariables.CycleCount 
                    || condition.Variable == ConditionVariables.CompletedCycleCount
                    || condition.Variable == ConditionVariables.IsFlush
                   )
                {
                    if (!(conditionalActionAttachment.AttachedParent is IHMGrainGage))
                    {
                        throw new InvalidOperationException(string.Format(Resources.Conditional_action___0___must_be_used_with_a_GrainGage_device__Invalid_condition_variable___1_, statement.Name, condition.Variable));
                    }
                }

                // IsFlush is accepted only after or before a cycle completes, before a sub-cycle
                // completes, or on cycle start.
                if (condition.Variable == ConditionVariables.IsFlush && ! IsAfterCycleCompletes() && !IsBeforeCycleCompletes() && !IsBeforeSubCycleCompletes() && !IsOnCycleStart() )
                {
                    throw new InvalidOperationException(string.Format(Resources.Conditional_action___0___cannot_use_flush_variable_if_the_evaluation_point_is_not_during_a_cycle, statement.Name));
                }
                // Count and pending-weight variables are rejected at ENTER press and plot start.
                // Example: PlotCount at OnPlotStart throws here even on an IHMGrainGage parent
                // that passed the check above.
                if (condition.Variable == ConditionVariables.CycleCount 
                    || condition.Variable == ConditionVariables.PlotCount 
                    || condition.Variable == ConditionVariables.CompletedCycleCount
                    || condition.Variable == ConditionVariables.PendingCycleCompleteWeight
                    || condition.Variable == ConditionVariables.PendingPlotCompleteWeight
                   )
                {
                    if (IsOnEnterPress() || IsOnPlotStart())
                    {
                        throw new InvalidOperationException(string.Format(Resources.Conditional_action___0___has_an_invalid_condition_variable___1___for_evaluation_point__2_, statement.Name, condition.Variable, DisplayName));
                    }
                }
            }

            foreach (var action in statement.Actions)
            {
                // Action types other than RunScript and Actuate are not checked.
                switch (action.Type)
                {
                    case ConditionalActionType.RunScript:
                        {
                            var availableScripts = conditionalActionAttachment.GetAvailableScriptNames();
                            var scriptName = Convert.ToString(action.PrimaryValue);
                            // A null script list fails the same way as a missing name.
                            if ( availableScripts == null || !availableScripts.Contains(scriptName))
                            {
                                throw new InvalidOperationException(string.Format(Resources.Failed_to_find_script___0___required_for_conditional_action___1__, scriptName, statement.Name));
                            }

                            break;
                        }
                    case ConditionalActionType.Actuate:
                        {
                            var ordinal = 0;
                            // TryParse leaves 0 on failure, so a null, empty or non-numeric
                            // AdditionalValue1 selects ordinal 0, while "2" selects 2.
                            int.TryParse(action.AdditionalValue1, out ordinal);
                            var matching = conditionalActionAttachment.FindMatchingActuator(action.PrimaryValue, ordinal);
                            // A DummyActuator counts as not found.
                            if (matching == null || matching is ConditionalActionAttachment.DummyActuator)
                            {
                                throw new InvalidOperationException(string.Format(Resources._0__does_not_have_an_actuator_named___1___that_the_conditional_action___2___requires, conditionalActionAttachment.AttachedParent.Name, action.PrimaryValue, statement.Name));
                            }
                            // Besides existing, the matched actuator must not have its
                            // ActuatorType set to none.
                            HandleBug3174(conditionalActionAttachment, statement, matching, action);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Reads a property named ActuatorType: through HasProperty and GetProperty for a
        /// ComponentContainer, otherwise by reflection on the actuator's public properties. An
        /// IDeviceProperty value goes through EnsureCorrectActuatorType; any other value fails only
        /// when its text is "none", so an empty or null value passes on that path.
        /// </summary>
        private void HandleBug3174(ConditionalActionAttachment conditionalActionAttachment, IConditionalActionStatement statement, IActuator matching, ConditionalAction action)
        {
            try
            {
                string[] propertyName = new[]{ "ActuatorType" };
                if (matching is ComponentContainer componentContainer)
                {
                    if (componentContainer.HasProperty(propertyName[0]))
                    {
                        var prop = componentContainer.GetProperty(propertyName[0]);
                        EnsureCorrectActuatorType(conditionalActionAttachment, statement, prop, action);
                    }
                }
                else
                {
                    var prop = matching.GetType().GetProperty(propertyName[0]);
                    if (prop != null)
                    {
                        var propValue = prop.GetValue(matching);
                        if (propValue is IDeviceProperty deviceProperty)
                        {
                            EnsureCorrectActuatorType(conditionalActionAttachment, statement, deviceProperty, action);
                        }
                        else
                        {
                            var valueString = Convert.ToString(propValue);
                            if (valueString?.ToLowerInvariant() == "none")
                            {
                                throw new InvalidOperationException(Resources.MakeSureActuatorTypeIsNotNone + ": '" + matching.Name + "'");
                            }
                        }
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // Validation failures propagate unchanged; the empty catch below swallows every
                // other exception, such as a throwing getter or an ambiguous reflection match, and
                // the actuator is accepted.
                throw;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The list is settable, so a FetchEvaluationPoints handler can swap in a different list, which
    /// GetEvaluationPoints then returns.
    /// </summary>
    public class EvaluationPointsEventArgs : EventArgs
    {
        public EvaluationPointsEventArgs(List<EvaluationPoint> evaluationPoints)
        {
            EvaluationPoints = evaluationPoints;
        }

        public List<EvaluationPoint> EvaluationPoints { get; set; }
    }

    public class EvaluationPointToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null yields null; a value that is not an EvaluationPoint makes the cast throw
            // InvalidCastException.
            var evaluationPointId = (EvaluationPoint)value;
            return evaluationPointId?.DisplayName;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only: converting back throws.
            throw new NotImplementedException();
        }
    }
}
