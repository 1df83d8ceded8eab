using System;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Core;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp.ViewModel;

/// <summary>
/// Represents the base input view model.
/// </summary>
/// <typeparam name="T">The type of the setting.</typeparam>
public abstract partial class InputViewModelBase<T> : ViewModelBase, IInputViewModel
{
    [ObservableProperty]
    private bool _hasChanges;

    [ObservableProperty]
    private bool _isInvalid;

    [ObservableProperty]
    private T _savedValue;

    /// <summary>
    /// The backing field of <see cref="Value"/>.
    /// </summary>
    protected T valueInternal;

    /// <summary>
    /// Initializes a new instance of the <see cref="InputViewModelBase{T}" /> class.
    /// </summary>
    /// <param name="name">The name of the setting.</param>
    /// <param name="savedValue">The saved value of the setting.</param>
    /// <param name="validator">The validator delegate for the setting.</param>
    public InputViewModelBase(string name, T savedValue, Predicate<T>? validator = null)
    {
        Name = name;
        Validator = validator;
        _savedValue = savedValue;
        valueInternal = savedValue;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="InputViewModelBase{T}" /> class.
    /// </summary>
    /// <param name="name">The name of the setting.</param>
    /// <param name="savedValue">The saved value of the setting.</param>
    /// <param name="logger">The logging implementation.</param>
    /// <param name="validator">The validator delegate for the setting.</param>
    public InputViewModelBase(string name, T savedValue, ILogger<InputViewModelBase<T>> logger, Predicate<T>? validator = null)
        : base(logger)
    {
        Name = name;
        Validator = validator;
        _savedValue = savedValue;
        valueInternal = savedValue;
    }

    /// <inheritdoc/>
    public event EventHandler<ValueChangedEventArgs<bool>>? HasChangesChanged;

    /// <inheritdoc/>
    public event EventHandler<ValueChangedEventArgs<bool>>? IsInvalidChanged;

    /// <inheritdoc/>
    public string Name { get; }

    /// <inheritdoc/>
    public Predicate<T>? Validator { get; set; }

    /// <inheritdoc/>
    public virtual T Value
    {
        get => valueInternal;
        set
        {
            // SetProperty returns false when the value is equal, so setting the same value raises
            // no change and does not re-run validation.
            if (SetProperty(ref valueInternal, value))
            {
                InvalidateValue();
            }
        }
    }

    /// <inheritdoc/>
    public virtual void Reset()
    {
        Value = SavedValue;
    }

    /// <inheritdoc/>
    public virtual void UpdateSaved()
    {
        SavedValue = Value;
    }

    /// <inheritdoc/>
    public virtual void UpdateSaved(T value)
    {
        // Value is set first, so HasChanges is briefly true until SavedValue catches up; both end
        // equal and HasChanges ends false.
        Value = value;
        SavedValue = value;
    }

    /// <summary>
    /// Marks <see cref="HasChanges"/> as stale.
    /// </summary>
    protected void InvalidateHasChanges()
    {
        // The value has changes exactly when it differs from the saved value.
        HasChanges = !EqualityComparer<T>.Default.Equals(Value, SavedValue);
    }

    /// <summary>
    /// Marks <see cref="IsInvalid"/> as stale.
    /// </summary>
    protected void InvalidateIsInvalid()
    {
        // With no validator the value is never invalid; otherwise it is invalid exactly when the
        // predicate returns false.
        IsInvalid = !Validator?.Invoke(Value) ?? false;
    }

    /// <summary>
    /// Marks <see cref="Value"/> as stale.
    /// </summary>
    protected virtual void InvalidateValue()
    {
        // HasChanges and IsInvalid are updated before the Value change is raised, so handlers for
        // Value see consistent flags.
        InvalidateHasChanges();
        InvalidateIsInvalid();
        OnPropertyChanged(nameof(Value));
    }

    partial void OnHasChangesChanged(bool value)
    {
        // The old value is taken as the negation of the new one, which holds because the generated
        // callback fires only on an actual change.
        HasChangesChanged?.Invoke(this, new ValueChangedEventArgs<bool>(value, !value));
    }

    partial void OnIsInvalidChanged(bool value)
    {
        IsInvalidChanged?.Invoke(this, new ValueChangedEventArgs<bool>(value, !value));
    }

    /// <summary>
    /// A new saved value can make an unchanged Value differ from it, or match it again, so
    /// HasChanges must be recomputed.
    /// </summary>
    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
    partial void OnSavedValueChanged(T value) => InvalidateHasChanges();
}
