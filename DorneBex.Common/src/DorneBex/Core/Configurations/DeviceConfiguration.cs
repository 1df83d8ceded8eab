/*
 * Abstract base for a device's configuration: an integer key, display texts, an enabled flag and
 * its list of parameters, with Refresh and Save to read from and write to a device object. The
 * generic subclass casts the untyped device argument to T and forwards it to typed abstract
 * overloads, so an argument of the wrong type throws InvalidCastException. Equality and hash code
 * use Key and the exact runtime type, which ConfigurationContainer's dictionary relies on to find
 * duplicates.
 */
using System;
using System.Collections.Generic;

namespace DorneBex.Core.Configurations
{
    public abstract class DeviceConfiguration<T> : DeviceConfiguration
    {
        protected DeviceConfiguration(int key)
            : base(key)
        {
        }

        protected DeviceConfiguration(int key, IList<ConfigurationParameter> parameters)
            : base(key,parameters)
        {
        }

        public abstract void Refresh(T configurationDevice);

        public override void Refresh(object configurationDevice)
        {
            Refresh((T) configurationDevice);
        }

        public abstract void Save(T configurationDevice);

        public override void Save(object configurationDevice)
        {
            Save((T) configurationDevice);
        }
    }

    public abstract class DeviceConfiguration
    {
        private bool _isEnabled;

        protected DeviceConfiguration(int key)
            : this(key, null)
        {
        }

        protected DeviceConfiguration(int key, IList<ConfigurationParameter> parameters)
        {
            Key = key;
            // Because _isEnabled starts false, this assignment calls the virtual
            // RaiseIsEnabledChanged from the base constructor, before any subclass constructor has
            // run.
            IsEnabled = true;
            // A null list becomes a new empty list, and the private setter keeps Parameters from
            // ever being null.
            Parameters = parameters ?? new List<ConfigurationParameter>();
        }

        public string Description { get; set; }

        public string DisplayName { get; set; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // Despite its name, this holds the previous value; the event fires only when the
                // new value differs.
                var changed = _isEnabled;
                _isEnabled = value;

                if (changed != _isEnabled)
                {
                    RaiseIsEnabledChanged();
                }
            }
        }

        public int Key { get; }

        public IList<ConfigurationParameter> Parameters { get; private set; }

        public abstract void Refresh(object configurationDevice);

        public abstract void Save(object configurationDevice);

        public override bool Equals(object? obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((DeviceConfiguration) obj);
        }

        public override int GetHashCode()
        {
            return Key;
        }

        public event EventHandler IsEnabledChanged;

        public override string ToString()
        {
            return $"Key: {Key}, Type: {GetType().Name}";
        }

        protected bool Equals(DeviceConfiguration other)
        {
            return Key == other.Key;
        }

        protected virtual void RaiseIsEnabledChanged()
        {
            IsEnabledChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
