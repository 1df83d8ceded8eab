/*
 * Defines pick-list items whose equality depends on the wrapped Item, a typed item variant, and
 * the pick-list parameter that holds the available items and the selection with change events. It
 * also defines the arguments for a pre-commit preview. RaisePreCommitSelectionChanged lets
 * handlers inspect a proposed selection and attach a warning, which comes back through the out
 * parameter. It never changes SelectedItem itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorneBex.Gis.Devices.Configurations
{
    public class PickListItem
    {
        #region Constructors
        public PickListItem(object item, string displayName) {
            this.Item = item;
            this.DisplayName = displayName;
            // Items are selectable by default, and only subclasses can change this.
            IsSelectable = true;
        }

        #endregion Constructors

        #region Properties

        public string Description { get; set; }

        public string DisplayName { get; }

        public bool IsSelectable { get; protected set; }

        public object Item { get; }

        #endregion Properties

        #region Methods

        public override bool Equals(object obj) {
            if (obj is null) {
                return false;
            }

            if (ReferenceEquals(this, obj)) {
                return true;
            }

            // Requires the exact runtime type, so a PickListItem<int> and a plain PickListItem
            // wrapping the same value are not equal.
            if (obj.GetType() != this.GetType()) {
                return false;
            }

            return Equals((PickListItem)obj);
        }

        public override int GetHashCode() {
            // Hashes the wrapped item, which agrees with Equals; a null item hashes to 0.
            return Item == null ? 0 : Item.GetHashCode();
        }

        protected bool Equals(PickListItem other) {
            // object.Equals handles nulls and compares boxed values by value, so two items that
            // each wrap a boxed 3 are equal.
            return object.Equals(Item, other.Item);
        }

        #endregion Methods
    }

    public class PickListItem<T> : PickListItem
    {
        #region Constructors
        public PickListItem(T item, string displayName) : base(item, displayName) {
            // The base keeps the boxed copy for untyped access, while this hiding property returns
            // the typed value.
            this.Item = item;
        }

        #endregion Constructors

        #region Properties

        public new T Item { get; }

        #endregion Properties

    }

    public class PickListConfigurationParameter : ConfigurationParameter
    {
        #region Fields

        private PickListItem _selectedItem;

        #endregion Fields

        #region Constructors
        /// <summary>
        /// The selection is set before the list and is not checked against it. AvailableItems is
        /// assigned directly, so AvailableItemsChanged is not raised. selectableItems must not be
        /// null.
        /// </summary>
        public PickListConfigurationParameter(PickListItem selectedItem, IEnumerable<PickListItem> selectableItems) : base(ConfigurationParameterType.PickList) {
            this.SelectedItem = selectedItem;
            this.AvailableItems = selectableItems.ToList();
        }
        protected PickListConfigurationParameter() : base(ConfigurationParameterType.PickList) {
        }
        #endregion Constructors

        #region Events

        public event EventHandler SelectedItemChanged;

        public event EventHandler AvailableItemsChanged;

        public event EventHandler<PreviewSelectionArgs> PreCommitSelectionChanged;
        #endregion Events


        #region Properties

        /// <summary>
        /// Virtual so that EnumPickListConfigurationParameter can compute the list on each read.
        /// </summary>
        public virtual IList<PickListItem> AvailableItems { get; protected set; }

        public PickListItem SelectedItem {
            get {
                return this._selectedItem;
            }
            set {
                // PickListItem does not overload !=, so this compares references: assigning a
                // different instance that is equal by Item still replaces the selection and raises
                // SelectedItemChanged.
                if (value != _selectedItem) {
                    _selectedItem = value;

                    this.SelectedItemChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        #endregion Properties



        #region Methods

        /// <summary>
        /// Replaces the list and always raises AvailableItemsChanged. SelectedItem is left alone,
        /// so it can refer to an item that is no longer listed.
        /// </summary>
        public void SetAvailableItems(IList<PickListItem> newAvailableItems) {
            AvailableItems = newAvailableItems;
            RaiseAvailableItemsChanged();
        }

        internal protected virtual void RaiseAvailableItemsChanged() {
            AvailableItemsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void RaisePreCommitSelectionChanged(object selection, object original, bool isUndo, out PreviewSelectionArgs.UserWarningContents userWarning) {
            var args = new PreviewSelectionArgs(selection, original, isUndo);
            this.PreCommitSelectionChanged?.Invoke(this, args);
            // Stays null when no handler is attached or no handler adds a warning.
            userWarning = args.UserWarning;
        }


        #endregion Methods
    }

    public class PreviewSelectionArgs : EventArgs
    {
        #region Constructors
        public PreviewSelectionArgs(object selection, object original, bool isUndo) {
            this.IsUndo = isUndo;
            Original = original;
            Selection = selection;
        }
        #endregion Constructors

        #region Properties

        public bool IsUndo { get; set; }

        public object Original { get; set; }

        public object Selection { get; set; }

        public UserWarningContents UserWarning { get; private set; }

        #endregion Properties

        #region Methods

        public void AddUserWarningContents(string message, string caption) {
            // Each call replaces any earlier warning, so the last handler to add one wins.
            this.UserWarning = new UserWarningContents() { Message = message, Caption = caption };
        }
        #endregion Methods

        #region Classes
        public class UserWarningContents
        {
            #region Properties

            public string Caption { get; set; }

            public string Message { get; set; }

            #endregion Properties
        }
        #endregion Classes
    }
}
