/*
 * Models one named device value together with its validator, formatter, units, optional poller or
 * query function, and a list of dependent properties. Every set goes through the same steps. The
 * value is validated and converted, then stored, the value-received signal is reset, and
 * ValueReceived is raised with the previous value and a snapshot of the dependency values. The
 * async signal is set once the handlers finish. The Try* methods catch validation failures and
 * then either raise SettingError or run a coercion chain that falls back through several
 * strategies. Equality and hashing depend only on Name.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using DotNext.Threading;

namespace ELBELIA.Devices.DeviceProperties
{
    [DebuggerDisplay("Property: Name={Name}, Value={Value}, IsEnabled={IsEnabled}, PollThrottle={PollThrottle}")]
    public class DeviceProperty : IDeviceDiagnostic, IDeviceProperty, IDeviceSetting, IDataSourceProperty, IEquatable<DeviceProperty>
    {
        private ComponentContainer _container;
        /// <summary>
        /// Reset on every set and set again only after the ValueReceived handlers complete.
        /// WaitForValueReceivedEvent awaits it.
        /// </summary>
        private readonly AsyncManualResetEvent _valueReceivedManualResetEvent = new AsyncManualResetEvent(false);
        /// <summary>
        /// Holds the dependency count at the last sort. The Dependencies getter re-sorts only when
        /// the current count differs.
        /// </summary>
        private int _lastDependencySort;

        /// <summary>
        /// Creates a property with no poller.
        /// </summary>
        public DeviceProperty([Localizable(false)]string name, string displayName, Func<Task> queryAction, DevicePropertyValueValidator validator, IDevicePropertyValueFormatter formatter, DevicePropertyUnits devicePropertyUnits)
            : this(name, displayName, queryAction, null, validator, formatter, devicePropertyUnits)
        {
        }

        public DeviceProperty([Localizable(false)]string name, string displayName, string description, Func<Task> queryAction, DevicePropertyValueValidator validator, IDevicePropertyValueFormatter formatter, DevicePropertyUnits devicePropertyUnits)
            : this(name, displayName, queryAction, null, validator, formatter, devicePropertyUnits)
        {
            Description = description;
        }

        /// <summary>
        /// The given default overwrites the zero or null value that the main constructor stored. It
        /// is assigned directly and is not validated.
        /// </summary>
        public DeviceProperty(
            [Localizable(false)]string name,
            string displayName,
            string description,
            Func<Task> queryAction,
            DevicePropertyValueValidator validator,
            IDevicePropertyValueFormatter formatter,
            DevicePropertyUnits devicePropertyUnits,
            object defaultValue)
            : this(name, displayName, queryAction, null, validator, formatter, devicePropertyUnits)
        {
            Description = description;
            DefaultValue = Value = defaultValue;
        }

        private ImmutableList<IDeviceProperty> _dependencies = ImmutableList<IDeviceProperty>.Empty;

        /// <summary>
        /// This constructor does all the checks and setup that the other constructors chain to.
        /// </summary>
        public DeviceProperty([Localizable(false)]string name, string displayName, Func<Task> queryAction, CommandDevicePropertyPoller poller, DevicePropertyValueValidator valueValidator, IDevicePropertyValueFormatter formatter, DevicePropertyUnits devicePropertyUnits)
        {
            // The validator is required because SetDefaultValue and coercion read its ValueType.
            if (valueValidator == null)
            {
                throw new ArgumentNullException("valueValidator");
            }

            if (devicePropertyUnits == null)
            {
                devicePropertyUnits = new DevicePropertyUnits(DorneBex.Core.Units.Unit.None);
            }

            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (String.IsNullOrEmpty(displayName))
            {
                throw new ArgumentNullException("displayName");
            }

            Validator = valueValidator;
            Formatter = formatter;

            Name = name;
            DisplayName = displayName;
            DevicePropertyUnits = devicePropertyUnits;

            Poller = poller;
            QueryFunc = queryAction;
            // Has no effect unless a poller was supplied, because the PollThrottle setter ignores
            // a missing poller.
            PollThrottle = 500;
            // Must run after Validator is assigned, because it reads Validator.ValueType.
            SetDefaultValue();
            IsEnabled = true;
        }

        public bool Coerced { get; protected set; }
        public string DisplayUnits => DevicePropertyFormatter.ConvertToDisplayUnitsShort(DevicePropertyUnits);

        public string DisplayValue => DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(this);

        public int? SortOrder { get; set; }

        /// <summary>
        /// Holds the input exactly as given to a failed or coerced Try* call, before any
        /// substitution, so callers can see what was actually requested.
        /// </summary>
        protected internal object RawValue { get; private set; }

        internal ComponentContainer Container
        {
            get
            {
                return _container;
            }
            set
            {
                // OnContainerSet runs only on a real change to a non-null container. Assigning the
                // same container again, or null, does not call it.
                if (_container != value)
                {
                    _container = value;
                    if (value != null) { OnContainerSet(value); }
                }
            }
        }

        internal IDevicePropertyPoller Poller { get; set; }
        internal Func<Task> QueryFunc { get; set; }

        public bool IsEnabled { get; set; }

        public event EventHandler<ExceptionEventArgs> QueryError;
        public event EventHandler<DevicePropertyValueReceivedEventArgs> ValueReceived;

        public bool Advanced { get; set; }

        public IReadOnlyList<IDeviceProperty> Dependencies
        {
            get
            {
                // Sorting is lazy. The list is reordered atomically with SortDeviceProperties the
                // first time it is read after the count changes.
                if (_lastDependencySort != _dependencies.Count)
                {
                    ImmutableInterlocked.Update(ref _dependencies, l => l.Sort(SortDeviceProperties));
                    _lastDependencySort = _dependencies?.Count ?? 0;
                }

                return _dependencies;
            }
        }

        public DevicePropertyUnits DevicePropertyUnits { get; internal set; }

        public string DisplayName { get; internal set; }

        public string Description { get; internal set; }

        public IDevicePropertyValueFormatter Formatter { get; }

        public string Name { get; }

        public int PollThrottle
        {
            get
            {
                // Reads 0 when there is no poller.
                return Poller?.Throttle ?? 0;
            }
            set
            {
                if (Poller != null)
                {
                    Poller.Throttle = value;
                }
            }
        }

        public DevicePropertyValueValidator Validator { get; internal set; }

        public object Value { get; private set; }

        public async Task QueryPropertyValue()
        {
            // With no query function, the current Value is re-announced through ValueReceived with
            // a null previous value, so listeners still get a notification.
            if (QueryFunc == null)
            {
                _valueReceivedManualResetEvent.Reset();
                await NotifyValueReceived(false, null).ConfigureAwait(false);

                return;
            }

            await QueryFunc();
        }

        public bool HasDependency(string dependencyName)
        {
            // Compares names with ordinal, case-sensitive equality.
            return _dependencies.Any(dep => dep.Name.Equals(dependencyName));
        }

        public void RegisterDependency(IDeviceProperty dependency)
        {
            if (dependency is null)
            {
                throw new ArgumentNullException("dependency");
            }

            // Duplicate names are rejected. Unregistering and registering again is the way to
            // replace a dependency.
            if (HasDependency(dependency.Name))
            {
                throw new InvalidOperationException("Dependency already registered");
            }

            ImmutableInterlocked.Update(ref _dependencies, l => l.Add(dependency));
        }

        public void UnregisterDependency(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException("propertyName");
            }

            // Removes every dependency with that name, and does nothing when none match.
            ImmutableInterlocked.Update(ref _dependencies, l => l.RemoveAll(p => p.Name == propertyName));
        }

        public DorneBex.Core.Units.UnitValue UnitValue => new DorneBex.Core.Units.UnitValue(Value, DevicePropertyUnits.DefaultUnit);

        public object DefaultValue { get; protected set; }

        public event EventHandler SettingError;

        public event EventHandler SettingSaved;

        public void SetValue(object value)
        {
            SetValue(value, false);
        }

        public ValueTask SetValueAsync(object value)
        {
            return SetValueAsync(value, false);
        }

        /// <summary>
        /// The clone shares the validator, formatter and units instances. It has no query function,
        /// no poller and no dependencies, and starts at its type's zero or null value.
        /// </summary>
        public static IDeviceProperty CloneProperty(IDeviceProperty toClone, string name, string displayName)
        {
            return new DeviceProperty(name, displayName, null, toClone.Validator, toClone.Formatter, toClone.DevicePropertyUnits);
        }

        public static bool operator ==(DeviceProperty left, DeviceProperty right)
        {
            // Static object.Equals handles null on either side before it reaches the Equals
            // override.
            return Equals(left, right);
        }

        public static bool operator !=(DeviceProperty left, DeviceProperty right)
        {
            return !Equals(left, right);
        }

        public static int SortDeviceProperties<T>(T p1, T p2)
            where T : IDeviceProperty
        {
            // If the properties have priority, use that as the sorting factor,
            // otherwise check if they have a display name
            if (p1 is DeviceProperty pp1 && p2 is DeviceProperty pp2)
            {
                // A missing SortOrder counts as 0. For example, SortOrder 1 sorts after an unset
                // one, and ties fall back to DisplayName.
                var p1Priority = pp1.SortOrder ?? 0;
                var p2Priority = pp2.SortOrder ?? 0;

                return p1Priority == p2Priority ? String.Compare(p1.DisplayName, p2.DisplayName, StringComparison.CurrentCultureIgnoreCase) : p1Priority.CompareTo(p2Priority);
            }
            else
            {
                // A pair where either side is not a DeviceProperty is ordered by display name
                // alone, ignoring case under the current culture.
                return String.Compare(p1.DisplayName, p2.DisplayName, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Runtime types must match exactly, so a DeviceProperty<int> is never equal to a plain
            // DeviceProperty through this overload, even when the names match.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((DeviceProperty)obj);
        }

        public bool Equals(DeviceProperty other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // The typed overload compares names only, regardless of the runtime type.
            return Name == other.Name;
        }

        public override int GetHashCode()
        {
            // Hashes Name, which matches the name-based equality.
            return (Name != null ? Name.GetHashCode() : 0);
        }

        public event EventHandler<CoercePropertyValueEventArgs> PreviewCoercion;

        /// <summary>
        /// Changes only the default used by coercion and by the setting helpers. The current Value
        /// is left alone.
        /// </summary>
        public void SetDefault(object defaultValue)
        {
            DefaultValue = defaultValue;
        }

        public virtual ValueTask SetValueAsync(object value, bool isDiagnostic)
        {
            if (Validator != null)
            {
                // A validation failure throws here, before any state changes, which is what the
                // Try* methods rely on.
                Validator.Validate(value);
                value = Validator.ConvertType(value);
            }

            // Every direct set clears Coerced. SetValueWithCoercion sets it again in its finally
            // block.
            Coerced = false;

            // The old value is captured before it is overwritten, so listeners receive both the
            // old and the new value.
            var previousValue = Value;
            Value = value;
            _valueReceivedManualResetEvent.Reset();

            // The returned task completes only after every ValueReceived handler has finished.
            return NotifyValueReceived(isDiagnostic, previousValue);
        }

        public virtual void SetValue(object value, bool isDiagnostic)
        {
            if (Validator != null)
            {
                // Validation errors still reach the caller synchronously. Only the notification is
                // moved off the calling thread.
                Validator.Validate(value);
                value = Validator.ConvertType(value);
            }

            Coerced = false;
            var previousValue = Value;
            Value = value;
            _valueReceivedManualResetEvent.Reset();

            // Get off the calling thread to send the value changed event
            Task.Run(() => { return NotifyValueReceived(isDiagnostic, previousValue); }).SafeFireAndForget();
        }

        public override string ToString()
        {
            // ReSharper disable once UseStringInterpolation
            return String.Format("{0}:{1} {2}", DisplayName, DisplayValue, DisplayUnits);
        }

        /// <summary>
        /// Returns true only when the value passed validation unchanged. Only
        /// PropertyValueValidationException is caught, so any other exception reaches the caller.
        /// </summary>
        public async ValueTask<bool> TrySetValueAsync(object value, bool coerce = true, bool diagnostic = false)
        {
            try
            {
                await SetValueAsync(value, diagnostic).ConfigureAwait(false);
                return true;
            }
            catch (PropertyValueValidationException)
            {
                if (coerce)
                {
                    SetValueWithCoercion(value, diagnostic);
                }
                else
                {
                    RaiseSettingError();
                }
            }

            // Runs after coercion as well and overwrites the RawValue that SetValueWithCoercion
            // stored, leaving the caller's original input.
            RawValue = value;
            return false;
        }

        /// <summary>
        /// Same flow as TrySetValueAsync. Because SetValue raises its event in the background,
        /// handler errors cannot turn this result into an exception.
        /// </summary>
        public bool TrySetValue(object value, bool coerce, bool diagnostic = false)
        {
            try
            {
                SetValue(value, diagnostic);
                return true;
            }
            catch (PropertyValueValidationException)
            {
                if (coerce)
                {
                    SetValueWithCoercion(value, diagnostic);
                }
                else
                {
                    RaiseSettingError();
                }
            }

            RawValue = value;
            return false;
        }

        protected internal virtual void RaiseQueryError(Exception exception)
        {
            QueryError?.Invoke(this, new ExceptionEventArgs(exception.Message, exception));
        }

        protected internal virtual void RaiseSettingError()
        {
            if (SettingError != null)
            {
                SettingError(this, EventArgs.Empty);
            }
        }

        protected internal virtual void RaiseSettingSaved()
        {
            SettingSaved?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnContainerSet(ComponentContainer owner)
        {
        }

        protected virtual void RaisePreviewCoercion(CoercePropertyValueEventArgs e)
        {
            if (PreviewCoercion != null)
            {
                PreviewCoercion(this, e);
            }
        }

        /// <summary>
        /// Tries ways to store a valid value in order. First the raw value, then a PreviewCoercion
        /// handler's NewValue, then Validator.Coerce, then a formatter string round-trip, and
        /// finally DefaultValue. For example, with a 0–10 decimal validator, an input of 12 fails,
        /// no handler responds, and Coerce yields 10, which is stored with Coerced true.
        /// </summary>
        protected void SetValueWithCoercion(object value, bool diagnostic)
        {
            var suppressErrorGeneration = false;
            var args = new CoercePropertyValueEventArgs(this, value);

            if (value == null)
            {
                // A null cannot be stored in a value-typed property, so it is replaced by
                // DefaultValue and counted as a coercion.
                if (Validator.ValueType.IsValueType)
                {
                    value = DefaultValue;
                    suppressErrorGeneration = true;
                    RaisePreviewCoercion(args);
                }
            }

            try
            {
                SetValue(value, diagnostic);
            }
            catch (Exception)
            {
                // Handlers can set Handled and NewValue to supply their own replacement before the
                // validator's clamping is tried.
                RaisePreviewCoercion(args);
                suppressErrorGeneration = true;

                try
                {
                    if (args.Handled)
                    {
                        SetValue(args.NewValue, diagnostic);
                    }
                    else
                    {
                        var coercedValue = Validator.Coerce(value);
                        SetValue(coercedValue);
                    }
                }
                catch
                {
                    try
                    {
                        // Formats the value in the current display units and parses it back. A
                        // formatter that cannot parse throws, which sends control to the
                        // default-value fallback.
                        var stringValue = Formatter.GetValueAsString(value, DevicePropertyFormatter.DisplayUnits);
                        var parsedValue = Formatter.GetValueFromString(stringValue);

                        SetValue(parsedValue, diagnostic);
                    }
                    catch
                    {
                        SetValue(DefaultValue, diagnostic);
                    }
                }
            }
            finally
            {
                // Force the setting error event if we couldn't find a way to set a valid value
                Coerced = suppressErrorGeneration;
                // Records the value after any null replacement. The Try* callers overwrite this
                // afterwards with the original input.
                RawValue = value;
            }
        }

        // Internal diagnostic setting value for DC access only
        internal void SetDiagnosticValue(object value)
        {
            SetValue(value, true);
        }

        private async ValueTask NotifyValueReceived(bool diagnostic, object previous)
        {
            if (ValueReceived != null)
            {
                // Nothing is built and the wait signal is not set when there are no ValueReceived
                // subscribers.
                var args = new DevicePropertyValueReceivedEventArgs(Value, diagnostic, previous);

                // Reading Dependencies can trigger the lazy re-sort. Values are snapshotted per
                // dependency id at notification time.
                foreach (IDeviceProperty dependency in Dependencies)
                {
                    if (dependency != null)
                    {
                        args.DependencyValues[dependency.GetId()] = dependency.Value;
                    }
                }

                await AsyncEventExtensions.InvokeAsync(ValueReceived, this, args).ConfigureAwait(false);
                // Set only after all handlers have been awaited, so waiters see handlers that have
                // already finished.
                _valueReceivedManualResetEvent.Set();
            }
        }

        public async Task WaitForValueReceivedEvent(TimeSpan timeout)
        {
            await _valueReceivedManualResetEvent.WaitAsync(timeout);
        }

        private void SetDefaultValue()
        {
            // A value type gets its zero value, for example 0 for int or false for bool. Reference
            // types get null.
            Value = Validator.ValueType.IsValueType ? Activator.CreateInstance(Validator.ValueType) : null;
        }
    }
}
