/*
 * Exposes the twelve coefficients of a ModuleCoefficients value as separately bindable double
 * properties, with a command that restores the defaults. Each setter writes into the base's
 * valueInternal, raises changing and changed for its own name, then calls InvalidateValue. The
 * override of InvalidateValue also refreshes IsUncalibrated and re-queries whether Reset can run.
 * Reset assigns the default through Value instead of the per-axis setters, so it raises change
 * notifications for all twelve properties itself.
 */
using CommunityToolkit.Mvvm.Input;

namespace ELBELIA.ServiceApp.ViewModel;

public sealed partial class ModuleCoefficientsInputViewModel : InputViewModelBase<ModuleCoefficients>
{
    public ModuleCoefficientsInputViewModel(string name, ModuleCoefficients savedValue, Predicate<ModuleCoefficients>? validator = null)
        : base(name, savedValue, validator)
    {
    }

    public double Ax
    {
        // Reads through Value, while the setter writes valueInternal directly.
        get => Value.Ax;
        set
        {
            // Changing is raised before the write and changed after it, so listeners see the old
            // and new number in order. InvalidateValue runs last, so validation and the
            // calibration flag follow the new coefficient.
            OnPropertyChanging(nameof(Ax));
            valueInternal.Ax = value;
            OnPropertyChanged(nameof(Ax));
            InvalidateValue();
        }
    }
    public double Ay
    {
        get => Value.Ay;
        set
        {
            OnPropertyChanging(nameof(Ay));
            valueInternal.Ay = value;
            OnPropertyChanged(nameof(Ay));
            InvalidateValue();
        }
    }
    public double Az
    {
        get => Value.Az;
        set
        {
            OnPropertyChanging(nameof(Az));
            valueInternal.Az = value;
            OnPropertyChanged(nameof(Az));
            InvalidateValue();
        }
    }


    public double Bx
    {
        get => Value.Bx;
        set
        {
            OnPropertyChanging(nameof(Bx));
            valueInternal.Bx = value;
            OnPropertyChanged(nameof(Bx));
            InvalidateValue();
        }
    }
    public double By
    {
        get => Value.By;
        set
        {
            OnPropertyChanging(nameof(By));
            valueInternal.By = value;
            OnPropertyChanged(nameof(By));
            InvalidateValue();
        }
    }
    public double Bz
    {
        get => Value.Bz;
        set
        {
            OnPropertyChanging(nameof(Bz));
            valueInternal.Bz = value;
            OnPropertyChanged(nameof(Bz));
            InvalidateValue();
        }
    }

    public double Cx
    {
        get => Value.Cx;
        set
        {
            OnPropertyChanging(nameof(Cx));
            valueInternal.Cx = value;
            OnPropertyChanged(nameof(Cx));
            InvalidateValue();
        }
    }
    public double Cy
    {
        get => Value.Cy;
        set
        {
            OnPropertyChanging(nameof(Cy));
            valueInternal.Cy = value;
            OnPropertyChanged(nameof(Cy));
            InvalidateValue();
        }
    }
    public double Cz
    {
        get => Value.Cz;
        set
        {
            OnPropertyChanging(nameof(Cz));
            valueInternal.Cz = value;
            OnPropertyChanged(nameof(Cz));
            InvalidateValue();
        }
    }

    public double Dx
    {
        get => Value.Dx;
        set
        {
            OnPropertyChanging(nameof(Dx));
            valueInternal.Dx = value;
            OnPropertyChanged(nameof(Dx));
            InvalidateValue();
        }
    }
    public double Dy
    {
        get => Value.Dy;
        set
        {
            OnPropertyChanging(nameof(Dy));
            valueInternal.Dy = value;
            OnPropertyChanged(nameof(Dy));
            InvalidateValue();
        }
    }
    public double Dz
    {
        get => Value.Dz;
        set
        {
            OnPropertyChanging(nameof(Dz));
            valueInternal.Dz = value;
            OnPropertyChanged(nameof(Dz));
            InvalidateValue();
        }
    }

    /// <summary>
    /// True while Value compares equal by == to ModuleCoefficients.Default. This flag is what
    /// enables or disables Reset.
    /// </summary>
    public bool IsUncalibrated => Value == ModuleCoefficients.Default;

    /// <summary>
    /// Every coefficient setter ends here. The base step runs first, then the derived flag and the
    /// command state are refreshed. Without this, a bound Reset button would keep a stale enabled
    /// state after an edit.
    /// </summary>
    protected override void InvalidateValue()
    {
        base.InvalidateValue();
        OnPropertyChanged(nameof(IsUncalibrated));
        ResetCommand.InvalidateCanExecute();
    }

    /// <summary>
    /// The toolkit generator builds ResetCommand from this method, dropping the On prefix, and asks
    /// CanReset before each run.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReset))]
    private void OnReset()
    {
        // Writes through Value rather than the individual setters, so none of the per-axis
        // notifications fire on their own.
        Value = ModuleCoefficients.Default;
        // Each axis name is raised explicitly so every bound field redraws with the default
        // numbers.
        OnPropertyChanged(nameof(Ax));
        OnPropertyChanged(nameof(Bx));
        OnPropertyChanged(nameof(Cx));
        OnPropertyChanged(nameof(Dx));

        OnPropertyChanged(nameof(Ay));
        OnPropertyChanged(nameof(By));
        OnPropertyChanged(nameof(Cy));
        OnPropertyChanged(nameof(Dy));

        OnPropertyChanged(nameof(Az));
        OnPropertyChanged(nameof(Bz));
        OnPropertyChanged(nameof(Cz));
        OnPropertyChanged(nameof(Dz));
    }

    /// <summary>
    /// Reset is offered only when the coefficients differ from the defaults.
    /// </summary>
    private bool CanReset() => !IsUncalibrated;
}
