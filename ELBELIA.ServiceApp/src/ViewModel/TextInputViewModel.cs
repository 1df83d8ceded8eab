/*
 * Binds a named string input to its saved value and an optional validator.
 */
using System;

namespace ELBELIA.ServiceApp.ViewModel;

public sealed class TextInputViewModel : InputViewModelBase<string>
{
    public TextInputViewModel(string name, string savedValue, Predicate<string>? validator = null) : base(name, savedValue, validator)
    {
    }
}
