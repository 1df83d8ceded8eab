using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorneBex.Wpf.Controls
{
    /// <summary>
    /// This class is used to create toggle switch controls.
    /// </summary>
    public partial class ToggleSwitch : UserControl
    {
        #region Public Fields

        /// <summary>
        /// Identifies the <see cref="ToggleSwitch.LeftText"/> dependency property.
        /// </summary>
        public static DependencyProperty LeftTextProperty =
            DependencyProperty.Register("LeftText", typeof(string), typeof(ToggleSwitch), new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="ToggleSwitch.RightText"/> dependency property.
        /// </summary>
        public static DependencyProperty RightTextProperty =
            DependencyProperty.Register("RightText", typeof(string), typeof(ToggleSwitch), new PropertyMetadata(null));

        /// <summary>
        /// Identifies the <see cref="ToggleSwitch.IsRightOptionSelected"/> dependency property.
        /// </summary>
        public static DependencyProperty IsRightOptionSelectedProperty =
            DependencyProperty.Register("IsRightOptionSelected", typeof(bool), typeof(ToggleSwitch),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnRightOptionChanged));

        /// <summary>
        /// Identifies the <see cref="ToggleSwitch.IsLeftOptionSelected"/> dependency property.
        /// </summary>
        public static DependencyProperty IsLeftOptionSelectedProperty =
            DependencyProperty.Register("IsLeftOptionSelected", typeof(bool), typeof(ToggleSwitch),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnLeftOptionChanged));

        /// <summary>
        /// Identifies the <see cref="ToggleSwitch.Command"/> dependency property.
        /// </summary>
        public static DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(ToggleSwitch), new PropertyMetadata(null));

        #endregion Public Fields

        #region Public Constructors

        /// <summary>
        /// Registers the control instance. The metadata defaults leave both options false, so the
        /// constructor sets the starting state afterwards.
        /// </summary>
        public ToggleSwitch()
        {
            InitializeComponent();

            IsLeftOptionSelected = false;
            // Sets the right option after the left one. This change fires OnRightOptionChanged,
            // which writes false to the left option. That matches the value already there, so the
            // switch starts with the right option selected and the two flags opposite.
            IsRightOptionSelected = true;
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Gets and sets the Command.
        /// </summary>
        public ICommand Command
        {
            get
            {
                return (ICommand)GetValue(CommandProperty);
            }
            set
            {
                SetValue(CommandProperty, value);
            }
        }

        /// <summary>
        /// Gets and sets whether the left option is selected.
        /// </summary>
        public bool IsLeftOptionSelected
        {
            get
            {
                return (bool)GetValue(IsLeftOptionSelectedProperty);
            }
            set
            {
                // SetCurrentValue changes the value without replacing a binding. The change
                // callbacks call this setter, so a two-way binding on the other option keeps
                // working after a toggle.
                SetCurrentValue(IsLeftOptionSelectedProperty, value);
            }
        }

        /// <summary>
        /// Gets and sets whether the right option is selected.
        /// </summary>
        public bool IsRightOptionSelected
        {
            get
            {
                return (bool)GetValue(IsRightOptionSelectedProperty);
            }
            set
            {
                SetCurrentValue(IsRightOptionSelectedProperty, value);
            }
        }

        /// <summary>
        /// Gets and sets the text of the left option.
        /// </summary>
        public string LeftText
        {
            get { return (string)GetValue(LeftTextProperty); }
            set { SetValue(LeftTextProperty, value); }
        }

        /// <summary>
        /// Gets and sets the text of the right option.
        /// </summary>
        public string RightText
        {
            get { return (string)GetValue(RightTextProperty); }
            set { SetValue(RightTextProperty, value); }
        }

        #endregion Public Properties

        #region Private Methods

        /// <summary>
        /// Each option's callback writes the negation into the other option, so the two flags
        /// always stay opposite. The loop ends because writing a value equal to the current one
        /// raises no further change callback.
        /// </summary>
        private static void OnLeftOptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var toggleSwitch = (ToggleSwitch)d;

            toggleSwitch.HandleLeftOptionSelectionChange(e);
        }

        private static void OnRightOptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var toggleSwitch = (ToggleSwitch)d;

            toggleSwitch.HandleRightOptionSelectionChange(e);
        }

        private void HandleLeftOptionSelectionChange(DependencyPropertyChangedEventArgs changedArgs)
        {
            // If true is set on the left option, the right option becomes false. Its callback then
            // writes true to the left option, which is already true, so nothing further fires.
            IsRightOptionSelected = !(bool)changedArgs.NewValue;
        }

        private void HandleRightOptionSelectionChange(DependencyPropertyChangedEventArgs changedArgs)
        {
            IsLeftOptionSelected = !(bool)changedArgs.NewValue;
        }

        #endregion Private Methods
    }
}
