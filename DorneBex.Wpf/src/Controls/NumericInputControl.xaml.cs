using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorneBex.Wpf.Controls;

/// <summary> Interaction logic for NumericInputControl.xaml. </summary>
public partial class NumericInputControl : UserControl
{
    /// <summary>
    /// Identifies the <see cref="Description"/> dependency property.
    /// </summary>
    public static DependencyProperty DescriptionProperty = DependencyProperty.Register("Description", typeof(string), typeof(NumericInputControl),
        new FrameworkPropertyMetadata(null, OnDescriptionChanged));

    /// <summary>
    /// Identifies the <see cref="Error"/> dependency property.
    /// </summary>
    public static DependencyProperty ErrorProperty = DependencyProperty.Register("Error", typeof(string), typeof(NumericInputControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnErrorChanged));

    /// <summary>
    /// Identifies the <see cref="ShowError"/> dependency property.
    /// </summary>
    public static DependencyProperty ShowErrorProperty = DependencyProperty.Register("ShowError", typeof(bool), typeof(NumericInputControl),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnShowErrorChanged));

    /// <summary>
    /// Identifies the <see cref="Value"/> dependency property.
    /// </summary>
    public static DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(string), typeof(NumericInputControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

    /// <summary>
    /// Identifies the <see cref="MaxValue"/> dependency property.
    /// </summary>
    public static DependencyProperty MaxValueProperty = DependencyProperty.Register("MaxValue", typeof(int), typeof(NumericInputControl),
        new PropertyMetadata(int.MaxValue, OnMaxValueChanged));

    /// <summary>
    /// Identifies the <see cref="MinValue"/> dependency property.
    /// </summary>
    public static DependencyProperty MinValueProperty = DependencyProperty.Register("MinValue", typeof(int), typeof(NumericInputControl),
        new PropertyMetadata(0, OnMinValueChanged));

    /// <summary>
    /// Identifies the <see cref="ChangeMagnitude"/> dependency property.
    /// </summary>
    public static DependencyProperty ChangeMagnitudeProperty = DependencyProperty.Register("ChangeMagnitude", typeof(int?), typeof(NumericInputControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Identifies the <see cref="CheckStateCommand"/> dependency property.
    /// </summary>
    public static DependencyProperty CheckStateCommandProperty = DependencyProperty.Register("CheckStateCommand", typeof(ICommand), typeof(NumericInputControl),
        new PropertyMetadata(null));

    /// <summary>
    /// Identifies the <see cref="DecrementCommand"/> dependency property.
    /// </summary>
    public static DependencyProperty DecrementCommandProperty = DependencyProperty.Register("DecrementCommand", typeof(ICommand), typeof(NumericInputControl),
        new PropertyMetadata(null));

    /// <summary>
    /// Identifies the <see cref="IncrementCommand"/> dependency property.
    /// </summary>
    public static DependencyProperty IncrementCommandProperty = DependencyProperty.Register("IncrementCommand", typeof(ICommand), typeof(NumericInputControl),
        new PropertyMetadata(null));

    /// <summary>
    /// Identifies the LastValidValue dependency property.
    /// </summary>
    public static DependencyProperty LastValidValueProperty = DependencyProperty.Register("LastValidValue", typeof(int), typeof(NumericInputControl),
        new PropertyMetadata(0));

    /// <summary>
    /// Identifies the <see cref="NumberControlHeight"/> dependency property.
    /// </summary>
    public static DependencyProperty NumberControlHeightProperty = DependencyProperty.Register("NumberControlHeight", typeof(GridLength), typeof(NumericInputControl),
        new PropertyMetadata(default(GridLength)));

    /// <summary>
    /// Identifies the <see cref="TextBoxWidth"/> dependency property.
    /// </summary>
    public static DependencyProperty TextBoxWidthProperty = DependencyProperty.Register("TextBoxWidth", typeof(double), typeof(NumericInputControl),
        new PropertyMetadata(double.NaN));

    /// <summary>
    /// Value is incremented/decremented by this value.
    /// </summary>
    private int _changeMagnitude = 1;

    /// <summary>
    /// Max Value of the control.
    /// </summary>
    private int _maxValue;

    /// <summary>
    /// Min value of the control.
    /// </summary>
    private int _minValue;

    /// <summary>
    /// The mouse button has been released.
    /// </summary>
    private bool _mouseUp;

    /// <summary>
    /// Signals the worker thread that the mouse button has been released.
    /// </summary>
    private readonly AutoResetEvent _mouseUpEvent = new(false);

    /// <summary>
    /// Error found; kept apart from the ShowError property.
    /// </summary>
    private bool _showError;

    /// <summary>
    /// Value to start at when creating the UserControl.
    /// </summary>
    private int _startValue;

    /// <summary>
    /// Value was incremented in a thread.
    /// </summary>
    private bool _threadIncremented;

    /// <summary>
    /// Change magnitude should be 1 unless it is increment or decrement is held down.
    /// </summary>
    private bool _userDefinedMagnitude;

    /// <summary>
    /// Create a new instance of this control.
    /// </summary>
    public NumericInputControl()
    {
        // Sets a 30pt font on every instance, so a FontSize set in XAML or a style overrides it
        // only as a local value set after construction.
        InitializeComponent();
        FontSize = 30;
        // -1 marks "no value yet"; UpdateTextboxWidth swaps it for MaxValue the first time
        // MaxValue changes.
        LastValidValue = -1;

        // The description and error row stays hidden until a Description, Error or ShowError
        // change calls UpdateSubtextVisibility.
        SubTextGrid.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Optional values to alter the change the magnitude of each click.
    /// Magnitude is greater than one if the mouse is held down.
    /// </summary>
    public int? ChangeMagnitude
    {
        get => (int?)GetValue(ChangeMagnitudeProperty);
        set => SetValue(ChangeMagnitudeProperty, value);
    }

    /// <summary>
    /// Command that will be called when the value is changed.
    /// </summary>
    public ICommand CheckStateCommand
    {
        get => (ICommand)GetValue(CheckStateCommandProperty);
        set => SetValue(CheckStateCommandProperty, value);
    }

    /// <summary>
    /// Command fired when the decrement button is clicked.
    /// </summary>
    public ICommand DecrementCommand
    {
        get => (ICommand)GetValue(DecrementCommandProperty);
        set => SetValue(DecrementCommandProperty, value);
    }


    /// <summary>
    /// Text shown under the number while there is no error, and also used as the error text when
    /// ShowError is set with an empty Error.
    /// </summary>
    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    /// <summary>
    /// Custom Error Text.
    /// </summary>
    public string Error
    {
        get => (string)GetValue(ErrorProperty);
        set => SetValue(ErrorProperty, value);
    }

    /// <summary>
    /// Command fired when the increment button is clicked.
    /// </summary>
    public ICommand IncrementCommand
    {
        get => (ICommand)GetValue(IncrementCommandProperty);
        set => SetValue(IncrementCommandProperty, value);
    }

    /// <summary>
    /// The max value the control can go.
    /// </summary>
    public int MaxValue
    {
        get => (int)GetValue(MaxValueProperty);
        set => SetValue(MaxValueProperty, value);
    }

    /// <summary>
    /// The minimum value the control can take.
    /// </summary>
    public int MinValue
    {
        get => (int)GetValue(MinValueProperty);
        set => SetValue(MinValueProperty, value);
    }

    /// <summary>
    /// The height of the numeric control. The description is outside the height.
    /// </summary>
    public GridLength NumberControlHeight
    {
        get => (GridLength)GetValue(NumberControlHeightProperty);
        set => SetValue(NumberControlHeightProperty, value);
    }

    /// <summary>
    /// Show error state.
    /// </summary>
    public bool ShowError
    {
        get => (bool)GetValue(ShowErrorProperty);
        set => SetValue(ShowErrorProperty, value);
    }

    /// <summary>
    /// The width of the text in the content area.
    /// </summary>
    public double TextBoxWidth
    {
        get => (double)GetValue(TextBoxWidthProperty);
        set => SetValue(TextBoxWidthProperty, value);
    }

    /// <summary>
    /// Current Value.
    /// </summary>
    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>
    /// The last valid value the user changed. This is important to keep track of in case of an error.
    /// </summary>
    private int LastValidValue
    {
        get => (int)GetValue(LastValidValueProperty);
        set => SetValue(LastValidValueProperty, value);
    }

    /// <summary>
    /// Checks if all characters are numeric.
    /// </summary>
    /// <param name="str"></param>
    /// <returns></returns>
    public static bool AreAllValidNumericChars(string str)
    {
        return str.All(char.IsNumber);
    }

    /// <summary>
    /// When the description changes.
    /// </summary>
    /// <param name="d"></param>
    /// <param name="e"></param>
    private static void OnDescriptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if(d is NumericInputControl numericInputControl)
        {
            numericInputControl.UpdateSubtextVisibility();
        }
    }

    /// <summary>
    /// When the error changes.
    /// </summary>
    /// <param name="d"></param>
    /// <param name="e"></param>
    private static void OnErrorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if(d is NumericInputControl numericInputControl)
        {
            numericInputControl.UpdateSubtextVisibility();
        }
    }

    /// <summary>
    /// Called when the Max Value has been changed.
    /// </summary>
    /// <param name="d"></param>
    /// <param name="e"></param>
    private static void OnMaxValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if(d is NumericInputControl numericInputControl)
        {
            numericInputControl.UpdateTextboxWidth();
            // The limits moved, so the current text is checked again; a value that was in range
            // may now be out of range.
            numericInputControl.CheckState(numericInputControl.Value, null);
        }
    }

    /// <summary>
    /// Called when the Max Min Value has been changed.
    /// </summary>
    /// <param name="d"></param>
    /// <param name="dependencyPropertyChangedEventArgs"></param>
    private static void OnMinValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
    {
        if(d is NumericInputControl numericInputControl)
        {
            // The current text is checked again against the new lower limit.
            numericInputControl.CheckState(numericInputControl.Value, null);
        }
    }

    /// <summary>
    /// When the error changes.
    /// </summary>
    /// <param name="d"></param>
    /// <param name="e"></param>
    private static void OnShowErrorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if(d is NumericInputControl numericInputControl)
        {
            numericInputControl.UpdateSubtextVisibility();
        }
    }

    /// <summary>
    /// Called when the value has been changed from the textbox.
    /// </summary>
    /// <param name="d"></param>
    /// <param name="e"></param>
    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if(d is NumericInputControl numericInputControl)
        {
            numericInputControl.HandleValueChangedEvent(e);
        }
    }

    /// <summary>
    /// Called when the value has been changed.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs> ValueChanged;

    /// <summary>
    /// Called when the textbox value has been changed or text put in from values that are not the up or down buttons (including binding).
    /// </summary>
    private void CheckState(string newValue, string oldValue)
    {
        // changes have taken place - need to check if the new value is within min and max values
        if(CheckStateCommand != null)
        {
            if(CheckStateCommand.CanExecute(null))
            {
                CheckStateCommand.Execute(null);
            }
        }
        else
        {
            // Empty, non-numeric or out-of-int-range text fails to parse and sets the error flag
            // while leaving LastValidValue unchanged.
            if(int.TryParse(newValue, out var val))
            {
                // check value compared to limits
                if(val > MaxValue)
                {
                    // Out-of-range input is clamped only in LastValidValue; the text shown keeps
                    // what the user typed.
                    LastValidValue = MaxValue;
                    _showError = true;
                }
                else if(val < MinValue)
                {
                    _showError = true;
                    LastValidValue = MinValue;
                }
                else
                {
                    LastValidValue = val;
                    _showError = false;
                }
            }
            else
            {
                _showError = true;
            }
        }

        // propagate event outwards
        ValueChanged?.Invoke(this, new ValueChangedEventArgs(newValue, oldValue));
    }

    /// <summary>
    /// Describes the type of change to perform.
    /// </summary>
    private enum ChangeType
    {
        /// <summary>
        /// Increment the value.
        /// </summary>
        Increment,

        /// <summary>
        /// Decrement the value.
        /// </summary>
        Decrement
    }

    /// <summary>
    /// Work thread for decrementing.
    /// </summary>
    private void DecrementDoWork(object sender, DoWorkEventArgs e)
    {
        DoIncrementWork(ChangeType.Decrement);
    }

    /// <summary>
    /// When the decrement button has been pushed down.
    /// </summary>
    private void DecrementMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the preview handled keeps the button from taking the press, so its own Click
        // handler does not fire from this press.
        e.Handled = true;

        if(DecrementCommand != null)
        {
            if(DecrementCommand.CanExecute(null))
            {
                DecrementCommand.Execute(null);
            }

            // A bound command replaces the built-in stepping entirely: no mouse capture and no
            // repeat worker.
            return;
        }

        if(sender is FrameworkElement button)
        {
            // Capture keeps the release event coming to this button even if the pointer leaves it
            // while held.
            button.CaptureMouse();
        }

        _mouseUp = false;

        // get the Max and Min Values from the User Control. Using local variables for speed.
        _maxValue = MaxValue;
        _minValue = MinValue;
        // These copies are read by the worker thread, which cannot touch dependency properties
        // directly.
        _startValue = LastValidValue;

        // Unlike IncrementMouseDown, this does not refresh _userDefinedMagnitude, so the value
        // left by the last increment press is used.
        var worker = new BackgroundWorker();
        worker.DoWork += DecrementDoWork;
        worker.RunWorkerAsync();
    }

    /// <summary>
    /// Called when decrement button has been released.
    /// </summary>
    private void DecrementMouseUp(object sender, MouseButtonEventArgs e)
    {
    }

    /// <summary>
    /// Called when decrement button has been pressed, or when magnitude is applied.
    /// </summary>
    private void DecrementValue()
    {
        if(ChangeMagnitude != null)
        {
            _changeMagnitude = (int)ChangeMagnitude;
        }

        var original = LastValidValue;

        // While either error flag is set, no step is taken here; the correction below moves one
        // step away from the clamped value instead.
        if(!ShowError && !_showError)
        {
            LastValidValue -= _changeMagnitude;
        }

        // Going below MinValue wraps round to MaxValue.
        if(LastValidValue < MinValue)
        {
            LastValidValue = MaxValue;
        }

        // Catches the case where no step was taken above. Example: an error clamped LastValidValue
        // to 5 with magnitude 1, so the value becomes 4.
        if(LastValidValue == original)
        {
            LastValidValue -= _changeMagnitude;
            if(LastValidValue < MinValue)
            {
                LastValidValue = MaxValue;
            }
        }

        // Writing Value runs OnValueChanged, which runs CheckState and raises ValueChanged.
        Value = LastValidValue.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Does the work on a separate thread.
    /// </summary>
    private void DoIncrementWork(ChangeType type)
    {
        // The release handler reads this flag to decide whether the release still needs a single
        // step of its own.
        _threadIncremented = false;

        if(_userDefinedMagnitude)
        {
            // wait before the next step
            _mouseUpEvent.WaitOne(450);
            // With a caller-set magnitude, the step stays fixed and repeats every 450 ms until
            // release.
            while(!_mouseUp)
            {
                switch(type)
                {
                    case ChangeType.Increment:
                        // Every change of a dependency property has to be marshalled to the UI
                        // thread.
                        Dispatcher.Invoke(IncrementValue);
                        break;
                    case ChangeType.Decrement:
                        Dispatcher.Invoke(DecrementValue);
                        break;
                }

                _threadIncremented = true;

                // wait before the next step
                _mouseUpEvent.WaitOne(450);
            }
        }
        else
        {
            // Counts the steps of 1 up to the next multiple of 10, adding 10 more when fewer than
            // 6 remain. Example: start 23 gives 30-23 = 7; start 27 gives 3 + 10 = 13.
            var count = _startValue / 10;
            count *= 10;
            count += 10;
            count -= _startValue;
            if(count < 6)
            {
                count += 10;
            }

            if(count == 0)
            {
                count = 10;
            }

            // Counts the steps of 10 up to the next multiple of 100, rounded up. Example: start 23
            // gives ceil(77 / 10) = 8.
            var multiplyCount = _startValue / 100;
            multiplyCount *= 100;
            multiplyCount += 100;
            multiplyCount -= _startValue;
            multiplyCount = Convert.ToInt32(Math.Ceiling(multiplyCount / (double)10));
            if(multiplyCount == 0)
            {
                multiplyCount = 10;
            }

            // Holding always begins at single steps.
            _changeMagnitude = 1;
            var waitTime = 600;

            // wait before the first step
            _mouseUpEvent.WaitOne(waitTime);

            while(!_mouseUp)
            {
                // Stage one: single steps every 440 ms; stage two: steps of 10 when the range is
                // wider than 50.
                if(count > 0)
                {
                    waitTime = 440;
                    count--;
                }
                else if(multiplyCount > 1 && _maxValue - _minValue > 50)
                {
                    _changeMagnitude = 10;
                    waitTime = 440;
                    multiplyCount--;
                }
                else if(_maxValue - _minValue > 500)
                {
                    // Stage three: steps of 100 once the range is wider than 500, at the last wait
                    // time used.
                    _changeMagnitude = 100;
                }

                switch(type)
                {
                    case ChangeType.Increment:
                        Dispatcher.Invoke(IncrementValue);
                        break;
                    case ChangeType.Decrement:
                        Dispatcher.Invoke(DecrementValue);
                        break;
                }

                _threadIncremented = true;
                // Keeps the repeat interval from dropping below 200 ms.
                if(waitTime < 200)
                {
                    waitTime = 250;
                }

                // wait before the next step
                _mouseUpEvent.WaitOne(waitTime);
            }
        }
    }

    /// <summary>
    /// Called when the error message textbox has had text changed.
    /// </summary>
    private void ErrorMessageTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateSubtextVisibility();
    }

    /// <summary>
    /// Keep track of the value, send it out, and propagate state checking.
    /// </summary>
    /// <param name="e"></param>
    private void HandleValueChangedEvent(DependencyPropertyChangedEventArgs e)
    {
        CheckState((string)e.NewValue, (string)e.OldValue);
    }

    /// <summary>
    /// Work thread for incrementer.
    /// </summary>
    private void IncrementerDoWork(object sender, DoWorkEventArgs e)
    {
        DoIncrementWork(ChangeType.Increment);
    }

    /// <summary>
    /// When increment button has been pushed down.
    /// </summary>
    private void IncrementMouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if(IncrementCommand != null)
        {
            if(IncrementCommand.CanExecute(null))
            {
                IncrementCommand.Execute(null);
            }

            return;
        }

        if(sender is FrameworkElement button)
        {
            button.CaptureMouse();
        }

        _mouseUp = false;

        // get the Max and Min Values from the User Control. Using local variables for speed.
        _maxValue = MaxValue;
        _minValue = MinValue;
        _startValue = LastValidValue;
        _userDefinedMagnitude = ChangeMagnitude != null;
        if(ChangeMagnitude != null)
        {
            _changeMagnitude = (int)ChangeMagnitude;
        }

        var worker = new BackgroundWorker();
        worker.DoWork += IncrementerDoWork;
        worker.RunWorkerAsync();
    }

    /// <summary>
    /// Called when increent button has been released.
    /// </summary>
    private void IncrementMouseUp(object sender, MouseButtonEventArgs e)
    {
    }

    /// <summary>
    /// Called when increment button has been clicked, or magnitude is applied.
    /// </summary>
    private void IncrementValue()
    {
        if(ChangeMagnitude != null)
        {
            _changeMagnitude = (int)ChangeMagnitude;
        }

        var original = LastValidValue;

        if(!ShowError && !_showError)
        {
            LastValidValue += _changeMagnitude;
        }

        if(LastValidValue > MaxValue)
        {
            LastValidValue = MinValue;
        }

        if(LastValidValue == original)
        {
            LastValidValue += _changeMagnitude;
            if(LastValidValue > MaxValue)
            {
                LastValidValue = MinValue;
            }
        }

        Value = LastValidValue.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Called when decrement button is clicked.
    /// </summary>
    private void OnDecrementClicked(object sender, RoutedEventArgs e)
    {
        _mouseUp = true;
        _mouseUpEvent.Set();
        DecrementValue();
    }

    /// <summary>
    /// Called when increment button is clicked.
    /// </summary>
    private void OnIncrementClicked(object sender, RoutedEventArgs e)
    {
        _mouseUp = true;
        _mouseUpEvent.Set();
        IncrementValue();
    }

    /// <summary>
    /// Called when either the increment or decrement button has been released.
    /// </summary>
    private void OnMouseUp(FrameworkElement button, ChangeType type)
    {
        _mouseUp = true;
        _mouseUpEvent.Set();

        // Resets the step so that the next press starts at 1.
        _changeMagnitude = 1;

        if(button != null)
        {
            button.ReleaseMouseCapture();

            // in case the mouse is held down, we do not want to increment here, since we are already doing that in the thread.
            if(!(button.IsMouseOver && !_threadIncremented))
            {
                return;
            }

            switch(type)
            {
                case ChangeType.Increment:
                    IncrementValue();
                    break;
                case ChangeType.Decrement:
                    DecrementValue();
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Called when the textbox has received a new character.
    /// The only valid dynamic changes are -, 0-9, backspace characters to the textbox
    /// also checks settings for min/max values
    /// </summary>
    private void TextBoxPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // variables
        var txtbox = (TextBox)e.Source;
        // Lets through only characters that char.IsNumber accepts, which includes non-ASCII
        // digits.
        e.Handled = !AreAllValidNumericChars(e.Text);

        // Trimming here changes the text before this character goes in, and the binding pushes
        // that change to Value.
        txtbox.Text = txtbox.Text.Trim();

        if(string.IsNullOrWhiteSpace(e.Text))
        {
            e.Handled = true;
        }

        // A single "-" is accepted only at the start and only when the value does not already
        // contain the culture's negative sign.
        if(e.Handled &&
           !string.IsNullOrWhiteSpace(e.Text) &&
           e.Text == "-" &&
           (Value == null || !Value.Contains(CultureInfo.CurrentCulture.NumberFormat.NegativeSign)) &&
           txtbox.CaretIndex == 0)
        {
            e.Handled = false;
        }

        // Calling the control's own preview handler has no effect on the TextBox, which raised
        // this event.
        base.OnPreviewTextInput(e);
    }

    /// <summary>
    /// Called to update the visibility of the description property or the hover font.
    /// Primary purpose is to figure out whether the Error property should override
    /// the Description property.
    /// </summary>
    private void UpdateSubtextVisibility()
    {
        // Need to account for the usage where the ShowError property is set
        // but there is not a custom error message
        // in that case we use the Description field for the error
        if(ShowError && !_showError)
        {
            if(string.IsNullOrWhiteSpace(Error))
            {
                // Copying Description into Error writes through the two-way binding and runs
                // OnErrorChanged, which calls this method again.
                Error = Description;
            }

            if(string.IsNullOrWhiteSpace(Description))
            {
                SubTextGrid.Visibility = Error == null || Error.Trim().Length == 0 ? Visibility.Collapsed : Visibility.Visible;
                if(SubTextGrid.Visibility == Visibility.Visible)
                {
                    if(!string.IsNullOrWhiteSpace(ErrorMessage.Text))
                    {
                        ErrorMessage.Visibility = Visibility.Visible;
                        ErrorText.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        ErrorMessage.Visibility = Visibility.Collapsed;
                        ErrorText.Visibility = Visibility.Visible;
                    }
                }
            }
            else
            {
                SubTextGrid.Visibility = Visibility.Visible;
            }
        }
        else
        {
            // not an error state - need to take into consideration the Description
            var visibility = string.IsNullOrWhiteSpace(Description) ? Visibility.Collapsed : Visibility.Visible;
            SubTextGrid.Visibility = visibility;
            if(visibility == Visibility.Collapsed)
            {
                // no description - go back to showing the error message
                visibility = string.IsNullOrWhiteSpace(ErrorMessage.Text) ? Visibility.Collapsed : Visibility.Visible;
                SubTextGrid.Visibility = visibility;
            }
        }
    }

    /// <summary>
    /// Called when the max value has been changed - because textbox needs its width to change
    /// to accommodate the enlarged text.
    /// </summary>
    private void UpdateTextboxWidth()
    {
        // The first time MaxValue is set before any value, MaxValue becomes the starting value.
        if(LastValidValue == -1)
        {
            LastValidValue = MaxValue;
        }

        // A wider minimum width is set for larger maxima so the text fits; only MaxValue is used,
        // and negative minima are not considered.
        if(MaxValue > 1000)
        {
            NumericTextbox.MinWidth = 100;
        }
        else if(MaxValue > 100)
        {
            NumericTextbox.MinWidth = 75;
        }
        else if(MaxValue > 10)
        {
            NumericTextbox.MinWidth = 50;
        }
        else
        {
            NumericTextbox.MinWidth = 24;
        }
    }
}
