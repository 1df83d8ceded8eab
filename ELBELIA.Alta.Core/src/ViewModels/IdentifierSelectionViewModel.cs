/*
 * Shows up to three chosen identifiers and their values for the current plot, keeping the
 * identifier context and map storage in step with the view. Selections and visibility changes go
 * through the context, and after each one RetrieveIdentifierData reloads the values for the
 * current plot and re-derives SelectedIdentifierVisibility from the context's visibility flags.
 * The plot comes from the navigator when there is one, on appearance and through its PlotChanged
 * event, and the context's SelectedIdChanged event also triggers a reload. OnAppeared first loads
 * all identifiers and fills empty selections before any data is fetched. Event subscriptions made
 * in the constructor are removed in Dispose.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class IdentifierSelectionViewModel : ScreenViewModel<IdentifierSelectionMessage>, IScreenChangeMessageDefaultProvider
{
    /// <summary>
    /// The order of the members matches how many identifier slots are shown, and each member takes
    /// its display name from the resources.
    /// </summary>
    public enum IdentifierVisibility
    {
        [Display(ResourceType = typeof(Resource), Name = nameof(Resource.ID1))]
        One,
        [Display(ResourceType = typeof(Resource), Name = nameof(Resource.ID1_And_ID2))]
        OneTwo,
        [Display(ResourceType = typeof(Resource), Name = nameof(Resource.ID1_ID2_And_ID3))]
        OneTwoThree
    }

    private readonly IIdentifierContext _identifierContext;
    private readonly INavigator? _navigator;
    private readonly IMapStorageAccess _storageAccess;

    /// <summary>
    /// The generated IdData1 to IdData3 properties hold each selected identifier's value for the
    /// current plot, and they are blanked when there is no plot or storage is not loaded.
    /// </summary>
    [ObservableProperty] private string _idData1 = string.Empty;
    [ObservableProperty] private string _idData2 = string.Empty;
    [ObservableProperty] private string _idData3 = string.Empty;
    [ObservableProperty] private IdentifierVisibility _selectedIdentifierVisibility;
    [ObservableProperty] private ObservableCollection<Identifier> _identifiers = new();

    /// <summary>
    /// Set by ChangePlot, or filled from the navigator inside RetrieveIdentifierData when it is
    /// still null.
    /// </summary>
    private PlotPosition? _currentPlot;

    /// <summary>
    /// The navigator is optional, and without it the plot can only come from ChangePlot.
    /// </summary>
    public IdentifierSelectionViewModel(IIdentifierContext identifierContext, IMapStorageAccess storageAccess, INavigator? navigator, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _identifierContext = identifierContext ?? throw new ArgumentNullException(nameof(identifierContext));
        _navigator = navigator;
        _storageAccess = storageAccess ?? throw new ArgumentNullException(nameof(storageAccess));

        // Both subscriptions are removed in Dispose, since otherwise the context and navigator
        // would keep referencing this transient instance.
        _identifierContext.SelectedIdChanged += OnSelectedIdsChanged;

        if (navigator != null)
        {
            navigator.PlotChanged += NavigatorPlotChanged;
        }
    }

    /// <summary>
    /// These read straight from the context and raise no change notifications of their own, so the
    /// methods below raise PropertyChanged by name after each context change.
    /// </summary>
    public Identifier? SelectedId1 => _identifierContext.Id1;
    public Identifier? SelectedId2 => _identifierContext.Id2;
    public Identifier? SelectedId3 => _identifierContext.Id3;
    public bool ShowId2 => _identifierContext.Id2Visible;
    public bool ShowId3 => _identifierContext.Id3Visible;

    public IScreenChangeMessage CreateScreenMessage()
    {
        return new IdentifierSelectionMessage();
    }

    /// <summary>
    /// Announces all three selections first, then runs the data reload through the event args'
    /// HandleAsync.
    /// </summary>
    private async void OnSelectedIdsChanged(object? sender, AsyncEventArgs e)
    {
        OnPropertyChanged(nameof(SelectedId1));
        OnPropertyChanged(nameof(SelectedId2));
        OnPropertyChanged(nameof(SelectedId3));

        await e.HandleAsync(async () =>
        {
            await RetrieveIdentifierData().ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (_navigator != null)
            {
                _navigator.PlotChanged -= NavigatorPlotChanged;
            }

            _identifierContext.SelectedIdChanged -= OnSelectedIdsChanged;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Identifiers are loaded and defaults picked before any plot data is read, because
    /// RetrieveIdentifierData only fills slots that have a selection.
    /// </summary>
    public override async Task OnAppeared(IdentifierSelectionMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);

        await SetupIDs().ConfigureAwait(false);

        // With a navigator, its plot is used; otherwise a previously set plot is reloaded;
        // otherwise only the visibility is set from the flags. In the first two branches the
        // visibility is also set, in RetrieveIdentifierData's finally block.
        if (_navigator != null)
        {
            await ChangePlot(_navigator.CurrentObserverPlot).ConfigureAwait(false);
        }
        else if (_currentPlot != null)
        {
            await RetrieveIdentifierData().ConfigureAwait(false);
        }
        else if (ShowId3)
        {
            SelectedIdentifierVisibility = IdentifierVisibility.OneTwoThree;
        }
        else if (ShowId2)
        {
            SelectedIdentifierVisibility = IdentifierVisibility.OneTwo;
        }
        else
        {
            SelectedIdentifierVisibility = IdentifierVisibility.One;
        }
    }

    /// <summary>
    /// Existing selections are kept. For example, with identifiers [A, B] and nothing selected,
    /// slot 1 gets A, slot 2 gets B and slot 3 stays empty. Each SelectIdN call triggers its own
    /// data reload.
    /// </summary>
    private async Task SetupIDs()
    {
        var ids = await _storageAccess.CachedStorage.GetAllIdentifiers().ConfigureAwait(false);

        Identifiers = new ObservableCollection<Identifier>(ids);

        if (Identifiers.Count > 0)
        {
            if (SelectedId1 == null)
            {
                await SelectId1(Identifiers[0]).ConfigureAwait(false);
            }

            if (Identifiers.Count > 1)
            {
                if (SelectedId2 == null)
                {
                    await SelectId2(Identifiers[1]).ConfigureAwait(false);
                }

                if (Identifiers.Count > 2)
                {
                    if (SelectedId3 == null)
                    {
                        await SelectId3(Identifiers[2]).ConfigureAwait(false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Event Handler for when the plot changes
    /// </summary>
    private async void NavigatorPlotChanged(object? sender, AsyncEventArgs e)
    {
        // A null plot skips the reload and leaves the previous values on screen.
        var plot = _navigator?.CurrentObserverPlot;

        if (plot == null)
        {
            return;
        }

        await e.HandleAsync(async () =>
        {
            await ChangePlot(plot).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// A null identifier is ignored. The context is changed by name, then values are reloaded, then
    /// the selection is announced. SelectId2 and SelectId3 follow the same steps for their slots.
    /// </summary>
    [RelayCommand]
    public async Task SelectId1(Identifier identifier)
    {
        if (identifier == null)
        {
            return;
        }

        await _identifierContext.ChangeId1(identifier.Name).ConfigureAwait(false);

        await RetrieveIdentifierData().ConfigureAwait(false);

        OnPropertyChanged(nameof(SelectedId1));
    }

    [RelayCommand]
    public async Task SelectId2(Identifier identifier)
    {
        if (identifier == null)
        {
            return;
        }

        await _identifierContext.ChangeId2(identifier.Name).ConfigureAwait(false);

        await RetrieveIdentifierData().ConfigureAwait(false);

        OnPropertyChanged(nameof(SelectedId2));
    }

    [RelayCommand]
    public async Task SelectId3(Identifier identifier)
    {
        if (identifier == null)
        {
            return;
        }

        await _identifierContext.ChangeId3(identifier.Name).ConfigureAwait(false);

        await RetrieveIdentifierData().ConfigureAwait(false);

        OnPropertyChanged(nameof(SelectedId3));
    }

    [RelayCommand]
    private async Task SelectIdentifierVisibility(IdentifierVisibility count)
    {
        if (Message == null)
        {
            return;
        }

        switch (count)
        {
            case IdentifierVisibility.One:
                await _identifierContext.ChangeId2Visibility(false).ConfigureAwait(false);
                await _identifierContext.ChangeId3Visibility(false).ConfigureAwait(false);
                SelectedIdentifierVisibility = count;
                break;
            case IdentifierVisibility.OneTwo:
                await _identifierContext.ChangeId2Visibility(true).ConfigureAwait(false);
                await _identifierContext.ChangeId3Visibility(false).ConfigureAwait(false);
                SelectedIdentifierVisibility = count;
                break;
            case IdentifierVisibility.OneTwoThree:
                await _identifierContext.ChangeId2Visibility(true).ConfigureAwait(false);
                await _identifierContext.ChangeId3Visibility(true).ConfigureAwait(false);
                SelectedIdentifierVisibility = count;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(count), count, null);
        }
    }

    /// <summary>
    /// Change the Plot displayed to the user.
    /// </summary>
    public async Task ChangePlot(PlotPosition? plotPosition)
    {
        // A null plot is accepted, and the reload then falls back to the navigator's plot if a
        // navigator exists.
        _currentPlot = plotPosition;

        await RetrieveIdentifierData().ConfigureAwait(false);
    }

    public async Task RetrieveIdentifierData()
    {
        try
        {
            if (_currentPlot == null && _navigator != null)
            {
                _currentPlot = _navigator.CurrentObserverPlot;
            }

            // All three values are cleared so that no stale data from an earlier plot stays
            // visible.
            if (_currentPlot == null || !_storageAccess.IsLoaded)
            {
                IdData1 = string.Empty;
                IdData2 = string.Empty;
                IdData3 = string.Empty;
                return;
            }

            // One key, built from range and row, is shared by all three lookups.
            var plotKey = new PlotKey(_currentPlot.Range, _currentPlot.Row);

            // A slot whose selection is null keeps its previous value.
            if (SelectedId1 != null)
            {
                IdData1 = await _identifierContext.GetId1Value(plotKey).ConfigureAwait(false);
            }

            if (SelectedId2 != null)
            {
                IdData2 = await _identifierContext.GetId2Value(plotKey).ConfigureAwait(false);
            }

            if (SelectedId3 != null)
            {
                // For the reserved range/row identifier, the value is read from stored data under
                // "RangeRow", and if none is stored it is computed from the plot by the display
                // converter. Any failure here only blanks slot 3.
                if (SelectedId3.Name == ReservedIdentifiers.RangeRowIdentifier.Name)
                {
                    try
                    {
                        var rangeRowIdentifierData = await _storageAccess.CachedStorage.GetIdentifierData(new IdentifierDataKey("RangeRow", plotKey)).ConfigureAwait(false);

                        IdData3 = (rangeRowIdentifierData != null ? rangeRowIdentifierData.Value.ToString() : _storageAccess.PlotDisplayConverter.CalculateDisplayPosition(_currentPlot).ToString()) ?? string.Empty;
                    }
                    catch
                    {
                        IdData3 = string.Empty;
                    }
                }
                else
                {
                    IdData3 = await _identifierContext.GetId3Value(plotKey).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            // The error is logged and not rethrown, and the finally block still refreshes the
            // visibility.
            Logger.LogError(ex, $"Identifier data for selected identifiers could not be retrieved");
        }
        finally
        {
            // The visibility is re-derived from the context flags, and the highest visible slot
            // wins: with Id3 visible the result is OneTwoThree even if the Id2 flag is false.
            OnPropertyChanged(nameof(ShowId2));
            OnPropertyChanged(nameof(ShowId3));

            if (ShowId3)
            {
                SelectedIdentifierVisibility = IdentifierVisibility.OneTwoThree;
            }
            else if (ShowId2)
            {
                SelectedIdentifierVisibility = IdentifierVisibility.OneTwo;
            }
            else
            {
                SelectedIdentifierVisibility = IdentifierVisibility.One;
            }
        }
    }
}
