/*
 * Builds and drives the view model for one editable device setting. The static factory picks a
 * concrete subclass from the setting's formatter and validator. Each instance mirrors the
 * setting's value in Value and converts it to and from display units through DisplayValue. It
 * validates through the data-annotation hook and tracks dirty and invalid state, reporting changes
 * to the parent list, and it writes the value back in Save. The device's ValueReceived and
 * SettingSaved events refresh Value unless the current edit is invalid, and Dispose unsubscribes
 * from them.
 */
using System.ComponentModel.DataAnnotations;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core;
using DorneBex.Core.Units;
using ELBELIA.Alta.Setup;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using DisplayUnitSystem = ELBELIA.Devices.DeviceProperties.Units;


namespace ELBELIA.Alta.ViewModels.Setup;

public abstract partial class DeviceSettingViewModel : ViewModelBase, IDeviceSettingViewModel
{
    /// <summary>
    /// Attempts to find a <see cref="DeviceSettingViewModel"/> that can be used with the specified <paramref name="setting"/>.
    /// </summary>
    public static DeviceSettingViewModel GetViewModel(IDeviceSetting? setting,
                                                      IPersistableSetupList? parent = null,
                                                      IDescriptionProvider? descriptionProvider = null,
                                                      ILoggerFactory? loggerFactory = null)
    {
        DeviceSettingViewModel viewModel;
        // The formatter is checked before the validator, so a pick-list setting always gets
        // PickListSettingViewModel whatever its validator is.
        if (setting is not null && setting.Formatter is PickListValueFormatter)
        {
            viewModel = new PickListSettingViewModel(setting, parent, descriptionProvider, loggerFactory.CreateLogger<PickListSettingViewModel>());
        }
        else
        {
            // Cases are tried top to bottom, so bool and DateTime value types win over the
            // validator-class cases. A string-typed validator reaches TextSettingViewModel only
            // when none of the named validator classes match, and a null validator matches no
            // case.
            switch (setting!.Validator)
            {
                case { } validator when validator.ValueType == typeof(bool):
                    viewModel = new BooleanSettingViewModel(setting, parent, descriptionProvider, loggerFactory.CreateLogger<BooleanSettingViewModel>());
                    break;
                case { } validator when validator.ValueType == typeof(DateTime):
                    viewModel = new DateSettingViewModel(setting, parent, descriptionProvider, loggerFactory.CreateLogger<DateSettingViewModel>());
                    break;
                case DecimalPropertyValueValidator:
                    viewModel = new DecimalSettingViewModel(setting, parent, descriptionProvider, loggerFactory.CreateLogger<DecimalSettingViewModel>());
                    break;
                case DefaultPropertyValueValidator:
                    viewModel = new GenericSettingViewModel(setting, parent, descriptionProvider, loggerFactory.CreateLogger<GenericSettingViewModel>());
                    break;
                case NumericPropertyValueValidator:
                    viewModel = new NumericSettingViewModel(setting, parent, descriptionProvider, loggerFactory.CreateLogger<NumericSettingViewModel>());
                    break;
                case TextPropertyValueValidator:
                    viewModel = new TextSettingViewModel(setting, parent, descriptionProvider, loggerFactory.CreateLogger<TextSettingViewModel>());
                    break;
                case { } validator when validator.ValueType == typeof(string):
                    viewModel = new TextSettingViewModel(setting, parent, descriptionProvider, loggerFactory.CreateLogger<TextSettingViewModel>());
                    break;
                default:
                    // Reached when the validator is null or matches none of the cases above.
                    throw new ArgumentNullException($"Could not determine the setting view model to use for the type {setting!.Value!.GetType().Name}");
            }
        }

        return viewModel;
    }
}

public abstract partial class DeviceSettingViewModel : IPersistableSetupItem, IParentedSettingPanelItem
{
    /// <summary>
    /// Holds the message from the last failed Value validation; ValidateCore clears it when
    /// validation passes.
    /// </summary>
    [ObservableProperty] private string _invalidSettingReason = string.Empty;
    /// <summary>
    /// The generated setter calls OnIsDirtyChanged, which keeps the parent's dirty-child set in
    /// step.
    /// </summary>
    [ObservableProperty] private bool _isDirty;

    private object? _value;
    private bool _isInvalid;
    /// <summary>
    /// Set when the last Save threw and cleared on every Value assignment; DetermineIfValid reads
    /// it so a failed write marks the item invalid.
    /// </summary>
    private bool _hasSaveFailure;

    protected DeviceSettingViewModel(IDeviceSetting setting, IPersistableSetupList? parent, IDescriptionProvider? descriptions, ILogger<DeviceSettingViewModel> logger) : base(logger)
    {
        Parent = parent;
        Setting = setting;
        // These handlers are removed in Dispose.
        Setting.ValueReceived += OnValueReceived;
        Setting.SettingSaved += OnSettingSaved;
        DescriptionProvider = descriptions;
        // Setting, Parent and DescriptionProvider are assigned first because this assignment runs
        // coercion, the dirty check, the parent hooks and validation.
        Value = Setting.Value;
    }

    public IDeviceSetting Setting { get; }

    public bool IsInvalid
    {
        get { return _isInvalid; }
        private set
        {
            // SetProperty returns true only when the flag actually changes, so the parent is told
            // only on transitions.
            if (SetProperty(ref _isInvalid, value))
            {
                OnIsInvalidChanged(value);
            }
        }
    }

    /// <summary>
    /// Gets/sets the value to use for the setting.
    /// </summary>
    [CustomValidation(typeof(DeviceSettingViewModel), nameof(ValidateSettingValue))]
    public object? Value
    {
        get => _value;
        set
        {
            var oldValue = _value;
            // Passing false skips the built-in validation; it runs explicitly below, after the
            // dirty flag and change events are updated.
            SetProperty(ref _value, CoerceValue(value), false);
            // A new value means an earlier save failure no longer applies, so validation can pass
            // again.
            _hasSaveFailure = false;

            IsDirty = DetermineIfIsDirty();
            OnValueChanged(_value, oldValue);
            OnPropertyChanged(nameof(DisplayValue));
            // Both properties are validated so the error reaches whichever one the view binds.
            ValidateProperty(_value, nameof(Value));
            ValidateProperty(DisplayValue, nameof(DisplayValue));
        }
    }

    protected IDescriptionProvider? DescriptionProvider { get; }
    public IPersistableSetupList? Parent { get; }
    ISettingPanelItem? IParentedSettingPanelItem.Parent => Parent as ISettingPanelItem;

    /// <summary>
    /// Gets or sets the setting value, in the current display units.
    /// </summary>
    [CustomValidation(typeof(DeviceSettingViewModel), nameof(ValidateSettingValue))]
    public object? DisplayValue
    {
        // Converts Value from device units into the current display units on every read.
        get => DevicePropertyFormatter.GetConvertedValueInDisplayUnits(Setting.DevicePropertyUnits, Value);
        set
        {
            object? realValue;
            // Subclasses may coerce the entered value before it is converted back to device units.
            var workingValue = CoerceDisplayValue(value);
            try
            {
                realValue = DevicePropertyFormatter.ConvertBackToDeviceUnits(workingValue, Setting.DevicePropertyUnits);
            }
            catch (UnitConversionException ex)
            {
                // The exception is logged and rethrown, so the binding sees the failure and Value
                // stays unchanged.
                Logger.LogWarning(ex);
                throw;
            }
            Value = realValue;
        }
    }

    public string? Description
    {
        get
        {
            // The setting's own description wins; otherwise it is looked up by setting name and
            // the application's language, and it is null without a provider.
            if (!string.IsNullOrEmpty(Setting.Description))
            {
                return Setting.Description;
            }

            return DescriptionProvider?.GetDescription(Setting.Name, AltaInstanceManager.CurrentApplicationTwoLetterIsoLanguageName);
        }
    }
    /// <summary>
    /// Uses the unit of the global display system; settings without unit information get Unit.None.
    /// </summary>
    public Unit DisplayUnit => Setting.DevicePropertyUnits is { } units
        ? DevicePropertyFormatter.DisplayUnits switch
        {
            DisplayUnitSystem.Metric => units.MetricUnit,
            DisplayUnitSystem.English => units.EnglishUnit,
            DisplayUnitSystem.DeviceDefault => units.DefaultUnit,
            DisplayUnitSystem.None => Unit.None,
            _ => throw new ArgumentOutOfRangeException()
        }
        : Unit.None;

    /// <summary>
    /// Units and ShortUnits return null when the setting has no unit information, but an empty
    /// string when it does and the display system is None.
    /// </summary>
    public string? Units => Setting.DevicePropertyUnits is { } units
        ? DevicePropertyFormatter.DisplayUnits switch
        {
            DisplayUnitSystem.Metric => units.MetricUnit.ToLongString(),
            DisplayUnitSystem.English => units.EnglishUnit.ToLongString(),
            DisplayUnitSystem.DeviceDefault => units.DefaultUnit.ToLongString(),
            DisplayUnitSystem.None => string.Empty,
            _ => throw new ArgumentOutOfRangeException()
        }
        : null;

    /// <summary>
    /// Short form of Units, with the same null and empty-string rules.
    /// </summary>
    public string? ShortUnits => Setting.DevicePropertyUnits is { } units
        ? DevicePropertyFormatter.DisplayUnits switch
        {
            DisplayUnitSystem.Metric => units.MetricUnit.ToShortString(),
            DisplayUnitSystem.English => units.EnglishUnit.ToShortString(),
            DisplayUnitSystem.DeviceDefault => units.DefaultUnit.ToShortString(),
            DisplayUnitSystem.None => string.Empty,
            _ => throw new ArgumentOutOfRangeException()
        }
        : null;

    /// <summary>
    /// Falls back to the internal name when no display name is set.
    /// </summary>
    public string Name => Setting.DisplayName ?? Setting.Name;

    public abstract SettingType SettingType { get; }

    public virtual async Task Save()
    {
        // Nothing is written while the value is invalid or equals the setting's value.
        if (IsInvalid || IsDirty is false)
        {
            return;
        }

        try
        {
            // With ConfigureAwait(false) the rest of the method, including the IsDirty update, may
            // continue off the calling thread.
            await Setting.SetValueAsync(Value).ConfigureAwait(false);
            _hasSaveFailure = false;
        }
        catch (Exception e)
        {
            // The failure is logged, not rethrown; the flag makes the next DetermineIfValid call
            // report invalid.
            Logger.LogError(e);
            _hasSaveFailure = true;
        }
        // Recomputed against the setting's value after the write attempt.
        IsDirty = DetermineIfIsDirty();
    }

    ICommand IDeviceSettingViewModel.UndoCommand => UndoCommand;

    [RelayCommand]
    public virtual void Undo()
    {
        // Reverts to the device value. If that value is itself invalid, the validator's coerced
        // form replaces it; a failed Coerce is only logged and leaves the raw value.
        Value = Setting.Value;
        if (IsInvalid && Setting.Validator is not null)
        {
            try
            {
                Value = Setting.Validator.Coerce(Setting.Value);
            }
            catch (Exception e)
            {
                Logger.LogError(e);
            }
        }
    }

    /// <summary>
    /// Valid only when the last save did not fail and Value has no recorded errors.
    /// </summary>
    protected virtual bool DetermineIfValid()
        => _hasSaveFailure is false &&
           !GetErrors(nameof(Value)).Any();

    public static ValidationResult? ValidateSettingValue(object? value, ValidationContext context)
    {
        // Objects of other types pass without checks.
        if (context.ObjectInstance is not DeviceSettingViewModel instance)
        {
            return ValidationResult.Success;
        }

        var result = instance.ValidateCore(context.MemberName, value);

        // IsInvalid is refreshed after every validation, which adds or removes this item in the
        // parent's invalid set.
        instance.IsInvalid = instance.DetermineIfValid() is false;
        return result;
    }

    protected virtual ValidationResult? ValidateCore(string? memberName, object? value)
    {
        switch (memberName)
        {
            case nameof(Value):
                try
                {
                    // The validator reports a bad value by throwing
                    // PropertyValueValidationException; with no validator every value passes.
                    Setting.Validator?.Validate(value);
                    InvalidSettingReason = string.Empty;
                }
                catch (PropertyValueValidationException e)
                {
                    InvalidSettingReason = e.Message;
                    Logger.LogInformation(e, "Failed to set setting {Setting} to {Value}", Setting.Name, value);
                    return new ValidationResult(e.Message);
                }
                break;
            case nameof(DisplayValue):
                // DisplayValue has no rule of its own; it repeats the first error already recorded
                // for Value.
                var error = GetErrors(nameof(Value))?.FirstOrDefault();
                if (error is not null)
                {
                    return error;
                }
                break;
        }

        return ValidationResult.Success;
    }

    #region IDeviceSettingViewModel implementation


    public event EventHandler<ValueChangedEventArgs<object?>>? ValueChanged;

    /// <summary>
    /// Hook for subclasses to adjust a display-unit value before conversion; the default returns it
    /// unchanged.
    /// </summary>
    protected virtual object? CoerceDisplayValue(object? value) => value;

    /// <summary>
    /// Hook applied to every value assigned to Value; the default returns it unchanged.
    /// </summary>
    protected virtual object? CoerceValue(object? value) => value;

    protected virtual bool DetermineIfIsDirty()
    {
        var initialValue = Setting.Value;
        // For a non-null setting value Equals decides, so a boxed 5 against a boxed 5 is not
        // dirty. For a null setting value the item is dirty exactly when Value is non-null.
        return initialValue is null ? Setting.Value != Value : initialValue.Equals(Value) is false;
    }


    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Unsubscribing stops the setting's events from reaching this disposed view model.
        Setting.ValueReceived -= OnValueReceived;
        Setting.SettingSaved -= OnSettingSaved;
    }


    protected void OnSettingSaved(object? sender, EventArgs e)
    {
        // While the item is invalid, a save notification does not overwrite the user's pending
        // edit.
        if (IsInvalid)
        {
            return;
        }

        Value = Setting.Value;
    }

    protected virtual void OnValueChanged(object? newValue, object? oldValue)
    {
        // Listeners are notified first, then DisplayValue is revalidated against the new value.
        ValueChanged?.Invoke(this, new ValueChangedEventArgs<object?>(newValue, oldValue));
        ValidateProperty(DisplayValue, nameof(DisplayValue));
    }

    protected void OnValueReceived(object? sender, DevicePropertyValueReceivedEventArgs e)
    {
        // While the item is invalid, values pushed from the device do not overwrite the user's
        // pending edit.
        if (IsInvalid)
        {
            return;
        }

        Value = e.Value;
    }

    private void OnIsInvalidChanged(bool value)
    {
        if (Parent is null)
        {
            return;
        }

        // Items without a parent skip this bookkeeping; otherwise each transition adds or removes
        // this item, and the dirty state is then recomputed.
        if (value)
        {
            Parent.AddInvalidChild(this);
        }
        else
        {
            Parent.RemoveInvalidChild(this);
        }
        IsDirty = DetermineIfIsDirty();
    }

    partial void OnIsDirtyChanged(bool value)
    {
        if (Parent is null)
        {
            return;
        }

        // A dirty item is added to the parent's dirty set, and a clean one is removed.
        if (value)
        {
            Parent.AddDirtyChild(this);
            return;
        }
        Parent.RemoveDirtyChild(this);
    }

    #endregion
}
