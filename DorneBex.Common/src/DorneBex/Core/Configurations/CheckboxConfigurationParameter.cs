/*
 * Describes check-box configuration parameters: a checked state plus the texts shown for the
 * checked and unchecked states, which default to ON and OFF. The generic subclass adds an
 * identifier of any type, set once through its constructor and passed with the other arguments to
 * the base.
 */
namespace DorneBex.Core.Configurations
{
    public class CheckboxConfigurationParameter : ConfigurationParameter
    {
        public CheckboxConfigurationParameter(DeviceConfiguration parent,
            string displayName = null, bool isChecked = false,
            string checkedName = "ON",
            string uncheckedName = "OFF")
            : base(parent, ConfigurationParameterType.CheckBox)
        {
            // displayName may stay null; it is stored as given.
            DisplayName = displayName;
            IsChecked = isChecked;
            CheckedText = checkedName;
            UncheckedText = uncheckedName;
        }

        public string CheckedText { get; set; }

        public bool IsChecked { get; set; }

        public string UncheckedText { get; set; }
    }

    public class CheckboxConfigurationParameter<T> : CheckboxConfigurationParameter
    {
        public CheckboxConfigurationParameter(DeviceConfiguration parent, T id,
            string displayName = null, bool isChecked = false, string checkedName = "ON", string uncheckedName = "OFF")
            : base(parent, displayName, isChecked, checkedName, uncheckedName)
        {
            ID = id;
        }

        /// <summary>
        /// The private setter means only the constructor assigns the identifier.
        /// </summary>
        public T ID { get; private set; }
    }
}
