/*
 * Holds the active template in memory with its selected custom trait, and saves changes through
 * the open map's storage. CreateTemplate only builds and saves a template; it becomes active
 * through SetActiveTemplate, which selects its first custom trait and raises TemplateChanged with
 * the new and previous template. Moves, removals and replacements change the active template's
 * list in place, then save it and raise TemplateChanged with that template as both new and
 * previous. Moves and removals return quietly while no template is active or nothing is selected,
 * while UpdateCustomTraits throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using Microsoft.Extensions.Logging;
using DorneBex.Core;

namespace ELBELIA.Alta.Map;

/// <summary>
/// Builds the harvest or note taking template from a setup request, keeps the active one and the
/// trait selected in it, and stores every change in the open map.
/// </summary>
[Injectable<ITemplateContext>(InjectAs.Singleton)]
public sealed class TemplateContext : ITemplateContext
{
    private readonly IMapStorageAccess _storageAccess;
    private readonly ILogger<TemplateContext> _logger;
    private Trait? _selectedTrait;

    public TemplateContext(IMapStorageAccess storageAccess, ILogger<TemplateContext> logger)
    {
        _storageAccess = storageAccess ?? throw new ArgumentNullException(nameof(storageAccess));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Template? Template { get; private set; }

    /// <summary>
    /// ToList gives a fresh copy on each read, so a list a caller holds does not follow later
    /// edits.
    /// </summary>
    public IReadOnlyList<Trait> CustomTraits => Template?.CustomTraits.ToList() ?? [];

    public Trait? SelectedTrait
    {
        get => _selectedTrait;
        set
        {
            // Setting the trait already selected, as Equals decides, raises no
            // SelectedTraitChanged.
            if (Equals(_selectedTrait, value))
            {
                return;
            }

            _selectedTrait = value;
            SelectedTraitChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler<TemplateChangedEventArgs>? TemplateChanged;

    public event EventHandler? SelectedTraitChanged;

    /// <summary>
    /// The template is named after the navigation order. Each data source named in the request
    /// gives its reserved device trait, in its repetitive form when the request asks for
    /// repetitive data; the custom traits follow in the order given. A repetitive custom trait
    /// makes the request repetitive.
    /// </summary>
    public async Task<Template> CreateTemplate(CreateTemplateRequest args)
    {
        ArgumentNullException.ThrowIfNull(args);

        var template = new Template(args.NavigationOrder == NavigationOrder.NoteTaking ? ReservedTemplates.NoteTaking : ReservedTemplates.Harvest);
        IReadOnlyList<Trait> customTraits = args.CustomTraits ?? [];
        // This runs before the data-source loop, so one repetitive custom trait turns weight and
        // moisture into their repetitive forms. It also writes back into the caller's request.
        args.IsRepetitiveData |= customTraits.Any(t => t.Repetitive);

        foreach (string dataSource in args.DataSources)
        {
            // Test weight has no repetitive form, and an unknown source throws before anything is
            // saved.
            Trait trait = dataSource switch
            {
                ReservedTraits.Weight => args.IsRepetitiveData ? ReservedTraits.RepetitiveWeightTrait : ReservedTraits.WeightTrait,
                ReservedTraits.Moisture => args.IsRepetitiveData ? ReservedTraits.RepetitiveMoistureTrait : ReservedTraits.MoistureTrait,
                ReservedTraits.TestWeight => ReservedTraits.TestWeightTrait,
                _ => throw new ArgumentOutOfRangeException(nameof(args), dataSource, "Unknown data source")
            };
            template.DataSourcesAndDependencies[trait] = new List<Trait>();
        }

        foreach (Trait trait in customTraits)
        {
            template.CustomTraits.Add(trait);
        }

        await _storageAccess.Storage.SaveTemplate(template).ConfigureAwait(false);
        _logger.LogDebug("Template {TemplateName} created with {DataSourceCount} data sources and {TraitCount} custom traits",
            template.Name, template.DataSourcesAndDependencies.Count, template.CustomTraits.Count);
        return template;
    }

    public Task<Template> GetCurrentConfigurationTemplate() => _storageAccess.Storage.GetCurrentTemplate();

    public async Task SetActiveTemplate(Template template)
    {
        Template? previous = Template;
        Template = template;
        // The earlier selection is always replaced, and a null template leaves nothing selected.
        SelectedTrait = template?.CustomTraits.FirstOrDefault();
        await TemplateChanged.InvokeAsync(this, new TemplateChangedEventArgs(template, previous)).ConfigureAwait(false);
    }

    public Trait? GetCustomTraitAtIndex(int index)
        => Template is { } template && index >= 0 && index < template.CustomTraits.Count ? template.CustomTraits[index] : null;

    public bool CanMoveSelectedTraitUp() => IndexOfSelected() > 0;

    public bool CanMoveSelectedTraitDown()
    {
        int index = IndexOfSelected();
        // Template is non-null here because IndexOfSelected gives -1 without one. With three
        // traits, index 2 gives 2 < 2, which is false.
        return index >= 0 && index < Template!.CustomTraits.Count - 1;
    }

    public bool CanRemoveSelectedTrait() => IndexOfSelected() >= 0;

    public Task MoveSelectedTraitUp() => MoveSelectedTrait(-1);

    public Task MoveSelectedTraitDown() => MoveSelectedTrait(1);

    /// <summary>
    /// The trait that took the removed one's place is selected next, or the last one when the
    /// removed trait was last.
    /// </summary>
    public async Task RemoveSelectedTrait()
    {
        int index = IndexOfSelected();
        if (index < 0)
        {
            return;
        }

        IList<Trait> traits = Template!.CustomTraits;
        traits.RemoveAt(index);
        // Removing index 1 of four traits selects the new index 1, while removing index 3 of four
        // selects index 2, the new last one.
        SelectedTrait = traits.Count == 0 ? null : traits[Math.Min(index, traits.Count - 1)];
        await StoreAndNotify().ConfigureAwait(false);
    }

    public async Task UpdateCustomTraits(IReadOnlyList<Trait> traits)
    {
        ArgumentNullException.ThrowIfNull(traits);
        if (Template is null)
        {
            throw new InvalidOperationException("No template is active.");
        }

        Template.CustomTraits.Clear();
        foreach (Trait trait in traits)
        {
            Template.CustomTraits.Add(trait);
        }

        // A selection still in the new list is kept. Otherwise the first trait is selected, or
        // null when the list is empty.
        if (SelectedTrait is null || !Template.CustomTraits.Contains(SelectedTrait))
        {
            SelectedTrait = Template.CustomTraits.FirstOrDefault();
        }

        await StoreAndNotify().ConfigureAwait(false);
    }

    /// <summary>
    /// -1 covers no template, no selection, and a selection not in the list, and every public check
    /// and edit keys off it.
    /// </summary>
    private int IndexOfSelected() => Template is null || SelectedTrait is null ? -1 : Template.CustomTraits.IndexOf(SelectedTrait);

    private async Task MoveSelectedTrait(int offset)
    {
        int index = IndexOfSelected();
        int target = index + offset;
        // The || stops at index < 0, so Template! is reached only once a selection has proved a
        // template active. Moves out of range neither save nor notify.
        if (index < 0 || target < 0 || target >= Template!.CustomTraits.Count)
        {
            return;
        }

        IList<Trait> traits = Template.CustomTraits;
        (traits[index], traits[target]) = (traits[target], traits[index]);
        await StoreAndNotify().ConfigureAwait(false);
    }

    private async Task StoreAndNotify()
    {
        // The save completes before any TemplateChanged handler runs.
        await _storageAccess.Storage.SaveTemplate(Template!).ConfigureAwait(false);
        await TemplateChanged.InvokeAsync(this, new TemplateChangedEventArgs(Template!, Template!)).ConfigureAwait(false);
    }
}
