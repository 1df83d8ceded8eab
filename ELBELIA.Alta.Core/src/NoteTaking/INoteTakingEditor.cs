/*
 * Pairs a trait value view model with a focus request and an event raised when the editor gets
 * focus.
 */
using ELBELIA.Alta.ViewModels.NoteTaking;
using System;

namespace ELBELIA.Alta.NoteTaking;

public interface INoteTakingEditor
{
    NoteTakingTraitValueViewModel ViewModel { get; }

    event EventHandler EditorGotFocus;

    void SetFocus();
}
