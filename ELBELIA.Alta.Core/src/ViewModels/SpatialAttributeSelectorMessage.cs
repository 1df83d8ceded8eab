/*
 * Screen request for picking one spatial attribute from a list, routed under
 * "SpatialAttributeSelector". It is tied to the harvest view context when built from a selection
 * and a list. URL-decoded query values are stored and passed to the view model on appearing. Each
 * lifecycle step is forwarded to the view model, which can cancel leaving. SelectedAttribute is
 * writable so the view model can return the chosen item on the same message the caller holds.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels;

[ScreenMessage]
public class SpatialAttributeSelectorMessage : ScreenChangeMessage<SpatialAttributeSelectorViewModel>,
                                                ITokenizedScreenChangeMessage, IRoutableScreenRequest
{
    public string RouteName { get; } = "SpatialAttributeSelector";
    private NameValueCollection _query;

    public SpatialAttributeSelectorMessage(ELBELIA.Alta.Spatial.SpatialAttributeViewModel selectedAttribute, IList<ELBELIA.Alta.Spatial.SpatialAttributeViewModel> spatialAttributes)
        : base(MirusViewContext.Harvest)
    {
        SelectedAttribute = selectedAttribute;
        SpatialAttributes = spatialAttributes;
    }

    public ELBELIA.Alta.Spatial.SpatialAttributeViewModel SelectedAttribute { get; set; }
    public IList<ELBELIA.Alta.Spatial.SpatialAttributeViewModel> SpatialAttributes { get; }

    /// <summary>
    /// A message created from a URI leaves SelectedAttribute and SpatialAttributes null, so the
    /// view model starts with no list and no selection.
    /// </summary>
    private SpatialAttributeSelectorMessage(Uri uri)
        : base(uri)
    {
    }

    public static SpatialAttributeSelectorMessage Create(Uri uri)
    {
        return new SpatialAttributeSelectorMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection nvp = new NameValueCollection();
        foreach (KeyValuePair<string, string> kvp in parameters)
        {
            nvp.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
        }
        _query = nvp;
        // Also handled immediately. If no view model is attached yet, the call reaches only the
        // base class, and OnAppearing replays the stored values later.
        HandleQueryParameters(nvp);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query is not null)
        {
            // Unlike HandleQueryParameters, this has no null check, so a view model must be
            // attached once base.OnAppearing returns.
            ViewModel.HandleQueryParameters(_query);
        }
        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model is told before the base class here, the reverse of the order in
        // OnAppearing.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
