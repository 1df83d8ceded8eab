/*
 * Typed layer over DeviceProperty that casts the stored and default values to T and forwards typed
 * set calls to the untyped base.
 */
using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices.DeviceProperties
{
    public class DeviceProperty<T> : DeviceProperty
    {
        public DeviceProperty(string name, string displayName, Func<Task> queryAction, DevicePropertyValueValidator validator, IDevicePropertyValueFormatter formatter, DevicePropertyUnits devicePropertyUnits)
            : base(name, displayName, queryAction, validator, formatter, devicePropertyUnits)
        {
        }

        /// <summary>
        /// A missing validator becomes a DefaultPropertyValueValidator for T. The formatter lookup
        /// receives the validator argument as passed, which is null when the default validator was
        /// substituted.
        /// </summary>
        public DeviceProperty(string name, string displayName, string? description, bool advanced = false, Func<Task>? queryFunc = null,
            DevicePropertyValueValidator? validator = null, IDevicePropertyValueFormatter? formatter = null, DevicePropertyUnits? units = null, T defaultValue = default)
            : base(name, displayName, description, queryFunc, validator ?? new DefaultPropertyValueValidator(typeof(T)), formatter ?? ComponentContainer.GetFormatter(validator), units, defaultValue)
        {
            Advanced = advanced;
        }

        /// <summary>
        /// The cast throws if the stored default is not a T. It also throws for a value-type T when
        /// the default is null.
        /// </summary>
        public new T DefaultValue => (T)base.DefaultValue;

        /// <summary>
        /// Same cast rules as DefaultValue. A value that was stored through the untyped base API
        /// must still be a T.
        /// </summary>
        public new T Value => (T)base.Value;

        /// <summary>
        /// Always sets as non-diagnostic, and the change notification runs in the background.
        /// </summary>
        public void SetValue(T value)
        {
            base.SetValue(value);
        }

        public new ValueTask SetValueAsync(T value)
        {
            return base.SetValueAsync(value);
        }

        public new ValueTask<bool> TrySetValueAsync(T value, bool coerce = true, bool diagnostic = false)
        {
            return base.TrySetValueAsync(value, coerce, diagnostic);
        }

        /// <summary>
        /// The base result is discarded, so callers cannot tell a direct set apart from a coerced
        /// or rejected one.
        /// </summary>
        public new void TrySetValue(T value, bool coerce = true, bool diagnostic = false)
        {
            base.TrySetValue(value, coerce, diagnostic);
        }
    }
}
