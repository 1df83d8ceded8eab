/*
 * Edits a set of eight chassis coefficients as a single input value, and exposes each coefficient
 * as its own bindable double. Each setter writes straight into the base's working value and raises
 * change notifications for that coefficient. It then calls InvalidateValue, which here also
 * refreshes IsUncalibrated and whether the reset command may run. The reset command restores the
 * default coefficients and is enabled only while the current value differs from that default.
 */
using System;

using CommunityToolkit.Mvvm.Input;


namespace ELBELIA.ServiceApp.ViewModel;

public sealed class ChassisCoefficientsInputViewModel : InputViewModelBase<ChassisCoefficients>
{
    /// <summary>
    /// The reset command's can-execute check reads IsUncalibrated, so the command stays disabled
    /// while the value equals the defaults; InvalidateValue re-queries it after each coefficient
    /// edit.
    /// </summary>
    public ChassisCoefficientsInputViewModel(
        string name,
        ChassisCoefficients savedValue,
        Predicate<ChassisCoefficients>? validator = null)
        : base(name, savedValue, validator) => this.ResetCommand = new(this.ExecuteReset, () => !this.IsUncalibrated);

    public double Ap
    {
        get => this.Value.Ap;
        // Mutates the working value in place rather than assigning Value, so the base learns of
        // the edit through the InvalidateValue call that follows; the other seven setters keep the
        // same order of steps.
        set
        {
            this.OnPropertyChanging(nameof(this.Ap));
            this.valueInternal.Ap = value;
            this.OnPropertyChanged(nameof(this.Ap));
            this.InvalidateValue();
        }
    }

    public double At
    {
        get => this.Value.At;
        set
        {
            this.OnPropertyChanging(nameof(this.At));
            this.valueInternal.At = value;
            this.OnPropertyChanged(nameof(this.At));

            this.InvalidateValue();
        }
    }

    public double Bp
    {
        get => this.Value.Bp;
        set
        {
            this.OnPropertyChanging(nameof(this.Bp));
            this.valueInternal.Bp = value;
            this.OnPropertyChanged(nameof(this.Bp));

            this.InvalidateValue();
        }
    }

    public double Bt
    {
        get => this.Value.Bt;
        set
        {
            this.OnPropertyChanging(nameof(this.Bt));
            this.valueInternal.Bt = value;
            this.OnPropertyChanged(nameof(this.Bt));

            this.InvalidateValue();
        }
    }

    public double Cp
    {
        get => this.Value.Cp;
        set
        {
            this.OnPropertyChanging(nameof(this.Cp));
            this.valueInternal.Cp = value;
            this.OnPropertyChanged(nameof(this.Cp));

            this.InvalidateValue();
        }
    }

    public double Ct
    {
        get => this.Value.Ct;
        set
        {
            this.OnPropertyChanging(nameof(this.Ct));
            this.valueInternal.Ct = value;
            this.OnPropertyChanged(nameof(this.Ct));

            this.InvalidateValue();
        }
    }

    public double Dp
    {
        get => this.Value.Dp;
        set
        {
            this.OnPropertyChanging(nameof(this.Dp));
            this.valueInternal.Dp = value;
            this.OnPropertyChanged(nameof(this.Dp));

            this.InvalidateValue();
        }
    }

    public double Dt
    {
        get => this.Value.Dt;
        set
        {
            this.OnPropertyChanging(nameof(this.Dt));
            this.valueInternal.Dt = value;
            this.OnPropertyChanged(nameof(this.Dt));

            this.InvalidateValue();
        }
    }

    /// <summary>
    /// True whenever the current value equals ChassisCoefficients.Default, for example right after
    /// ExecuteReset.
    /// </summary>
    public bool IsUncalibrated => this.Value == ChassisCoefficients.Default;

    public RelayCommand ResetCommand { get; }

    /// <summary>
    /// Extends the base refresh so that every coefficient setter also updates IsUncalibrated and
    /// re-evaluates whether the reset command may run.
    /// </summary>
    protected override void InvalidateValue()
    {
        base.InvalidateValue();
        this.OnPropertyChanged(nameof(this.IsUncalibrated));
        this.ResetCommand.InvalidateCanExecute();
    }

    /// <summary>
    /// Assigns the defaults through Value, then raises a change for each coefficient. The
    /// per-coefficient properties read from Value, so bindings to them would otherwise keep showing
    /// the old numbers.
    /// </summary>
    private void ExecuteReset()
    {
        this.Value = ChassisCoefficients.Default;

        this.OnPropertyChanged(nameof(this.Ap));
        this.OnPropertyChanged(nameof(this.Bp));
        this.OnPropertyChanged(nameof(this.Cp));
        this.OnPropertyChanged(nameof(this.Dp));
        this.OnPropertyChanged(nameof(this.At));
        this.OnPropertyChanged(nameof(this.Bt));
        this.OnPropertyChanged(nameof(this.Ct));
        this.OnPropertyChanged(nameof(this.Dt));
    }
}
