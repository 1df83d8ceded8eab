/*
 * Holds a named byte input; the generic base receives its saved value and optional validator.
 */
using System;

namespace ELBELIA.ServiceApp.ViewModel;

public sealed class ByteInputViewModel : InputViewModelBase<byte>
{
    public ByteInputViewModel(
        string name,
        byte savedValue,
        Predicate<byte>? validator = null)
        : base(name, savedValue, validator)
    {
    }
}
