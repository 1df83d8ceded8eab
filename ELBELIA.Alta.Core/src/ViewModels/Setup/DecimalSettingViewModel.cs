using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using ELBELIA.Alta.Setup;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup;

/// <summary>
/// Numeric device setting edited as free text. StringValue holds what the user typed and
/// DisplayValue holds the parsed number.
/// </summary>
public class DecimalSettingViewModel : DeviceSettingViewModel<double>
{
    #region Constructors

    public DecimalSettingViewModel(IDeviceSetting setting, IPersistableSetupList parent, IDescriptionProvider descriptionProvider, ILogger<DecimalSettingViewModel> logger) : base(setting, parent, descriptionProvider, logger)
    {
        _formatter = (DecimalValueFormatter)setting.Formatter;
        _validator = setting.Validator as DecimalPropertyValueValidator;
    }

    #endregion

    #region Properties

    [CustomValidation(typeof(DeviceSettingViewModel), nameof(ValidateSettingValue))]
    public string StringValue
    {
        get
        {
            // While the text is valid, the typed text is kept if it parses to the current value
            // within epsilon. For example, "1.50" stays as typed because it equals 1.5. Otherwise
            // the formatted value is shown.
            if (!IsInvalid)
            {
                try
                {
                    var displayValueFromInvalidWhileEditingField = Convert.ToDouble(_stringValue);
                    // The default tolerance of 0.00001 applies when the setting has no decimal
                    // validator.
                    var epsilon = _validator?.Epsilon ?? 0.00001;

                    // Currently, the "-" sign is an acceptable "partial" value, but we don't want it to get eaten by the formatter
                    if (Math.Abs(displayValueFromInvalidWhileEditingField - DisplayValue) < epsilon)
                    {
                        return _stringValue;
                    }
                }
                catch (Exception ex) when (ex is OverflowException or FormatException)
                {
                    Logger.LogWarning(ex);
                }

                return _formatter?.GetValueAsString(DisplayValue, DevicePropertyFormatter.DisplayUnits);
            }

            // Invalid text is returned unchanged so the user can keep correcting it.
            return _stringValue;
        }

        set
        {
            OnPropertyChanging(nameof(StringValue));

            _stringValue = value;

            // Empty input marks the value invalid and leaves DisplayValue at its last number.
            if (string.IsNullOrEmpty(value))
            {
                _isInvalidDecimalValue = true;
                OnPropertyChanged(nameof(StringValue));
                ValidateProperty(_stringValue, nameof(StringValue));
                return;
            }

            try
            {
                // In cases where the device has a locked unit or when the user inputs an imperial unit to the metric UI, the value may need to be formatted properly
                if (_stringValue.Contains(CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator))
                {
                    var index = _stringValue.LastIndexOf(CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator, StringComparison.Ordinal);
                    // Counts separators by measuring how much the text shrinks once they are
                    // removed. For example, "1.2.3" with "." is 5 long and shrinks to 3, giving 2.
                    var decimalSeparatorCount = _stringValue.Length - _stringValue.Replace(CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator, string.Empty).Length;

                    if (decimalSeparatorCount > 1)
                    {
                        var removalIndex = index;

                        // Removes every separator except the first, working from the end. For
                        // example, "1.2.3" becomes "1.23".
                        for (var i = 1; i < decimalSeparatorCount; i++)
                        {
                            _stringValue = _stringValue.Remove(removalIndex, 1);
                            removalIndex = _stringValue.LastIndexOf(CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator, StringComparison.Ordinal);
                        }

                        index = _stringValue.IndexOf(CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator, StringComparison.Ordinal);
                    }

                    // True when the separator is the last character. For example, "12." parses as
                    // 12 but stays marked invalid until more digits are typed.
                    if (_stringValue.Length == CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator.Length + index)
                    {
                        // This is checking to see if the whole number is the input - if it is, that means the user entered a value that ended in a decimal separator and thus still need to be in the middle of inputting
                        // We need to do the conversion still, so that the value is reflected as this and not the last known
                        DisplayValue = double.Parse(_stringValue.Replace(CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator, string.Empty));
                        _isInvalidDecimalValue = true;
                        ValidateProperty(_stringValue, nameof(StringValue));
                        return;
                    }
                }

                _isInvalidDecimalValue = false;
                // Parsing uses CurrentCulture, while the separator handling above uses
                // CurrentUICulture; if the two differ, text accepted above can still fail here.
                DisplayValue = double.Parse(_stringValue, CultureInfo.CurrentCulture);
            }
            catch (Exception e) when (e is ArgumentNullException or FormatException or OverflowException)
            {
                // Parse failures only flag the value invalid. DisplayValue keeps its last number.
                SetInvalidValue(value, e);
            }

            ValidateProperty(_stringValue, nameof(StringValue));

            OnPropertyChanged(nameof(StringValue));
        }
    }

    #endregion

    #region Overrides

    public override SettingType SettingType => SettingType.Decimal;

    /// <summary>
    /// Text that could not be parsed overrides any base validity result.
    /// </summary>
    protected override bool DetermineIfValid()
    {
        // If the entered text could not be taken as a decimal value, the setting is not valid
        return _isInvalidDecimalValue ? false : base.DetermineIfValid();
    }

    /// <summary>
    /// Errors for StringValue mirror the first error recorded for Value, so the text box shows the
    /// validation errors for the number.
    /// </summary>
    protected override ValidationResult ValidateCore(string memberName, object value) => memberName switch
    {
        nameof(StringValue) => GetErrors(nameof(Value))?.FirstOrDefault() ?? ValidationResult.Success,
        _ => base.ValidateCore(memberName, value)
    };

    public override void Undo()
    {
        _isInvalidDecimalValue = false;
        base.Undo();
        // After undo, the typed text is rebuilt from the restored value so the two stay
        // consistent.
        _stringValue = Setting.Formatter != null ? Setting.Formatter.GetValueAsString(DisplayValue, DevicePropertyFormatter.DisplayUnits) : DisplayValue.ToString(CultureInfo.CurrentCulture);
        ValidateProperty(_stringValue, nameof(StringValue));
        OnPropertyChanged(nameof(StringValue));
    }

    protected override object CoerceDisplayValue(object value)
    {
        if (value is double)
        {
            return value;
        }

        try
        {
            // Any conversion failure falls back to the base coercion instead of throwing.
            return Convert.ToDouble(value);
        }
        catch (Exception)
        {
            return base.CoerceDisplayValue(value);
        }
    }

    protected override object CoerceValue(object value) => CoerceDisplayValue(value);

    /// <summary>
    /// Invalid text always counts as dirty, so it cannot be mistaken for an unchanged value.
    /// </summary>
    protected override bool DetermineIfIsDirty() => IsInvalid || base.DetermineIfIsDirty();

    protected override void OnValueChanged(object newValue, object oldValue)
    {
        base.OnValueChanged(newValue, oldValue);

        if (Setting.Formatter != null)
        {
            // Text ending in a separator is left alone so that formatting does not remove it while
            // the user is still typing. Text ending in "0" is still reformatted.
            if (_stringValue == null || !_stringValue.EndsWith(CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator) || _stringValue.EndsWith("0"))
            {
                if (!string.IsNullOrWhiteSpace(_stringValue) && double.TryParse(_stringValue, out _))
                {
                    // When an expand/collapse occurs, the Kendo control for masked edit can mangle the string - this check here is to prevent prevent an expand/collapse from reformatting the original string value
                    if (Math.Abs(double.Parse(_stringValue) - DisplayValue) > 0.0001)
                    {
                        _stringValue = Setting.Formatter.GetValueAsString(DisplayValue, DevicePropertyFormatter.DisplayUnits);
                    }
                }
                else
                {
                    _stringValue = Setting.Formatter.GetValueAsString(DisplayValue, DevicePropertyFormatter.DisplayUnits);
                }
            }
        }

        OnPropertyChanged(nameof(StringValue));
        ValidateProperty(StringValue, nameof(StringValue));
    }

    #endregion

    #region Methods

    [Localizable(false)]
    private void SetInvalidValue(string value, Exception exception)
    {
        Logger.LogWarning(exception, "Failed to format {Value} when setting the value for {Setting} because: {Exception}", value, Setting.DisplayName, exception.Message);
        _isInvalidDecimalValue = true;
    }

    #endregion

    #region Variables

    private readonly DecimalValueFormatter _formatter;
    private readonly DecimalPropertyValueValidator _validator;
    private string _stringValue;
    private bool _isInvalidDecimalValue;

    #endregion
}
