/*
 * Steps through a settable list of note-taking editors and exposes the current and previous
 * editors, each possibly null. The up, down, left and right moves return a bool result, while
 * MoveNext returns none. SetCurrent picks an editor by TraitDataKey. The collection order changes
 * asynchronously and is announced through CollectionOrderChanged.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.NoteTaking;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Navigation;

public interface INoteTakingNavigator
{
    INoteTakingEditor? Current { get; }

    NoteTakingCollectionOrder NoteTakingCollectionOrder { get; }

    INoteTakingEditor? Previous { get; }

    IList<INoteTakingEditor> ValueEditors { get; set; }

    Task ChangeCollectionOrder(NoteTakingCollectionOrder order);

    event EventHandler<AsyncEventArgs>? CollectionOrderChanged;

    event EventHandler<CurrentEditorChangedEventArgs>? CurrentEditorChanged;

    Task<bool> MoveDown();

    Task<bool> MoveLeft();

    Task MoveNext();

    Task<bool> MoveRight();

    Task<bool> MoveUp();

    event EventHandler<AsyncEventArgs>? NavigateBackRequested;

    event EventHandler<AsyncEventArgs>? ReachedEnd;

    void SetCurrent(TraitDataKey currentTraitDataKey);
}
