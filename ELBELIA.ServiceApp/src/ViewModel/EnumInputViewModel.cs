using System;

namespace ELBELIA.ServiceApp.ViewModel;

/// <summary>
/// Represents a view model that handles input for matters of enumerated values.
/// </summary>
/// <typeparam name="T">The type of the setting.</typeparam>
public sealed class EnumInputViewModel<T> : InputViewModelBase<T>
{
    /// <inheritdoc cref="InputViewModelBase{T}(string,T,Predicate{T})" />
    public EnumInputViewModel(string name, T savedValue, Predicate<T>? validator = null)
        : base(name, savedValue, validator)
    {
        // Enum.GetValues lists every declared member in order of value, so the combo box offers
        // all of them, including any the validator would reject.
        Values = (T[])Enum.GetValues(typeof(T));
    }

    /// <summary>
    /// The values to populate the combo list with.
    /// </summary>
    public T[] Values { get; }
}
