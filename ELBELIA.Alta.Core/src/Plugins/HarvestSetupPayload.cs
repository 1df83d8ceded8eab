using ELBELIA.Alta.Map;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Navigation;
using ELBELIA.Devices;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Represents the payload of data passed to a harvest data collection plugin when data collection is starting
/// or resuming.
/// </summary>
public class HarvestSetupPayload
{
    /// <summary>
    /// Both lists are exposed only through read-only wrappers, so the Enable methods are the only
    /// way to add entries.
    /// </summary>
    private readonly List<Trait> _customTraits = [];
    private readonly List<string> _dataSources = [];

    /// <summary>
    /// Initializes a new instance of the <see cref="HarvestSetupPayload"/> class.
    /// </summary>
    /// <param name="plotCollector">
    /// The <see cref="IPlotCollector"/> to use for collection. If <c>null</c>, then note-taking is assumed to be the
    /// collection mode.
    /// </param>
    /// <param name="navigationService">
    /// The navigation service.
    /// </param>
    /// <param name="navigationData">
    /// The <see cref="NavigationData"/> to use for collection.
    /// </param>
    /// <param name="isResume">
    /// <c>true</c> if this payload is for resuming a previous data collection session; otherwise <c>false</c>.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="navigationData"/> is <c>null</c>.
    /// <para>-or-</para>
    /// <paramref name="navigationService"/> is <c>null</c>.
    /// </exception>
    public HarvestSetupPayload(IPlotCollector? plotCollector, INavigationServiceProvider navigationService,
        NavigationData navigationData, bool isResume = false)
    {
        // NavigationData has a public setter, but this null check applies only at construction;
        // later assignments are not checked.
        NavigationData = navigationData ?? throw new ArgumentNullException("navigationData");
        NavigationServiceProvider = navigationService ?? throw new ArgumentNullException("navigationService");

        PlotCollector = plotCollector;
        // Navigation order is fixed at construction from whether a plot collector was given:
        // NoteTaking without one, Harvest otherwise.
        NavigationOrder = PlotCollector is null ? NavigationOrder.NoteTaking : NavigationOrder.Harvest;
        IsResume = isResume;
    }

    /// <summary>
    /// Gets or sets a value indicating the method of data collection to use for this payload.
    /// </summary>
    public CollectionMode CollectionMode { get; set; }

    /// <summary>
    /// Gets a read-only collection of <see cref="Trait"/>s that can be collected along with the standard traits
    /// when <see cref="CollectionMode"/> is <see cref="CollectionMode.NoteTaking"/>.
    /// </summary>
    /// <remarks>
    /// These are custom traits that are collected in addition to the standard traits when
    /// the <see cref="CollectionMode"/> is <see cref="CollectionMode.NoteTaking"/>.
    /// <para/>
    /// This property has no use when <see cref="CollectionMode"/> is <see cref="CollectionMode.Plot"/>.
    /// </remarks>
    public ReadOnlyCollection<Trait> CustomTraits => _customTraits.AsReadOnly();

    /// <summary>
    /// Gets or sets a value indicating whether the user is allowed to enable/disable <see cref="CustomTraits"/>.
    /// </summary>
    public bool CustomTraitsEnabled { get; set; }

    /// <summary>
    /// Gets a read-only list of data source names associated with this instance.
    /// </summary>
    /// <remarks>
    /// Each data source name corresponds to a specific data source that can be collected along with the standard traits.
    /// </remarks>
    public ReadOnlyCollection<string> DataSources => _dataSources.AsReadOnly();

    /// <summary>
    /// Gets a value indicating whether this payload is for resuming a previous data collection session.
    /// </summary>
    public bool IsResume { get; }

    /// <summary>
    /// Gets or sets the navigation data.
    /// </summary>
    public NavigationData NavigationData { get; set; }

    /// <summary>
    /// Gets the navigation order.
    /// </summary>
    public NavigationOrder NavigationOrder { get; }

    /// <summary>
    /// Gets the navigation service provider.
    /// </summary>
    public INavigationServiceProvider NavigationServiceProvider { get; }

    /// <summary>
    /// Gets or sets a value indicating the order in which plot wizard screens are displayed when collection mode is
    /// <see cref="NoteTakingCollectionOrder.PlotWizard"/>.
    /// </summary>
    public NoteTakingCollectionOrder NoteTakingCollectionOrder { get; set; }

    /// <summary>
    /// Gets the plot collector.
    /// </summary>
    /// <remarks>
    /// If this property is <see langword="null"/>, then the assumption should be that the
    /// <see cref="CollectionMode"/> is <see cref="CollectionMode.NoteTaking"/>;
    /// otherwise the <see cref="CollectionMode"/> is <see cref="CollectionMode.Plot"/>.
    /// </remarks>
    public IPlotCollector? PlotCollector { get; }

    /// <summary>
    /// Gets or sets a value indicating whether the trait collection is repetitive, meaning each plot will follow
    /// the same collection pattern.
    /// </summary>
    public bool IsRepetitiveData { get; set; }

    /// <summary>
    /// Enables the specified <paramref name="trait"/> to be collected.
    /// </summary>
    /// <param name="trait"></param>
    /// <exception cref="InvalidOperationException">
    /// <see cref="CustomTraitsEnabled"/> is <see langword="false"/>.
    /// </exception>
    public void EnableCustomTrait(Trait trait)
    {
        // CustomTraitsEnabled must be set after construction and before any traits are enabled,
        // because it defaults to false.
        if (!CustomTraitsEnabled)
        {
            throw new InvalidOperationException(Properties.Resource.HarvestSetupPayload_EnableCustomTrait_Custom_traits_are_not_enabled_);
        }

        // Unlike data sources, traits are not de-duplicated; adding the same trait twice lists it
        // twice.
        _customTraits.Add(trait);
    }

    /// <summary>
    /// Enables a specific data source to be collected.
    /// </summary>
    /// <param name="dataSourceName">
    /// Gets the data source.
    /// </param>
    public void EnableDataSource(string dataSourceName)
    {
        // Adding a name that is already present does nothing; the comparison is ordinal and
        // case-sensitive.
        if (!_dataSources.Contains(dataSourceName))
        {
            _dataSources.Add(dataSourceName);
        }
    }
}
