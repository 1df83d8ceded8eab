/*
 * A pick list whose items are the values of enum type T. Display strings are built once per
 * instance from GetDisplayValue. Each read of AvailableItems rebuilds the items through SortItems,
 * GetDescription and IsEligible, but returns the previous list instance when the same items come
 * out. Helper methods convert between T, ints, display strings and enum names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorneBex.Gis.Devices.Configurations
{
    public abstract class EnumPickListConfigurationParameter<T> : PickListConfigurationParameter where T : struct
    {
        #region Fields

        /// <summary>
        /// Built on first use by CreateDisplayValues and reused after that.
        /// </summary>
        private IReadOnlyDictionary<string, T> _displayValues;
        /// <summary>
        /// Holds the last list returned, so repeated reads hand back the same instance while its
        /// contents are unchanged.
        /// </summary>
        protected IList<PickListItem> _availableItems;
        #endregion Fields

        #region Constructors

        /// <summary>
        /// The virtual AvailableItems runs here before any derived constructor body, so overrides
        /// of GetDisplayValue, IsEligible and similar methods see derived fields still unset. If no
        /// item matches, SelectedItem stays null.
        /// </summary>
        protected EnumPickListConfigurationParameter(ReceiverConfiguration parent, T selectedItem) {
            foreach (var item in AvailableItems) {
                if (item.Item.Equals(selectedItem)) {
                    SelectedItem = item;

                    return;
                }
            }
        }

        protected EnumPickListConfigurationParameter(ReceiverConfiguration parent) {

        }

        #endregion Constructors

        #region Properties

        public sealed override IList<PickListItem> AvailableItems {
            get {
                var availableItems = new List<PickListItem>();
                var displayValues = DisplayValues.ToList();

                // SortItems may reorder the list in place; the default keeps the dictionary's
                // enumeration order.
                SortItems(displayValues);

                foreach (var displayValue in displayValues) {
                    var item = new PickListItem(displayValue.Value, displayValue.Key);
                    item.Description = GetDescription(displayValue.Value);

                    if (IsEligible(item, displayValue.Value)) {
                        availableItems.Add(item);
                    }
                }

                // Replaces the cached list when the counts differ, including the first call when
                // the cache is null, or when some new item is missing from it. PickListItem
                // equality compares only Item, so a new order or new descriptions alone keep the
                // old list. Example: old [A, B] and new [B, A] keep the old list.
                if (availableItems.Count != _availableItems?.Count || !availableItems.All(x => _availableItems.Contains(x))) {
                    _availableItems = availableItems;
                }

                return _availableItems;
            }
            protected set {
                _availableItems = value;
            }
        }

        public IReadOnlyDictionary<string, T> DisplayValues {
            get {
                return _displayValues ?? (_displayValues = CreateDisplayValues());
            }
        }

        /// <summary>
        /// Enum.GetValues throws ArgumentException unless T is an enum type.
        /// </summary>
        protected IReadOnlyList<T> Types { get { return Enum.GetValues(typeof(T)).Cast<T>().ToList(); } }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Linear scan of the display strings; when none maps to the value, the enum's own name is
        /// returned.
        /// </summary>
        public string ConvertToDisplay(T type) {
            foreach (var item in DisplayValues) {
                if (type.Equals(item.Value))
                    return item.Key;
            }

            return type.ToString();
        }

        /// <summary>
        /// Pairs each display name with its description and skips items that have no description.
        /// </summary>
        public override List<Tuple<string, string>> GetAdditionalDescriptions() {
            return AvailableItems.Where(item => !string.IsNullOrEmpty(item.Description)).Select(item => new Tuple<string, string>(item.DisplayName, item.Description)).ToList();
        }

        /// <summary>
        /// Returns null when the value is not among the eligible items.
        /// </summary>
        public PickListItem GetItem(T enumValue) {
            return AvailableItems.FirstOrDefault(item => enumValue.Equals(item.Item));
        }
        /// <summary>
        /// Ints pass straight through. Strings are tried in this order: empty gives null, numeric
        /// text is parsed, and otherwise the text is resolved to T through display strings or enum
        /// names. Any other value goes through Convert.ToInt32 and gives null on failure, so a null
        /// value yields 0, because Convert.ToInt32 maps null to zero.
        /// </summary>
        public int? GetValueAsInt(object value) {
            if (value is int i) {
                return i;
            }

            if (value is string val) {
                if (string.IsNullOrEmpty(val)) {
                    return null;
                }

                if (int.TryParse(val, out var result)) {
                    return result;
                }

                if (!(GetValueFromString(val) is T type)) {
                    return null;
                }

                return Convert.ToInt32(type);
            }

            try {
                return Convert.ToInt32(value);
            }
            catch (Exception) {
                return null;
            }
        }
        public string GetValueAsString(object value) {
            if (value is T) {
                var type = (T)value;

                return ConvertToDisplay(type);
            }

            if (value is int) {
                // Unboxing a boxed int to T succeeds only when T's underlying type is int;
                // otherwise it throws InvalidCastException.
                var type = (T)(object)(int)value;

                return ConvertToDisplay(type);
            }

            // Strings come back unchanged; any other type gives null.
            return value as string;
        }

        public object GetValueFromInt(int value) {
            return (T)(object)value;
        }

        /// <summary>
        /// Tries an exact display-string key first, then a case-insensitive enum name, then an
        /// integer. A null argument makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public object GetValueFromString(string value) {
            if (DisplayValues.ContainsKey(value)) {
                return DisplayValues[value];
            }

            if (Enum.TryParse<T>(value, true, out var result)) {
                return result;
            }

            if (int.TryParse(value, out var intResult)) {
                return (T)(object)intResult;
            }

            return null;
        }

        public void Select(T enumValue) {
            // A value that is not available sets SelectedItem to null.
            SelectedItem = GetItem(enumValue);
        }
        protected virtual IReadOnlyDictionary<string, T> CreateDisplayValues() {
            var result = new Dictionary<string, T>();

            foreach (var type in Types) {
                var displayValue = GetDisplayValue(type);

                // Add throws ArgumentException if GetDisplayValue returns the same string for two
                // enum values.
                result.Add(displayValue, type);
            }

            return result;
        }

        protected abstract string GetDisplayValue(T type);

        protected virtual string GetDescription(T value) {
            return null;
        }

        /// <summary>
        /// The default accepts every value.
        /// </summary>
        protected virtual bool IsEligible(PickListItem value, T enumValue) {
            return true;
        }

        protected virtual void SortItems(List<KeyValuePair<string, T>> displayValues) {
            // Do Nothing
        }

        #endregion Methods
    }
}
