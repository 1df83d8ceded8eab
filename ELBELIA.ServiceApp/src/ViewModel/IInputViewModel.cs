/*
 * Contract for input view models that report pending changes and invalid input, raise an event
 * when either flag changes, and can reset.
 */
using System;
using DorneBex.Core;

namespace ELBELIA.ServiceApp.ViewModel;

public interface IInputViewModel
{
    bool HasChanges { get; }
    bool IsInvalid { get; }
    void Reset();

    event EventHandler<ValueChangedEventArgs<bool>> HasChangesChanged;
    event EventHandler<ValueChangedEventArgs<bool>> IsInvalidChanged;
}
