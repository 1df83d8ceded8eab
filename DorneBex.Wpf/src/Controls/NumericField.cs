/*
 * Provides a templated WPF control for numeric entry: text in Input is parsed into Value through
 * an operations object chosen by ValueType or supplied through CustomOperations, checked against
 * the adjusted Minimum and Maximum, and HasError is set. Text changes flow Input →
 * NumericFieldPropertyChanged → Evaluate → Value, with _valueChangingFromInput stopping
 * HandleValueChanged from rewriting the text the user typed. Outside Value changes flow the other
 * way, through HandleValueChanged into Input. The increment and decrement RepeatButtons step Value
 * with clamping and optional wrap. Most paths do nothing until _operations is set, which happens
 * on Loaded, on a ValueType change or through CustomOperations. Glyph widths are measured to
 * estimate a minimum text box width, published through INotifyPropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DorneBex.Wpf.Controls
{
    /// <summary>
    /// Declares the three parts the control template is expected to provide. OnApplyTemplate looks
    /// them up by these names, and a missing or wrongly typed part leaves its field null, which the
    /// event wiring and EvaluateButtons skip.
    /// </summary>
    [TemplatePart(Name = DecrementButtonPartName, Type = typeof(RepeatButton))]
    [TemplatePart(Name = IncrementButtonPartName, Type = typeof(RepeatButton))]
    [TemplatePart(Name = TextBoxPartName, Type = typeof(TextBox))]
    public class NumericField : Control, INotifyPropertyChanged
    {
        #region Static Fields

        /// <summary>
        /// These names serve both the TemplatePart attributes and the GetTemplateChild lookups, so
        /// a template must use them exactly.
        /// </summary>
        public const string DecrementButtonPartName = "PART_DecrementButton";
        public const string IncrementButtonPartName = "PART_IncrementButton";
        public const string TextBoxPartName = "PART_TextBox";

        /// <summary>
        /// Changing the type runs ValueTypePropertyChanged, which picks operations when none are
        /// set yet and validates the limits and step against them.
        /// </summary>
        public static readonly DependencyProperty ValueTypeProperty = DependencyProperty
            .Register(
                nameof(ValueType),
                typeof(NumericFieldType),
                typeof(NumericField),
                new PropertyMetadata(
                    ValueTypePropertyChanged
                )
            );

        /// <summary>
        /// Every change re-runs NumericFieldPropertyChanged, which re-parses the text through
        /// Evaluate whenever the adjusted limits are consistent.
        /// </summary>
        public static readonly DependencyProperty InputProperty = DependencyProperty
            .Register(
                nameof(Input),
                typeof(string),
                typeof(NumericField),
                new PropertyMetadata(NumericFieldPropertyChanged)
            );

        /// <summary>
        /// Declared as object with a default of a boxed int 0 and two-way binding by default.
        /// ValuePropertyChanged reformats Input only once operations exist and the value is set
        /// locally or bound.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty
            .Register(
                nameof(Value),
                typeof(object),
                typeof(NumericField),
                new FrameworkPropertyMetadata(
                    0,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    ValuePropertyChanged
                )
            );

        /// <summary>
        /// Minimum and Maximum share NumericFieldPropertyChanged with Input. When neither is set
        /// locally, the operations' HardMinimum and HardMaximum apply instead.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty = DependencyProperty
            .Register(
                nameof(Minimum),
                typeof(object),
                typeof(NumericField),
                new PropertyMetadata(NumericFieldPropertyChanged)
            );

        public static readonly DependencyProperty MaximumProperty = DependencyProperty
            .Register(
                nameof(Maximum),
                typeof(object),
                typeof(NumericField),
                new PropertyMetadata(NumericFieldPropertyChanged)
            );

        /// <summary>
        /// Both limit modes default to Inclusive. Exclusive shifts the bound inward by the
        /// operations' Next value in AdjustedMinimum and AdjustedMaximum.
        /// </summary>
        public static readonly DependencyProperty MinimumLimitModeProperty = DependencyProperty
            .Register(
                nameof(MinimumLimitMode),
                typeof(LimitMode),
                typeof(NumericField),
                new PropertyMetadata(
                    LimitMode.Inclusive,
                    NumericFieldPropertyChanged
                )
            );

        public static readonly DependencyProperty MaximumLimitModeProperty = DependencyProperty
            .Register(
                nameof(MaximumLimitMode),
                typeof(LimitMode),
                typeof(NumericField),
                new PropertyMetadata(
                    LimitMode.Inclusive,
                    NumericFieldPropertyChanged
                )
            );

        public static readonly DependencyProperty DecrementButtonVisibilityProperty =
            DependencyProperty.Register(
                nameof(DecrementButtonVisibility),
                typeof(Visibility),
                typeof(NumericField),
                new PropertyMetadata(Visibility.Visible)
            );

        public static readonly DependencyProperty IncrementButtonVisibilityProperty =
            DependencyProperty.Register(
                nameof(IncrementButtonVisibility),
                typeof(Visibility),
                typeof(NumericField),
                new PropertyMetadata(Visibility.Visible)
            );

        /// <summary>
        /// StepPropertyChanged only clears the cached step, so InternalStep recomputes it lazily on
        /// its next read.
        /// </summary>
        public static readonly DependencyProperty StepProperty = DependencyProperty.Register(
            nameof(Step),
            typeof(object),
            typeof(NumericField),
            new PropertyMetadata(StepPropertyChanged)
        );

        /// <summary>
        /// A null precision means lost focus does not round and formatting gets no precision; a
        /// value also widens the computed minimum width.
        /// </summary>
        public static readonly DependencyProperty PrecisionProperty = DependencyProperty
            .Register(
                nameof(Precision),
                typeof(uint?),
                typeof(NumericField),
                new PropertyMetadata(null)
            );

        public static readonly DependencyProperty WrapModeProperty = DependencyProperty
            .Register(
                nameof(WrapMode),
                typeof(Wrapping),
                typeof(NumericField),
                new PropertyMetadata(
                    Wrapping.NoWrap,
                    WrapModePropertyChanged
                )
            );

        /// <summary>
        /// Two-way by default so a view model can observe validation. HasErrorPropertyChanged may
        /// clear Value when nullable input is left blank.
        /// </summary>
        public static readonly DependencyProperty HasErrorProperty = DependencyProperty
            .Register(
                nameof(HasError),
                typeof(bool),
                typeof(NumericField),
                new FrameworkPropertyMetadata(
                    false,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    HasErrorPropertyChanged
                )
            );

        /// <summary>
        /// When true, Evaluate writes a parsed but out-of-range number into Value while still
        /// raising HasError.
        /// </summary>
        public static readonly DependencyProperty SetValueWhenInvalidProperty = DependencyProperty
            .Register(
                nameof(SetValueWhenInvalid),
                typeof(bool),
                typeof(NumericField),
                new PropertyMetadata(false)
            );

        /// <summary>
        /// A locally set operations object replaces the table lookup; clearing it falls back to
        /// ValueType.
        /// </summary>
        public static readonly DependencyProperty CustomOperationsProperty = DependencyProperty
            .Register(
                nameof(CustomOperations),
                typeof(INumericFieldOperations),
                typeof(NumericField),
                new PropertyMetadata(
                    CustomOperationsPropertyChanged
                )
            );

        /// <summary>
        /// Only a locally set value is used by InternalTextBoxMinWidth; otherwise the width is
        /// computed from the limits.
        /// </summary>
        public static readonly DependencyProperty TextBoxMinWidthProperty = DependencyProperty
            .Register(
                nameof(TextBoxMinWidth),
                typeof(double),
                typeof(NumericField),
                new PropertyMetadata()
            );

        public static readonly DependencyProperty TextBoxPaddingProperty = DependencyProperty
            .Register(
                nameof(TextBoxPadding),
                typeof(Thickness),
                typeof(NumericField),
                new PropertyMetadata(new Thickness(5, 0, 5, 0))
            );

        /// <summary>
        /// Only the length of Units feeds the width estimate in CalculateMinWidth.
        /// </summary>
        public static readonly DependencyProperty UnitsProperty = DependencyProperty
            .Register(
                nameof(Units),
                typeof(string),
                typeof(NumericField),
                new PropertyMetadata(string.Empty)
            );

        public static readonly DependencyProperty FieldWidthGroupProperty = DependencyProperty
            .Register(
                nameof(FieldWidthGroup),
                typeof(string),
                typeof(NumericField),
                new PropertyMetadata()
            );

        /// <summary>
        /// One operations instance per type is shared by every NumericField. Nullable kinds wrap
        /// the matching non-nullable operations. Each NumericFieldType member has exactly one
        /// entry, so the lookup by a defined enum value always succeeds.
        /// </summary>
        protected static readonly Dictionary<NumericFieldType, INumericFieldOperations> ValueTypeToOperations =
            new()
            {
                { NumericFieldType.Sbyte, new SByteOperations() },
                { NumericFieldType.Short, new ShortOperations() },
                { NumericFieldType.Int, new IntOperations() },
                { NumericFieldType.Long, new LongOperations() },
                { NumericFieldType.Byte, new ByteOperations() },
                { NumericFieldType.Ushort, new UShortOperations() },
                { NumericFieldType.Uint, new UIntOperations() },
                { NumericFieldType.Ulong, new ULongOperations() },
                { NumericFieldType.Float, new FloatOperations() },
                { NumericFieldType.Double, new DoubleOperations() },
                { NumericFieldType.NullableSbyte, new NullableOperationsWrapper<SByteOperations>() },
                { NumericFieldType.NullableShort, new NullableOperationsWrapper<ShortOperations>() },
                { NumericFieldType.NullableInt, new NullableOperationsWrapper<IntOperations>() },
                { NumericFieldType.NullableLong, new NullableOperationsWrapper<LongOperations>() },
                { NumericFieldType.NullableByte, new NullableOperationsWrapper<ByteOperations>() },
                { NumericFieldType.NullableUshort, new NullableOperationsWrapper<UShortOperations>() },
                { NumericFieldType.NullableUint, new NullableOperationsWrapper<UIntOperations>() },
                { NumericFieldType.NullableUlong, new NullableOperationsWrapper<ULongOperations>() },
                { NumericFieldType.NullableFloat, new NullableOperationsWrapper<FloatOperations>() },
                { NumericFieldType.NullableDouble, new NullableOperationsWrapper<DoubleOperations>() }
            };

        #endregion

        #region Fields

        private TextBox? _inputField;
        private RepeatButton? _decrementButton;
        private RepeatButton? _incrementButton;
        /// <summary>
        /// Set by TrySetOperations or CustomOperations; while it is null, parsing, stepping and
        /// validation do nothing or report an error.
        /// </summary>
        private INumericFieldOperations? _operations;
        /// <summary>
        /// Raised by Evaluate just before it writes Value and cleared by HandleValueChanged.
        /// Without it the user's text would be replaced by the formatted value on every keystroke.
        /// </summary>
        private bool _valueChangingFromInput;
        /// <summary>
        /// Bounds that the cached minimum width was computed for; CalculateMinWidth reuses
        /// _minWidthCache only while both still match.
        /// </summary>
        private object? _adjustedMinimumCache;
        private object? _adjustedMaximumCache;
        /// <summary>
        /// Lazily resolved step, reset to null whenever Step changes.
        /// </summary>
        private object? _internalStep;
        /// <summary>
        /// Widths of a digit, the negative sign and the decimal separator in the current font,
        /// filled by CalculateTextWidths.
        /// </summary>
        private double _numberWidth;
        private double _negativeSignWidth;
        private double _decimalSeparatorWidth;
        private double? _minWidthCache;
        /// <summary>
        /// Decimal count taken from a floating-point step, or -1 when unknown.
        /// RoundToInputPrecision uses it as a lower bound on the decimals to keep.
        /// </summary>
        private int _stepPrecision = -1;

        #endregion

        #region Constructors

        /// <summary>
        /// Besides the default style key, each font property gets TypefacePropertyChanged, so any
        /// change of typeface or size re-measures the glyph widths and the minimum width.
        /// </summary>
        static NumericField()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(NumericField),
                new FrameworkPropertyMetadata(typeof(NumericField))
            );

            FontFamilyProperty.OverrideMetadata(
                typeof(NumericField),
                new FrameworkPropertyMetadata(TypefacePropertyChanged)
            );

            FontStyleProperty.OverrideMetadata(
                typeof(NumericField),
                new FrameworkPropertyMetadata(TypefacePropertyChanged)
            );

            FontWeightProperty.OverrideMetadata(
                typeof(NumericField),
                new FrameworkPropertyMetadata(TypefacePropertyChanged)
            );

            FontStretchProperty.OverrideMetadata(
                typeof(NumericField),
                new FrameworkPropertyMetadata(TypefacePropertyChanged)
            );

            FontSizeProperty.OverrideMetadata(
                typeof(NumericField),
                new FrameworkPropertyMetadata(TypefacePropertyChanged)
            );
        }

        #endregion

        #region Events

        /// <summary>
        /// Used only to announce InternalTextBoxMinWidth, a plain property that the dependency
        /// property system cannot notify about.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        #endregion

        #region Public Properties

        public NumericFieldType ValueType
        {
            get => (NumericFieldType)GetValue(ValueTypeProperty);
            set => SetValue(ValueTypeProperty, value);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public string Input
        {
            get => (string)GetValue(InputProperty);
            set => SetValue(InputProperty, value);
        }

        /// <summary>
        /// The parsed form of Input in the operations' input representation, or null when the text
        /// does not parse.
        /// </summary>
        protected object? InternalInput { get; set; }

        /// <summary>
        /// The getter maps the parsed input to the value type through TransformParsedInputToValue
        /// and Convert. The setter maps a value back into the input representation. Both yield null
        /// when there are no operations.
        /// </summary>
        protected object? InternalInputToValue
        {
            get => InternalInput == null ? null : _operations?.Convert(_operations.TransformParsedInputToValue(InternalInput));
            set
            {
                var input = _operations?.ConvertValueToInput(_operations.Convert(value));
                InternalInput = _operations?.Convert(input);
            }
        }

        public object? Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public object? Minimum
        {
            get => GetValue(MinimumProperty);
            set
            {
                // The notification fires only when this CLR setter runs. A change through a
                // binding or SetValue still reaches NumericFieldPropertyChanged, which re-measures
                // and announces the width when the limits are consistent.
                SetValue(MinimumProperty, value);
                RaisePropertyChanged(nameof(InternalTextBoxMinWidth));
            }
        }

        protected object? InternalMinimum
        {
            get
            {
                // ReadLocalValue sees only local values and bindings. A minimum supplied only by a
                // style or the default is ignored and the type's HardMinimum is used.
                var minimum = ReadLocalValue(MinimumProperty);
                if (minimum == null || minimum == DependencyProperty.UnsetValue)
                {
                    return _operations?.HardMinimum;
                }

                return Minimum;
            }
        }

        /// <summary>
        /// Gives the lowest value that passes validation. Example: if Next were 1 for an integer
        /// type, an exclusive Minimum of 0 would give 1. An undefined mode value throws
        /// InvalidEnumArgumentException.
        /// </summary>
        protected IComparable? AdjustedMinimum
        {
            get =>
                _operations == null
                    ? null
                    : MinimumLimitMode switch
                    {
                        LimitMode.Inclusive => (IComparable)_operations.Convert(InternalMinimum),
                        LimitMode.Exclusive => InternalMinimum == null
                            ? null
                            : (IComparable)_operations.Convert(_operations.Add(InternalMinimum, _operations.Next)),
                        _ => throw new InvalidEnumArgumentException(
                            nameof(MinimumLimitMode),
                            (int)MinimumLimitMode,
                            typeof(LimitMode)
                        )
                    };
        }

        public object? Maximum
        {
            get => GetValue(MaximumProperty);
            set
            {
                SetValue(MaximumProperty, value);
                RaisePropertyChanged(nameof(InternalTextBoxMinWidth));
            }
        }

        protected object? InternalMaximum
        {
            get
            {
                // Mirrors InternalMinimum: a missing local value falls back to the operations'
                // HardMaximum.
                var maximum = ReadLocalValue(MaximumProperty);
                if (maximum == null || maximum == DependencyProperty.UnsetValue)
                {
                    return _operations?.HardMaximum;
                }

                return Maximum;
            }
        }

        /// <summary>
        /// Gives the highest value that passes validation. In Exclusive mode Next is subtracted, so
        /// an exclusive Maximum of 10 with a Next of 1 gives 9.
        /// </summary>
        protected IComparable? AdjustedMaximum
        {
            get =>
                _operations == null
                    ? null
                    : MaximumLimitMode switch
                    {
                        LimitMode.Inclusive => (IComparable)_operations.Convert(InternalMaximum),
                        LimitMode.Exclusive => InternalMaximum == null
                            ? null
                            : (IComparable)_operations.Convert(_operations.Subtract(InternalMaximum, _operations.Next)),
                        _ => throw new InvalidEnumArgumentException(
                            nameof(MaximumLimitMode),
                            (int)MaximumLimitMode,
                            typeof(LimitMode)
                        )
                    };
        }

        public LimitMode MinimumLimitMode
        {
            get => (LimitMode)GetValue(MinimumLimitModeProperty);
            set => SetValue(MinimumLimitModeProperty, value);
        }

        public LimitMode MaximumLimitMode
        {
            get => (LimitMode)GetValue(MaximumLimitModeProperty);
            set => SetValue(MaximumLimitModeProperty, value);
        }

        public Visibility DecrementButtonVisibility
        {
            get => (Visibility)GetValue(DecrementButtonVisibilityProperty);
            set => SetValue(DecrementButtonVisibilityProperty, value);
        }

        public Visibility IncrementButtonVisibility
        {
            get => (Visibility)GetValue(IncrementButtonVisibilityProperty);
            set => SetValue(IncrementButtonVisibilityProperty, value);
        }

        public object? Step
        {
            get => GetValue(StepProperty);
            set => SetValue(StepProperty, value);
        }

        /// <summary>
        /// Resolves Step once and caches it in _internalStep until StepPropertyChanged clears it.
        /// As a side effect it sets _stepPrecision from Precision() for float or double steps, and
        /// to -1 for any other type.
        /// </summary>
        protected object? InternalStep
        {
            get
            {
                object? GetStep()
                {
                    // Only a local or bound Step counts; otherwise the default branch takes the
                    // operations' DefaultStep.
                    var step = ReadLocalValue(StepProperty) == DependencyProperty.UnsetValue
                        ? DependencyProperty.UnsetValue
                        : Step;

                    object? internalStep;
                    switch (step)
                    {
                        case string stepString:
                        {
                            // Strings, such as XAML attribute values, are parsed with the
                            // invariant culture, so "0.5" works under every UI culture. A string
                            // that does not parse throws ArgumentException.
                            if (_operations.TryParse(stepString, CultureInfo.InvariantCulture, out var stepParsed))
                            {
                                internalStep = stepParsed;
                                break;
                            }

                            throw new ArgumentException("Step is not a valid value");
                        }
                        case { } stepNonString when stepNonString != DependencyProperty.UnsetValue:
                            internalStep = stepNonString;
                            break;
                        default:
                            internalStep = _operations?.Convert(_operations.DefaultStep);
                            break;
                    }

                    _stepPrecision = internalStep switch
                    {
                        float f => f.Precision(),
                        double d => d.Precision(),
                        _ => -1
                    };
                    return internalStep;
                }

                // Returns null without caching when no operations are set, so the step resolves
                // once operations exist.
                return _operations == null ? null : _internalStep ??= GetStep();
            }
        }

        public uint? Precision
        {
            get => (uint?)GetValue(PrecisionProperty);
            set
            {
                SetValue(PrecisionProperty, value);
                RaisePropertyChanged(nameof(InternalTextBoxMinWidth));
            }
        }

        public Wrapping WrapMode
        {
            get => (Wrapping)GetValue(WrapModeProperty);
            set => SetValue(WrapModeProperty, value);
        }

        public bool HasError
        {
            get => (bool)GetValue(HasErrorProperty);
            set => SetValue(HasErrorProperty, value);
        }

        public bool SetValueWhenInvalid
        {
            get => (bool)GetValue(SetValueWhenInvalidProperty);
            set => SetValue(SetValueWhenInvalidProperty, value);
        }

        public INumericFieldOperations? CustomOperations
        {
            get => (INumericFieldOperations?)GetValue(CustomOperationsProperty);
            set => SetValue(CustomOperationsProperty, value);
        }

        /// <summary>
        /// True only for a local or bound non-null value; CustomOperationsPropertyChanged uses it
        /// to choose between the custom object and the table.
        /// </summary>
        protected bool IsCustomOperationsSet
        {
            get
            {
                var customOperations = ReadLocalValue(CustomOperationsProperty);
                return customOperations != null && customOperations != DependencyProperty.UnsetValue;
            }
        }

        public double TextBoxMinWidth
        {
            get => (double)GetValue(TextBoxMinWidthProperty);
            set
            {
                SetValue(TextBoxMinWidthProperty, value);
                RaisePropertyChanged(nameof(InternalTextBoxMinWidth));
            }
        }

        // public in order to make it accessible for binding inside the ControlTemplate
        [EditorBrowsable(EditorBrowsableState.Never)]
        public double InternalTextBoxMinWidth
        {
            // A local TextBoxMinWidth wins. Without operations the width is 0. Otherwise
            // CalculateMinWidth estimates it from the formatted bounds.
            get
            {
                var localMinWidth = ReadLocalValue(TextBoxMinWidthProperty);
                return localMinWidth != DependencyProperty.UnsetValue
                    ? TextBoxMinWidth
                    : _operations == null
                        ? 0
                        : CalculateMinWidth();
            }
        }

        public Thickness TextBoxPadding
        {
            get => (Thickness)GetValue(TextBoxPaddingProperty);
            set
            {
                SetValue(TextBoxPaddingProperty, value);
                RaisePropertyChanged(nameof(InternalTextBoxMinWidth));
            }
        }

        public string Units
        {
            get => (string)GetValue(UnitsProperty);
            set
            {
                SetValue(UnitsProperty, value);
                RaisePropertyChanged(nameof(InternalTextBoxMinWidth));
            }
        }

        public string FieldWidthGroup
        {
            get => (string)GetValue(FieldWidthGroupProperty);
            set => SetValue(FieldWidthGroupProperty, value);
        }

        #endregion

        #region Overridden Methods

        /// <summary>
        /// Unsubscribing before the parts are replaced detaches handlers from a previous template's
        /// parts, so a re-applied template does not leave stale handlers. Widths are then measured
        /// with the new text box's DPI.
        /// </summary>
        public override void OnApplyTemplate()
        {
            UnsubscribeEvents();
            _decrementButton = GetTemplateChild(DecrementButtonPartName) as RepeatButton;
            _incrementButton = GetTemplateChild(IncrementButtonPartName) as RepeatButton;
            _inputField = GetTemplateChild(TextBoxPartName) as TextBox;
            SubscribeEvents();
            CalculateTextWidths();
            base.OnApplyTemplate();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Unsubscribing first keeps the re-subscription from doubling every handler, Loaded
        /// included. When operations are chosen here for the first time and Value is already set,
        /// Value is pushed into Input before Evaluate parses Input and the buttons update.
        /// </summary>
        protected void NumericField_Loaded(object sender, RoutedEventArgs e)
        {
            UnsubscribeEvents();
            SubscribeEvents();
            if (_operations == null && TrySetOperations()
                && ReadLocalValue(ValueProperty) != DependencyProperty.UnsetValue)
            {
                HandleValueChanged();
            }

            Evaluate();
            EvaluateButtons();
        }

        /// <summary>
        /// Detaches everything, then re-adds Loaded alone so the control wires itself up again if
        /// it is loaded again.
        /// </summary>
        protected void NumericField_Unloaded(object sender, RoutedEventArgs e)
        {
            UnsubscribeEvents();
            Loaded += NumericField_Loaded;
        }

        protected void DecrementButton_Click(object sender, RoutedEventArgs e)
        {
            TryDecrement();
        }

        protected void IncrementButton_Click(object sender, RoutedEventArgs e)
        {
            TryIncrement();
        }

        protected void InputField_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (_operations != null)
            {
                // A whole composition is rejected if any one of its characters is not allowed.
                // Without operations nothing is filtered.
                e.Handled = !e.Text.All(_operations.IsAllowedCharacter);
            }
        }

        protected void InputField_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Spaces are rejected by key here; every other key passes through.
            e.Handled = e.Key == Key.Space;
        }

        protected void InputField_LostFocus(object sender, RoutedEventArgs e)
        {
            // Handle rounding
            if (!HasError)
            {
                RoundToPrecision();
            }

            // Reinitialize empty to the original value
            if (HasError && _operations?.IsNullable == false)
            {
                // For non-nullable types, HandleValueChanged rewrites Input from the last accepted
                // Value, discarding invalid or empty text. The new Input re-runs Evaluate and
                // clears the error.
                HandleValueChanged();
            }
        }

        protected void InputField_HandlePasting(object sender, DataObjectPastingEventArgs e)
        {
            // Non-string or empty clipboard data passes through untouched. Otherwise the paste is
            // cancelled if any character is not allowed.
            var text = e.DataObject.GetData(typeof(string)) as string;
            if (string.IsNullOrEmpty(text))
                return;

            if (_operations != null && !text.All(_operations.IsAllowedCharacter))
            {
                e.CancelCommand();
            }
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// This also hooks Loaded and Unloaded. Because += adds duplicates, every call must be
        /// paired with UnsubscribeEvents first.
        /// </summary>
        protected void SubscribeEvents()
        {
            if (_decrementButton != null)
            {
                _decrementButton.Click += DecrementButton_Click;
            }

            if (_incrementButton != null)
            {
                _incrementButton.Click += IncrementButton_Click;
            }

            if (_inputField != null)
            {
                _inputField.PreviewTextInput += InputField_PreviewTextInput;
                _inputField.PreviewKeyDown += InputField_PreviewKeyDown;
                _inputField.LostFocus += InputField_LostFocus;
                DataObject.AddPastingHandler(_inputField, InputField_HandlePasting);
            }

            Loaded += NumericField_Loaded;
            Unloaded += NumericField_Unloaded;
        }

        protected void UnsubscribeEvents()
        {
            if (_decrementButton != null)
            {
                _decrementButton.Click -= DecrementButton_Click;
            }

            if (_incrementButton != null)
            {
                _incrementButton.Click -= IncrementButton_Click;
            }

            if (_inputField != null)
            {
                _inputField.PreviewTextInput -= InputField_PreviewTextInput;
                _inputField.PreviewKeyDown -= InputField_PreviewKeyDown;
                _inputField.LostFocus -= InputField_LostFocus;
                DataObject.RemovePastingHandler(_inputField, InputField_HandlePasting);
            }

            Loaded -= NumericField_Loaded;
            Unloaded -= NumericField_Unloaded;
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// The shared callback for Input, Minimum, Maximum and both limit modes. It skips unchanged
        /// values and controls without operations.
        /// </summary>
        protected static void NumericFieldPropertyChanged(
            DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs e)
        {
            if (Equals(e.NewValue, e.OldValue))
            {
                return;
            }

            if (dependencyObject is not NumericField numericField || numericField._operations == null)
            {
                return;
            }

            var minimum = numericField.AdjustedMinimum;
            if (minimum != null)
            {
                var maximum = numericField.AdjustedMaximum;
                // Input is re-evaluated only when both bounds resolve and minimum ≤ maximum.
                // Example: Minimum 5 Exclusive with Maximum 5 Inclusive gives 6 > 5 if Next is 1,
                // so HasError becomes true and the text is not re-parsed.
                if (maximum != null && minimum.CompareTo(maximum) <= 0 && maximum.CompareTo(minimum) >= 0)
                {
                    numericField.Evaluate();
                    numericField.CalculateTextWidths();
                }
                else
                {
                    numericField.HasError = true;
                }
            }
            else
            {
                numericField.HasError = true;
            }

            // Runs after either branch, so the buttons reflect the new error state or limits.
            numericField.EvaluateButtons();
        }

        protected static void ValueTypePropertyChanged(
            DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs e)
        {
            if (dependencyObject is not NumericField numericField)
            {
                return;
            }

            // Operations are taken from the table only when none are set yet. An error is flagged
            // if min, max or step resolves to null or to a type the operations do not accept. This
            // callback never sets HasError back to false.
            if (
                numericField._operations == null && !numericField.TrySetOperations()
                || numericField.InternalMinimum == null
                || numericField.InternalMaximum == null
                || numericField.InternalStep == null
                || !numericField._operations.IsTypeAssignable(numericField.InternalMinimum.GetType())
                || !numericField._operations.IsTypeAssignable(numericField.InternalMaximum.GetType())
                || !numericField._operations.IsTypeAssignable(numericField.InternalStep.GetType())
            )
            {
                numericField.HasError = true;
            }
        }

        protected static void ValuePropertyChanged(
            DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs e)
        {
            // Runs HandleValueChanged only when operations exist and Value is local or bound, so
            // the default boxed 0 never formats into Input.
            if (dependencyObject is NumericField
                {
                    _operations: { } _,
                } numericField
                && numericField.ReadLocalValue(ValueProperty) != DependencyProperty.UnsetValue)
            {
                numericField.HandleValueChanged();
            }
        }

        protected static void StepPropertyChanged(
            DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs e)
        {
            if (dependencyObject is not NumericField numericField)
            {
                return;
            }

            // Both caches are cleared together; InternalStep rebuilds them on its next read.
            numericField._internalStep = null;
            numericField._stepPrecision = -1;
        }

        protected static void WrapModePropertyChanged(
            DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs e)
        {
            if (dependencyObject is NumericField numericField)
            {
                numericField.EvaluateButtons();
            }
        }

        protected static void HasErrorPropertyChanged(
            DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs e)
        {
            // Applies only when the error comes from unparseable input. Example: clearing the box
            // of a NullableInt field makes Evaluate set InternalInput to null and raise HasError,
            // and here Value becomes null.
            if (dependencyObject is NumericField { HasError: true, InternalInput: null } numericField)
            {
                if (numericField._operations is { IsNullable: true })
                {
                    // allow blank when nullable
                    numericField.Value = null;
                }
            }
        }

        protected static void CustomOperationsPropertyChanged(
            DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs e)
        {
            if (dependencyObject is not NumericField numericField)
            {
                return;
            }

            // A set custom object replaces the operations outright. When it is cleared,
            // TrySetOperations restores the table entry for ValueType.
            if (numericField.IsCustomOperationsSet)
            {
                numericField._operations = numericField.CustomOperations;
                return;
            }

            numericField.TrySetOperations();
        }

        protected static void TypefacePropertyChanged(
            DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs e)
        {
            if (dependencyObject is not NumericField numericField)
            {
                return;
            }

            numericField.CalculateTextWidths();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Rounds only floating-point values with Precision set. Writing Value reformats Input
        /// through HandleValueChanged.
        /// </summary>
        protected void RoundToPrecision()
        {
            if (_operations.IsFloatingPoint && Precision.HasValue)
            {
                Value = _operations!.RoundToPrecision(Value, (int)Precision.Value);
            }
        }

        /// <summary>
        /// When the change came from Evaluate, Input is left as typed, so "1.50" is not reformatted
        /// while editing. A null Value also leaves Input untouched. The flag is cleared in every
        /// case, so the next outside change formats again.
        /// </summary>
        protected void HandleValueChanged()
        {
            if (!_valueChangingFromInput && Value != null)
            {
                // Round-trips the value through the input representation so FormatToInput receives
                // the form it formats.
                InternalInputToValue = Value;
                Input = _operations!.FormatToInput(InternalInput, CultureInfo.CurrentCulture, Precision);
            }

            _valueChangingFromInput = false;
        }

        protected bool TrySetOperations()
        {
            // TryGetValue overwrites _operations, and a failed lookup sets it to null. A defined
            // ValueType always succeeds because the table covers every member.
            return ValueTypeToOperations.TryGetValue(ValueType, out _operations);
        }

        /// <summary>
        /// Parses Input with the current culture. An error means the text does not parse or the
        /// number lies outside the adjusted bounds. Example: bounds 0..10 and Input "12" give
        /// HasError true with Value unchanged, unless SetValueWhenInvalid is true.
        /// </summary>
        protected void Evaluate()
        {
            if (_operations == null)
            {
                HasError = true;
                return;
            }

            InternalInput = _operations.TryParse(Input, CultureInfo.CurrentCulture, out var parsedValue)
                ? parsedValue
                : null;
            var parsedComparable = InternalInputToValue as IComparable;
            var hasError = InternalInput == null || parsedComparable is { } && (
                parsedComparable.CompareTo(AdjustedMinimum) < 0
                || parsedComparable.CompareTo(AdjustedMaximum) > 0
            );
            if (!hasError || parsedComparable != null && SetValueWhenInvalid)
            {
                // Set just before Value is written so the resulting ValuePropertyChanged does not
                // overwrite the user's text.
                _valueChangingFromInput = true;
                Value = parsedComparable;
            }

            HasError = hasError;
        }

        /// <summary>
        /// When the input is in error, a number above the maximum snaps to the maximum, as does one
        /// below the minimum under Wrap. Otherwise the current Value moves down one step, or snaps
        /// to the minimum when less than a full step remains. Example: bounds 0..10, step 3: Value
        /// 7 becomes 4, while Value 2 is not above 0+3 and becomes 0.
        /// </summary>
        protected void TryDecrement()
        {
            if (_operations == null)
            {
                return;
            }

            if (this is { HasError: true, InternalInputToValue: IComparable hasErrorComparable })
            {
                if (hasErrorComparable.CompareTo(AdjustedMaximum) > 0
                    || WrapMode == Wrapping.Wrap && hasErrorComparable.CompareTo(AdjustedMinimum) < 0)
                {
                    Value = _operations.Convert(AdjustedMaximum);
                    EvaluateButtons();
                    return;
                }
            }

            // A null or non-comparable Value, such as a cleared nullable field, cannot be stepped,
            // so only the buttons refresh.
            if (Value is not IComparable comparable)
            {
                EvaluateButtons();
                return;
            }

            if (comparable.CompareTo(AdjustedMaximum) > 0)
            {
                Value = _operations.Convert(AdjustedMaximum);
                EvaluateButtons();
                return;
            }

            if (comparable.CompareTo(AdjustedMinimum) > 0)
            {
                var minimumPlusStep = _operations.Add(AdjustedMinimum, InternalStep);
                if (comparable.CompareTo(minimumPlusStep) > 0)
                {
                    var subtractedStep = _operations.Subtract(Value, InternalStep);
                    var clamped = _operations.Clamp(subtractedStep, AdjustedMinimum, AdjustedMaximum);
                    // Floating-point results keep the decimals of the typed text or of the step,
                    // whichever is more. The rounding is skipped while in error, when Input no
                    // longer matches Value.
                    var rounded = _operations.IsFloatingPoint && !HasError
                        ? RoundToInputPrecision(clamped)
                        : clamped;
                    Value = _operations.Convert(rounded);
                    EvaluateButtons();
                    return;
                }

                Value = _operations.Convert(AdjustedMinimum);
                EvaluateButtons();
                return;
            }

            // Reached only when Value is at or below the minimum; Wrap jumps to the maximum,
            // NoWrap leaves Value as it is.
            if (WrapMode == Wrapping.Wrap)
            {
                Value = _operations.Convert(AdjustedMaximum);
            }

            EvaluateButtons();
        }

        /// <summary>
        /// Mirrors TryDecrement upward. Example: bounds 0..10, step 3: Value 5 is below 10-3 and
        /// becomes 8, while Value 8 is not below 7 and snaps to 10. At or above the maximum, Wrap
        /// jumps to the minimum.
        /// </summary>
        protected void TryIncrement()
        {
            if (_operations == null)
            {
                return;
            }

            // When the input is in error, a number below the minimum snaps to the minimum, as does
            // one above the maximum under Wrap.
            if (this is { HasError: true, InternalInputToValue: IComparable hasErrorComparable })
            {
                if (hasErrorComparable.CompareTo(AdjustedMinimum) < 0
                    || WrapMode == Wrapping.Wrap && hasErrorComparable.CompareTo(AdjustedMaximum) > 0)
                {
                    Value = _operations.Convert(AdjustedMinimum);
                    EvaluateButtons();
                    return;
                }
            }

            if (Value is not IComparable comparable)
            {
                EvaluateButtons();
                return;
            }

            if (comparable.CompareTo(AdjustedMinimum) < 0)
            {
                Value = _operations.Convert(AdjustedMinimum);
                EvaluateButtons();
                return;
            }

            if (comparable.CompareTo(AdjustedMaximum) < 0)
            {
                var maximumMinusStep = _operations.Subtract(AdjustedMaximum, InternalStep);
                if (comparable.CompareTo(maximumMinusStep) < 0)
                {
                    var addedStep = _operations.Add(Value, InternalStep);
                    var clamped = _operations.Clamp(addedStep, AdjustedMinimum, AdjustedMaximum);
                    var rounded = _operations.IsFloatingPoint && !HasError
                        ? RoundToInputPrecision(clamped)
                        : clamped;
                    Value = _operations.Convert(rounded);
                    EvaluateButtons();
                    return;
                }

                Value = _operations.Convert(AdjustedMaximum);
                EvaluateButtons();
                return;
            }

            if (WrapMode == Wrapping.Wrap)
            {
                Value = _operations.Convert(AdjustedMinimum);
            }

            EvaluateButtons();
        }

        protected object? RoundToInputPrecision(object value)
        {
            // Counts the characters after the first current-culture decimal separator in Input.
            // Text without a separator leaves the value unrounded.
            if (!string.IsNullOrWhiteSpace(Input))
            {
                var split = Input.Split(
                    CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator,
                    StringSplitOptions.None
                );

                if (split.Length > 1)
                {
                    // A _stepPrecision of -1 never wins. Example: Input "2.5" with step 0.25 and a
                    // step precision of 2 rounds to 2 decimals.
                    var precision = Math.Max(split[1].Length, _stepPrecision);
                    return _operations!.RoundToPrecision(value, precision);
                }
            }

            return value;
        }

        protected void EvaluateButtons()
        {
            if (_decrementButton == null || _incrementButton == null)
            {
                return;
            }

            // Cases are tried in order. A nullable field in error with a parsed number and NoWrap
            // compares that number to the bounds. Any other error disables both buttons. A valid
            // comparable Value under NoWrap disables the direction already at its bound, and both
            // when min equals max; example: bounds 0..10 with Value 0 give (0, -1), so only
            // increment is enabled. Wrap or a non-comparable Value enables both.
            var (enableDecrement, enableIncrement) = this switch
            {
                {
                    HasError: true,
                    _operations.IsNullable: true,
                    InternalInputToValue: IComparable inputToValueComparable,
                    WrapMode: Wrapping.NoWrap
                }
                    => (inputToValueComparable.CompareTo(AdjustedMinimum), inputToValueComparable.CompareTo(AdjustedMaximum)) switch
                    {
                        (0, 0) => (false, false),
                        (<= 0, _) => (false, true),
                        (_, >= 0) => (true, false),
                        _ => (true, true)
                    },
                { HasError: true } => (false, false),
                { Value: IComparable valueComparable, WrapMode: Wrapping.NoWrap }
                    => (valueComparable.CompareTo(AdjustedMinimum), valueComparable.CompareTo(AdjustedMaximum)) switch
                    {
                        (0, 0) => (false, false),
                        (<= 0, _) => (false, true),
                        (_, >= 0) => (true, false),
                        _ => (true, true)
                    },
                _ => (true, true)
            };

            _decrementButton.IsEnabled = enableDecrement;
            _incrementButton.IsEnabled = enableIncrement;
        }

        protected void CalculateTextWidths()
        {
            var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
            var numberSubstitution = new NumberSubstitution();
            // Without a text box a fixed fallback is passed as pixels per DIP.
            var pixelsPerDip = _inputField != null ? VisualTreeHelper.GetDpi(_inputField).PixelsPerDip : 96;
            // A single "0" serves as the width of every digit in the estimate.
            _numberWidth = new FormattedText(
                    "0",
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    FontSize,
                    Brushes.Black,
                    numberSubstitution,
                    pixelsPerDip
                )
                .Width;
            _negativeSignWidth = new FormattedText(
                    CultureInfo.CurrentCulture.NumberFormat.NegativeSign,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    FontSize,
                    Brushes.Black,
                    numberSubstitution,
                    pixelsPerDip
                )
                .Width;
            _decimalSeparatorWidth = new FormattedText(
                    CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    FontSize,
                    Brushes.Black,
                    numberSubstitution,
                    pixelsPerDip
                )
                .Width;
            // Announced so the template re-reads the computed width after font changes.
            RaisePropertyChanged(nameof(InternalTextBoxMinWidth));
        }

        /// <summary>
        /// Reuses the cached width while the adjusted bounds equal the cached ones. Otherwise it
        /// takes the wider formatted bound plus Units.Length × 12.8, both paddings and 24.8.
        /// Example: bounds -100..100 with a 7 px digit and a 4 px minus give 25 and 21; with Units
        /// "kg" and padding 5+5 the result is 25 + 25.6 + 10 + 24.8 = 85.4.
        /// </summary>
        protected double CalculateMinWidth()
        {
            // The null-forgiving operators assume operations are set, which
            // InternalTextBoxMinWidth checks before calling.
            var adjustedMinimum = AdjustedMinimum!;
            var adjustedMaximum = AdjustedMaximum!;
            if (_minWidthCache != null
                && adjustedMinimum.Equals(_adjustedMinimumCache)
                && adjustedMaximum.Equals(_adjustedMaximumCache)
            )
            {
                return _minWidthCache.Value;
            }

            _adjustedMinimumCache = adjustedMinimum;
            _adjustedMaximumCache = adjustedMaximum;

            var minimumFormatted = _operations!.Convert(_operations.ConvertValueToInput(adjustedMinimum));
            var maximumFormatted = _operations.Convert(_operations.ConvertValueToInput(adjustedMaximum));
            var minimumWidth = CalculateMinWidthFor(minimumFormatted);
            var maximumWidth = CalculateMinWidthFor(maximumFormatted);
            var unitsWidth = Units.Length * 12.8;
            _minWidthCache = Math.Max(minimumWidth, maximumWidth)
                             + unitsWidth
                             + TextBoxPadding.Left
                             + TextBoxPadding.Right
                             + 24.8;
            return _minWidthCache.Value;
        }

        /// <summary>
        /// Estimates a rendered width from character counts rather than measuring the string. A
        /// leading invariant minus and the invariant decimal separator are detected. Decimals count
        /// at least up to Precision, and the separator is counted when decimals exist or Precision
        /// &gt; 0. Example: "-12.5" with Precision 2, digit 7, minus 4, separator 3 gives 4 + 14 +
        /// 3 + 14 = 35.
        /// </summary>
        protected double CalculateMinWidthFor(object? value)
        {
            if (value == null)
            {
                return 0;
            }

            var valueString = value.ToString();
            var startsWithNegativeSign = valueString!.StartsWith(CultureInfo.InvariantCulture.NumberFormat.NegativeSign);
            var noNegativeValue = !startsWithNegativeSign
                ? valueString
                : valueString[1..valueString.Length];
            var splitValue = noNegativeValue.Split(CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator, StringSplitOptions.None);
            var beforeDecimal = splitValue[0].Length;
            var afterDecimal = splitValue.Length > 1 ? splitValue[1].Length : 0;
            var negativeSignWidth = Convert.ToDouble(startsWithNegativeSign) * _negativeSignWidth;
            var beforeDecimalWidth = beforeDecimal * _numberWidth;
            var decimalSeparatorWidth = afterDecimal <= 0 && !(Precision > 0) ? 0 : _decimalSeparatorWidth;
            var afterDecimalWidth = Math.Max(afterDecimal, Precision ?? 0) * _numberWidth;
            return Math.Ceiling(
                negativeSignWidth
                + beforeDecimalWidth
                + decimalSeparatorWidth
                + afterDecimalWidth
            );
        }

        protected void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Enums

        /// <summary>
        /// Inclusive lets the bound itself pass; Exclusive shifts it inward by the operations'
        /// Next.
        /// </summary>
        public enum LimitMode
        {
            Inclusive,
            Exclusive
        }

        /// <summary>
        /// Each member maps to exactly one entry of ValueTypeToOperations; the nullable kinds allow
        /// a blank field to set Value to null.
        /// </summary>
        public enum NumericFieldType
        {
            Sbyte,
            Short,
            Int,
            Long,
            Byte,
            Ushort,
            Uint,
            Ulong,
            Float,
            Double,
            NullableSbyte,
            NullableShort,
            NullableInt,
            NullableLong,
            NullableByte,
            NullableUshort,
            NullableUint,
            NullableUlong,
            NullableFloat,
            NullableDouble
        }

        /// <summary>
        /// Under Wrap, stepping past a bound jumps to the opposite bound and both buttons stay
        /// enabled.
        /// </summary>
        public enum Wrapping
        {
            NoWrap,
            Wrap
        }

        #endregion
    }
}
