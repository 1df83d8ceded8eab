using CommunityToolkit.Mvvm.Input;
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELBELIA.ServiceApp.ViewModel;

/// <summary>
/// View model for <see cref="NumericInput"/>.
/// </summary>
public sealed partial class NumericInputViewModel : InputViewModelBase<int>
{
    /// <summary>
    /// Constructs a new instance of <see cref="NumericInputViewModel"/>.
    /// </summary>
    /// <param name="name"><inheritdoc cref="ISetting.Name"/></param>
    /// <param name="savedValue">Initial <see cref="InputViewModelBase{T}.SavedValue"/>.</param>
    public NumericInputViewModel(string name, int savedValue) : base(name, savedValue, null)
    {
        Validator = Validate;
    }

    #region Public Properties

    /// <summary>Min allowed value.</summary>
    public int MinValue
    {
        get;
        set;
    }

    /// <summary>Max allowed value.</summary>
    public int MaxValue
    {
        get;
        set;
    } = int.MaxValue;

    public int Step
    {
        get;
        set;
    } = 1;

    #endregion Public Properties

    [RelayCommand(CanExecute = nameof(CanDecrement))]
    public void Decrement()
    {
        // The result is clamped to the range, so a step that would overshoot stops at MinValue.
        Value = Math.Max(MinValue, Math.Min(MaxValue, Value - Step));
    }

    [RelayCommand(CanExecute = nameof(CanIncrement))]
    public void Increment()
    {
        // Clamping stops at the last value on the step grid that does not exceed MaxValue.
        Value = Math.Max(MinValue, Math.Min(MaxValue - (MaxValue - MinValue) % Step, Value + Step));
    }

    private bool CanDecrement()
    {
        return Value > MinValue;
    }

    private bool CanIncrement()
    {
        return Value < MaxValue;
    }

    private bool Validate(int value)
    {
        // A value is valid only on the grid from MinValue; with min 0x40, max 0x48 and step 8,
        // only 0x40 and 0x48 pass.
        return value >= MinValue && value <= MaxValue && (value - MinValue) % Step == 0;
    }
}
