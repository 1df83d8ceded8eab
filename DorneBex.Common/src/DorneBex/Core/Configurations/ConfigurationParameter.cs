/*
 * Base for all configuration parameters: it holds the owning device configuration, a parameter
 * type fixed at construction, a display name, a lazily built description and an editable flag.
 * Subclasses can supply the description late by overriding OnGetDescription and can add extra
 * description pairs through GetAdditionalDescriptions. Changing IsEditable raises
 * IsEditableChanged.
 */
using System;
using System.Collections.Generic;

namespace DorneBex.Core.Configurations
{
    public abstract class ConfigurationParameter
    {
        private string _description;
        private bool _isEditable = true;

        protected ConfigurationParameter(DeviceConfiguration parent, ConfigurationParameterType type)
        {
            Parent = parent;
            Type = type;
        }

        public string Description
        {
            // While the stored value is null, each read calls OnGetDescription again; the first
            // non-null result is cached. Setting null brings the lookup back.
            get => _description ?? (_description = OnGetDescription());
            set => _description = value;
        }

        public string DisplayName { get; set; }

        public bool IsEditable
        {
            get => _isEditable;
            // Only the assembly or subclasses can set it, and the event fires only on a real
            // change.
            protected internal set
            {
                if (_isEditable != value)
                {
                    _isEditable = value;
                    RaiseIsEditableChanged();
                }
            }
        }

        public ConfigurationParameterType Type { get; private set; }

        protected DeviceConfiguration Parent { get; }

        public event EventHandler IsEditableChanged;

        public virtual List<Tuple<string, string>> GetAdditionalDescriptions()
        {
            return null;
        }

        /// <summary>
        /// A virtual method used to allow for configuration parameters to define their own description later than initial creation
        /// </summary>
        protected virtual string OnGetDescription()
        {
            return null;
        }

        protected virtual void RaiseIsEditableChanged()
        {
            IsEditableChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
