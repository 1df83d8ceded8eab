/*
 * Holds a named boolean input; the generic base receives its saved value and optional validator.
 */
using System;

namespace ELBELIA.ServiceApp.ViewModel;

public sealed class BoolInputViewModel : InputViewModelBase<bool>
{
    public BoolInputViewModel(
        string name,
        bool savedValue,
        Predicate<bool>? validator = null)
        : base(name, savedValue, validator)
    {
    }
}
