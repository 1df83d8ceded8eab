/*
 * Base for one editable setting of a configuration. It fixes its kind at construction and holds a
 * display name, a lazily obtained description, and editable and visible flags that raise change
 * events. It also holds a list of ButtonParts. Subclasses supply validation, descriptions and
 * extra description pairs through the virtual methods.
 */
using System;
using System.Collections.Generic;
using Resources = DorneBex.Gis.Properties.Resources;

namespace DorneBex.Gis.Devices.Configurations
{
    public abstract class ConfigurationParameter
    {
        #region Fields

        private string _description;
        private bool _isEditable = true;
        private bool _isVisible = true;

        /// <summary>
        /// A public mutable list that starts empty; callers add buttons to it directly.
        /// </summary>
        public List<ButtonPart> ButtonParts = new List<ButtonPart>();

        #endregion Fields

        #region Constructors

        protected ConfigurationParameter(ConfigurationParameterType type) {
            Type = type;
        }
        #endregion Constructors

        #region Properties

        /// <summary>
        /// When no description has been stored, the getter asks OnGetDescription and caches a
        /// non-null answer. Because the default returns null, the call repeats on each read until a
        /// value appears, and setting null re-enables the lookup.
        /// </summary>
        public string Description { get => _description ?? (_description = OnGetDescription()); set => _description = value; }

        public string DisplayName { get; set; }

        public bool IsEditable {
            get { return _isEditable; }
            // Raises IsEditableChanged only on an actual change, and only derived or same-assembly
            // code can set it.
            protected internal set { if (_isEditable != value) { _isEditable = value; RaiseIsEditableChanged(); } }
        }

        public bool IsVisible {
            get { return _isVisible; }
            // Unlike IsEditable, this raises IsVisibleChanged on every set, even when the value is
            // unchanged.
            set { _isVisible = value; RaiseIsVisibleChanged(); }
        }

        public ConfigurationParameterType Type { get; }

        #endregion Properties

        #region Events
        public event EventHandler IsEditableChanged;
        public event EventHandler IsVisibleChanged;

        #endregion Events

        #region Methods

        /// <summary>
        /// The default is null rather than an empty list, so callers must check for null.
        /// </summary>
        public virtual List<Tuple<string, string>> GetAdditionalDescriptions() {
            return null;
        }

        public virtual bool Validate() {
            return true;
        }

        protected virtual string OnGetDescription() {
            return null;
        }

        protected virtual void RaiseIsEditableChanged() {
            IsEditableChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseIsVisibleChanged() {
            IsVisibleChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion Methods
    }
}
