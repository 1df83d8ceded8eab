using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using ELBELIA.Alta.Map;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels;

/// <summary>
/// Represents a request to change the current screen with a new plot selector.
/// </summary>
[ScreenMessage]
public class PlotSelectorMessage : ScreenChangeMessage<PlotSelectorViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Holds the decoded route query until the screen appears, because the view model may not exist
    /// yet when the query is applied.
    /// </summary>
    private NameValueCollection? _query;

    /// <inheritdoc />
    public string RouteName { get; } = "PlotSelector";

    /// <summary>
    /// Initializes a new instance of the <see cref="PlotSelectorMessage" /> class.
    /// </summary>
    /// <param name="selectedPlot">The selected plot.</param>
    public PlotSelectorMessage(PlotPosition selectedPlot)
        : base(MirusViewContext.Harvest)
    {
        Type = ScreenRequestType.Screen;
        SelectedPlot = selectedPlot;
    }

    /// <summary>
    /// Gets or sets the selected plot.
    /// </summary>
    public PlotPosition SelectedPlot { get; set; }

    /// <summary>
    /// Used by Create for routed navigation, so SelectedPlot is left at its default and Type is not
    /// set here.
    /// </summary>
    private PlotSelectorMessage(Uri uri) : base(uri)
    {
    }

    /// <summary>
    /// Creates a new message from the specified URI.
    /// </summary>
    /// <param name="uri">The URI used to create the message.</param>
    public static PlotSelectorMessage Create(Uri uri) => new PlotSelectorMessage(uri);

    /// <param name="parameters">
    /// The parameters parsed from the original request.
    /// </param>
    /// <inheritdoc />
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var query = new NameValueCollection();

        foreach (var pair in parameters)
        {
            // Each value is URL-decoded before it is stored, so the view model receives plain
            // text; a key that occurs twice keeps both values under one name.
            query.Add(pair.Key, WebUtility.UrlDecode(pair.Value));
        }

        // Kept so OnAppearing can hand the query to the view model once it exists.
        _query = query;
        HandleQueryParameters(query);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppearing(
        IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow)
            .ConfigureAwait(false);

        // The query is passed on only after the base step has run, when ViewModel is expected to
        // be set.
        if (_query is not null)
        {
            ViewModel!.HandleQueryParameters(_query);
        }

        // Cleared so a later reshow does not apply the same query again.
        _query = null;
        await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppeared(
        IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model is told first and the base step runs after it, the reverse of the order
        // in OnAppearing.
        await ViewModel!.OnAppeared(this).ConfigureAwait(false);

        await base.OnAppeared(viewHost, viewModel, isReshow)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null) await ViewModel.OnDisappeared(this).ConfigureAwait(false);

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappearing(
        IViewNavigation viewHost, IViewModel viewModel, bool isReshow,
        CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs)
                .ConfigureAwait(false);

            // When the view model sets Cancel, the base step is skipped and the screen stays in
            // place.
            if (cancelEventArgs.Cancel) return;
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        // ViewModel may still be null when the query comes before the screen appears, so the
        // stored copy covers that case.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
