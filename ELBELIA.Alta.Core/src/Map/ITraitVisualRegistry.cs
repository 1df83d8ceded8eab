/*
 * Registers trait colors and icons by trait name and looks up a trait's color. CreateIcon returns
 * an untyped, possibly null object, and IconRequested carries CreateIconEventArgs.
 */
using DorneBex.Mvvm;
using System;
using System.Windows.Media;

namespace ELBELIA.Alta.Map;

public interface ITraitVisualRegistry
{
    object? CreateIcon(string name);

    Color GetTraitColor(Trait trait);

    event EventHandler<CreateIconEventArgs>? IconRequested;

    void RegisterTraitColor(string traitName, Color color);

    void RegisterTraitIcon(string traitName, AppIcon icon);
}
