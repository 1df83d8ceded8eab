using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Map;

/// <summary>
/// Provides methods for managing custom traits in a user interface-driven context.
/// </summary>
public interface ITraitSelection
{
    /// <summary>
    /// Gets or sets the currently selected trait.
    /// </summary>
    Trait? SelectedTrait { get; set; }

    /// <summary>
    /// Raised whenever SelectedTrait changes, including when it becomes null.
    /// </summary>
    event EventHandler? SelectedTraitChanged;

    /// <summary>
    /// The Can methods let callers enable commands before invoking the matching asynchronous
    /// operation.
    /// </summary>
    bool CanMoveSelectedTraitDown();

    bool CanMoveSelectedTraitUp();

    bool CanRemoveSelectedTrait();

    Task MoveSelectedTraitDown();

    Task MoveSelectedTraitUp();

    Task RemoveSelectedTrait();

    /// <summary>
    /// Index refers to a position in the custom trait list.
    /// </summary>
    Trait GetCustomTraitAtIndex(int index);

    /// <summary>
    /// Replaces the custom trait list with the given ordered traits.
    /// </summary>
    Task UpdateCustomTraits(IReadOnlyList<Trait> traits);
}
