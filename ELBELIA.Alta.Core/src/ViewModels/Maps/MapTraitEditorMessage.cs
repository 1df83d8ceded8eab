/*
 * Requests the trait editor as a dialog in the maps context, carrying the trait to edit.
 */
using ELBELIA.Alta.Map;
using DorneBex.Core;
using DorneBex.Mvvm;

namespace ELBELIA.Alta.ViewModels.Maps;

[ScreenMessage]
public partial class MapTraitEditorMessage : ScreenChangeMessage<MapTraitEditorViewModel>, IRoutableScreenRequest
{
    public new string RouteName { get; } = "MapTraitEditor";

    public MapTraitEditorMessage(Trait trait)
        : base(MirusViewContext.Maps)
    {
        SelectedTrait = trait;
        Type = ScreenRequestType.Dialog;
    }

    /// <summary>
    /// Null when the message was built from a URI.
    /// </summary>
    public Trait SelectedTrait { get; }
}
