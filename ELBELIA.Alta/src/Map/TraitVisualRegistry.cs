using System.Windows.Media;
using DorneBex.Mvvm;

namespace ELBELIA.Alta.Map;

/// <summary>
/// The colours and icons registered for traits. An icon no one registered is asked of the
/// <see cref="IconRequested"/> handlers, with the active template's name, and falls back to the
/// default the event arguments start with.
/// </summary>
public sealed class TraitVisualRegistry : ITraitVisualRegistry
{
    private readonly Dictionary<string, Color> _colors = [];
    private readonly Dictionary<string, AppIcon> _icons = [];
    private readonly ITemplateProvider _templateProvider;

    public TraitVisualRegistry(ITemplateProvider templateProvider)
    {
        _templateProvider = templateProvider ?? throw new ArgumentNullException(nameof(templateProvider));
    }

    public event EventHandler<CreateIconEventArgs>? IconRequested;

    public object? CreateIcon(string name)
    {
        if (_icons.TryGetValue(name, out var icon))
            return icon;

        var args = new CreateIconEventArgs(name, _templateProvider.Template?.Name ?? string.Empty);
        IconRequested?.Invoke(this, args);
        return args.Icon;
    }

    /// <summary>
    /// Transparent for a trait with no colour registered.
    /// </summary>
    public Color GetTraitColor(Trait trait) => _colors.GetValueOrDefault(trait.Name);

    public void RegisterTraitColor(string traitName, Color color) => _colors[traitName] = color;

    public void RegisterTraitIcon(string traitName, AppIcon icon) => _icons[traitName] = icon;
}
