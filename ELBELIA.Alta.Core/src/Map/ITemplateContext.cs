using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Map;

/// <summary>
/// The active template of the open map, with the custom traits a note taker edits and the trait
/// selected among them.
/// </summary>
public interface ITemplateContext : ITemplateLifecycle, ITemplateProvider
{
    /// <summary>
    /// The custom traits of the active template, in their collection order; empty while no template
    /// is active.
    /// </summary>
    IReadOnlyList<Trait> CustomTraits { get; }

    Trait? SelectedTrait { get; set; }

    event EventHandler? SelectedTraitChanged;

    bool CanMoveSelectedTraitDown();

    bool CanMoveSelectedTraitUp();

    bool CanRemoveSelectedTrait();

    /// <summary>
    /// The custom trait at the index, or null when the index is outside the list.
    /// </summary>
    Trait? GetCustomTraitAtIndex(int index);

    Task MoveSelectedTraitDown();

    Task MoveSelectedTraitUp();

    Task RemoveSelectedTrait();

    /// <summary>
    /// Makes the given traits the custom traits of the active template and stores it.
    /// </summary>
    Task UpdateCustomTraits(IReadOnlyList<Trait> traits);
}
